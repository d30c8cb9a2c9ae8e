/*
 * Drives an I2C bus through a native hub library by calling its functions through delegate fields,
 * and every call takes the device handle held in _pDev. WriteData and ReadData both configure the
 * slave address, address length and speed before each transfer, so a speed set by SetI2CSpeed
 * takes effect on the next transfer. BlockWrite runs its steps in a fixed order: erase, write the
 * image in 128-byte chunks, send the block program command pool, then poll the status until the
 * controller reports zero. I2CCtrlMTKDebugBoard throws NotSupportedException from every member.
 */
using RenvoRia;
using MTK;
using System;
using WinISP.Utilities;
namespace WinISP.BaseClass
{
    internal class I2CCtrlMTKDebugBoard : II2CCtrl
    {
        bool II2CCtrl.WriteData(byte slvAddr, byte[] wrCmds)
        {
            throw new NotSupportedException();
        }

        bool II2CCtrl.ReadData(byte slvAddr, byte[] wrCmds, byte[] rdBuf)
        {
            throw new NotSupportedException();
        }

        bool II2CCtrl.Init()
        {
            throw new NotSupportedException();
        }

        void II2CCtrl.Close()
        {
            throw new NotSupportedException();
        }

        void II2CCtrl.SetI2CSpeed(int speed)
        {
            throw new NotSupportedException();
        }

        bool II2CCtrl.BlockWrite(int addr, int len, byte[] wrBuf)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// This class is using for RTK Hub DLL.
    /// </summary>

    internal partial class I2CCtrlRTKUsbHub : II2CCtrl
    {
        //I2C High_Level command
        #region Variable
        private IntPtr _pLib = IntPtr.Zero;
        /// <summary>
        /// Device handle passed to every native call; each interface method returns false or does
        /// nothing while it is IntPtr.Zero.
        /// </summary>
        private IntPtr _pDev = IntPtr.Zero;

        /// <summary>
        /// Block-program entry points, which BlockWrite calls in the order erase, write, program,
        /// status.
        /// </summary>
        private RH_MST_HidI2CBlock _HidMSTI2CBlock;
        private RH_HidI2CBlockStatus _HidI2CBlockStatus;
        private RH_HidI2CBlockEraseFlash _HidI2CBlockEraseFlash;
        private RH_HidI2CBlockWriteFlash _HidI2CBlockWriteFlash;
        
        private ConfigLog _configLogFunc;
        private ListAllDev _listAllDevFunc;
        private FreeDevList _freeDevListFunc;
        private OpenDev _openDevFunc;
        private CloseDev _closeDevFunc;
        private I2CConfig _i2cConfigFunc;
        private I2CWrite _i2cWriteFunc;
        private I2CRead _i2cReadFunc;

        private uint _dwInst=0;
        /// <summary>
        /// Cast to byte and handed to the native config and block calls as their speed argument; it
        /// stays at its default of USBLowSpeed (0) until SetI2CSpeed runs with a device open.
        /// </summary>
        DEV_SPEED _speed;
        bool _cfgLogResult = false;
        /// <summary>
        /// Holds the return code of the latest native call in BlockWrite, where zero means success;
        /// BlockWrite stops at the first nonzero one.
        /// </summary>
        uint _result;

        #endregion variable

        #region Delegates

        private enum DEV_SPEED
        {
            USBLowSpeed = 0,
            USBFullSpeed = 1,
            USBHighSpeed = 2,
            USBSuperSpeed = 3,
            UnknowSpeed = 4
        }

        private enum DEV_TYPE
        {
            UnknownType = 0,
            BillBoard = 1,
            USB2Hub = 2,
            USB3Hub = 3,
            HID = 4,
        }

        /// <summary>
        /// Sequential layout with fixed-size inline arrays lets the struct be read directly from
        /// native memory, so field order and array lengths have to match the native definition.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private unsafe struct Device_Info
        {
            public uint dwInst;
            public fixed ushort HardwareId[1024];
            public fixed ushort Path[1024];
            public fixed ushort PID[5];
            public fixed ushort VendorId[5];
            public int nLevel;
            public int nPort;
            public DEV_TYPE DevType;
            public DEV_SPEED UsbSpeed;
        }

