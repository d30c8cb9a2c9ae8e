/*
 * Opens the hub: loads RTKUsbHub.dll from the library's folder, binds each export to the delegate
 * type of its name, and opens the first HID device that the hub lists.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using MTK;
using WinISP.Utilities;

namespace WinISP.BaseClass
{
    internal partial class I2CCtrlRTKUsbHub
    {
        unsafe bool II2CCtrl.Init()
        {
            _pLib = DLLWrapper.LoadLibrary(Path.Combine(DLLWrapper.GetCurrDllFolder(), "RTKUsbHub.dll"));
            if (_pLib == IntPtr.Zero)
                return false;

            _configLogFunc = GetFunc<ConfigLog>();
            _listAllDevFunc = GetFunc<ListAllDev>();
            _freeDevListFunc = GetFunc<FreeDevList>();
            _openDevFunc = GetFunc<OpenDev>();
            _closeDevFunc = GetFunc<CloseDev>();
            _i2cConfigFunc = GetFunc<I2CConfig>();
            _i2cWriteFunc = GetFunc<I2CWrite>();
            _i2cReadFunc = GetFunc<I2CRead>();
            _HidMSTI2CBlock = GetFunc<RH_MST_HidI2CBlock>();
            _HidI2CBlockStatus = GetFunc<RH_HidI2CBlockStatus>();
            _HidI2CBlockEraseFlash = GetFunc<RH_HidI2CBlockEraseFlash>();
            _HidI2CBlockWriteFlash = GetFunc<RH_HidI2CBlockWriteFlash>();

            _cfgLogResult = _configLogFunc(false, 0);

            Device_Info* pDevList = null;
            uint devCount = 0;

            _listAllDevFunc(&pDevList, &devCount);
            for (uint i = 0; i < devCount; i++)
            {
                if (pDevList[i].DevType == DEV_TYPE.HID)
                {
                    _dwInst = pDevList[i].dwInst;
                    break;
                }
            }
            _freeDevListFunc(pDevList);

            _pDev = _openDevFunc(_dwInst);

            return _pDev != IntPtr.Zero;
        }

        /// <summary>
        /// The export is named as its delegate type.
        /// </summary>
        T GetFunc<T>() where T : Delegate
        {
            return Marshal.GetDelegateForFunctionPointer<T>(DLLWrapper.GetProcAddress(_pLib, typeof(T).Name));
        }
    }
}