        /// <summary>
        /// Native functions are reached through pointers, so these delegates take unsafe pointer
        /// parameters; ListAllDev returns its result through a double pointer and a count pointer.
        /// </summary>
        private unsafe delegate bool ListAllDev(Device_Info** ppDevListInfo, uint* dwCount);
        private unsafe delegate void FreeDevList(Device_Info* pDevListInfo);
        private delegate IntPtr OpenDev(uint dwInst);
        private delegate void CloseDev(uint dwInst);
        private delegate uint I2CConfig(IntPtr pDev, byte slaveAddr, byte memLen, byte speed);
        private unsafe delegate uint I2CWrite(IntPtr pDev, uint dwAddr, byte* pBuf, ushort wlen);
        private unsafe delegate uint I2CRead(IntPtr pDev, uint dwAddr, byte* pBuf, ushort wlen);

        private unsafe delegate uint RH_MST_HidI2CBlock(IntPtr pDev, byte bySlaveAddr, byte bySpeed, byte byOption, uint dwAddrOffset, uint dwStartAddr, byte* pVdCmdPool, byte byVdCmdPoolLen);
        private unsafe delegate uint RH_HidI2CBlockStatus(IntPtr pDev, byte* pI2CStatus);
        private delegate uint RH_HidI2CBlockEraseFlash(IntPtr pDev);
        private unsafe delegate uint RH_HidI2CBlockWriteFlash(IntPtr pDev, uint dwAddr, byte* pBuffer, ushort wLength);


        private delegate bool ConfigLog(bool bEnableLog, Int32 level);

        #endregion Delegates

        #region Interface_Method
        public static bool Is64bit()
        {
            if (IntPtr.Size == 8)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Configures the slave with an address length of 0 and the current speed, then pins wrCmds
        /// and sends all of its bytes; any nonzero native result makes it return false.
        /// </summary>
        unsafe bool II2CCtrl.WriteData(byte slvAddr, byte[] wrCmds)
        {
            UInt32 result = 0;
            if (_pDev == IntPtr.Zero)
                return false;

            result = _i2cConfigFunc(_pDev, slvAddr, 0, (byte)_speed);
            if (result != 0)
                return false;

            fixed (byte* pWrCmds = wrCmds)
            {
                result = _i2cWriteFunc(_pDev, slvAddr, pWrCmds, (ushort)wrCmds.Length);
            }
            if (result != 0)
                return false;

            return true;
        }

        /// <summary>
        /// Takes at most four command bytes because they are packed into one uint address, and
        /// their count is passed to I2CConfig as memLen; a null wrCmds gives a count of 0 and an
        /// address of 0.
        /// </summary>
        unsafe bool II2CCtrl.ReadData(byte slvAddr, byte[] wrCmds, byte[] rdBuf)
        {
            uint result = 0;
            int cmdLen = 0;
            if (_pDev == IntPtr.Zero)
                return false;

            if (wrCmds != null)
                cmdLen = wrCmds.Length;

            if (cmdLen > 4)
                return false;

            result = _i2cConfigFunc(_pDev, slvAddr, (byte)cmdLen, (byte)_speed);
            if (result != 0)
                return false;

            uint cmdval = 0;
            uint cmds = 0;
            //OR all commannds for 4 byte
            for (int i = 0; i < cmdLen; i++)
            {
                cmdval = wrCmds[i];
                // Packs the most significant byte first: {0x12, 0x34} gives cmdLen 2, so 0x12 << 8
                // plus 0x34 = 0x1234.
                cmds += cmdval << (cmdLen - 1 - i) * 8;
            }

            fixed (byte* pRdBuf = rdBuf)
            {
                // rdBuf.Length sets how many bytes are read into the pinned buffer.
                result = _i2cReadFunc(_pDev, cmds, pRdBuf, (ushort)rdBuf.Length);
            }
            if (result != 0)
                return false;

            return true;
        }

        /// <summary>
        /// Closes the device and clears its handle, then releases the native library only when
        /// _pLib holds a handle.
        /// </summary>
        void II2CCtrl.Close()
        {
            if (_pDev != IntPtr.Zero)
            {
                _closeDevFunc(_dwInst);
                _pDev = IntPtr.Zero;
            }
            if (_pLib != IntPtr.Zero)
            {
                DLLWrapper.FreeLibrary(_pLib);
            }
        }

        void II2CCtrl.SetI2CSpeed(int speed)
        {
            if (_pDev == IntPtr.Zero)
                return;
            // Maps a numeric speed onto the three lowest DEV_SPEED values: 100 gives 0, 200 gives
            // 1 and 400 gives 2.
            if (speed <= 100)//(<=100)
                _speed = DEV_SPEED.USBLowSpeed;
            else if (speed <= 250)//(>100 && <=250)
                _speed = DEV_SPEED.USBFullSpeed;
            else//(>250)
                _speed = DEV_SPEED.USBHighSpeed;
        }

        /// <summary>
        /// Returns false as soon as the erase, a chunk write or the program command fails; else true
        /// only when the final status byte is 0 and the last status call returned 0.
        /// </summary>
        unsafe bool II2CCtrl.BlockWrite(int addr, int len, byte[] wrBuf)
        {
            if (_pDev == IntPtr.Zero)
                return false;

            // Erase flash
            _result = _HidI2CBlockEraseFlash(_pDev);

            // Write flash
            byte[] buffer = new byte[128];
            int currLen;
            int currAddr;

            // The buffer is pinned once for the whole loop, and refilling it in place keeps the
            // pointer valid.
            fixed (byte* pWrBuffer = buffer)
            {
                // Chunk offsets start at 0 whatever addr is, and addr goes to the program command
                // as its address offset instead; for len 300 the chunks are 128 bytes at 0, 128
                // bytes at 128 and 44 bytes at 256.
                for (currAddr = 0; currAddr < len && _result == 0; currAddr += buffer.Length)
                {
                    if ((len - currAddr) >= buffer.Length)
                        currLen = buffer.Length;
                    else
                        currLen = len - currAddr;
                    // Clearing first leaves the unused tail of a short final chunk zeroed rather
                    // than holding bytes from the previous chunk.
                    Array.Clear(buffer, 0, buffer.Length);
                    Array.Copy(wrBuf, currAddr, buffer, 0, currLen);

                    _result = _HidI2CBlockWriteFlash(_pDev, (uint)currAddr, pWrBuffer, (ushort)currLen);
                }

            }
            ISPDeviceCtrl.WriteLog("_HidI2CBlockWriteFlash result: " + _result.ToString());
            if (_result != 0)
                return false;

            byte[] arrI2CStatus = new byte[1] { 0x00 };
            const int mark4k = 4096;
            // Counts whole 4096-byte blocks by integer division, so len 10000 gives 2; the count
            // is passed as the option byte of the program command.
            byte _4kCnt = (byte)(len / mark4k);

            //Start firmware upgrade.
            byte[] i2CCmdPool = new byte[]{
                //cmd, exec as mnCmd_ISPCopyToFlash(0x10)
                0x10, // copy to flash

                //sign_check:cmd_param
                0x02,//check signature

                //write_len mask:cmd_param
                0x06,//mask length is 6bytes

                //cmd_param, SRAM address high byte
                0x11,

                //checksum_type:cmd_param
                0x03,//Hcksum

                //type:cmd, chunk program type
                0x05,//SYS_NWX

                //execute_type:cmd_param
                0x01,//fullblock

                //flash_type:cmd_param
                0x01,//sramblock

                //en_i2c:cmd_param
                0x02,//rst and rcvyinfo

                //ispi2c_num:cmd_param
                0x02,//ispi2c0

                //I2C protocol:cmd exec as mnCmd_BlockCmdType(0x12)
                0x12,
            };

            fixed (byte* pVdCmdPool = i2CCmdPool)
            {
                //mnCmd_ISPMassProg = 0x92, mass program mode
                _result = _HidMSTI2CBlock(_pDev, 0x92, (byte)_speed, _4kCnt, (uint)addr, 0x00, pVdCmdPool, (byte)i2CCmdPool.Length);
            }
            ISPDeviceCtrl.WriteLog("_HidMSTI2CBlock result : " + _result.ToString());
            if (_result != 0)
                return false;


            fixed (byte* pI2C_Status = arrI2CStatus)
            {
                _result = _HidI2CBlockStatus(_pDev, pI2C_Status);
                int retryCnt = 0;
                // Polls until the status byte reads 0, a status call fails or 100 retries pass,
                // with DelayUs(500000) after each read; counting the first read, that is at most
                // 101 status calls.
                while ((arrI2CStatus[0] != 0) && (_result == 0) && (retryCnt < 100))
                {
                    _result = _HidI2CBlockStatus(_pDev, pI2C_Status);
                    retryCnt++;
                    MTKI2CCmds.DelayUs(500000);
                }
            }

            ISPDeviceCtrl.WriteLog("_HidI2CBlockStatus result : " + _result.ToString());
            ISPDeviceCtrl.WriteLog("_HidI2CBlockStatus status : " + arrI2CStatus[0].ToString());
            //If Block write fail, then return false.

            if ((arrI2CStatus[0] == 0x0) && (_result == 0))
                return true;
            else
                return false;
        }
        #endregion Interface_Method
    }
}
