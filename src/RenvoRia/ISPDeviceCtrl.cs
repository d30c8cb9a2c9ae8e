/*
 * The library's start: Open binds MTKI2CCmds to the USB hub's I2C bus and loads the flash
 * catalogue, UpdateFirmware writes a firmware file into the scaler's flash, and Close releases the
 * hub. Progress goes to the handler installed with ISPCtrl.Install; WriteLog keeps a log file.
 */
using System;
using System.IO;
using MTK;
using WinISP.BaseClass;
using WinISP.Utilities;

namespace RenvoRia
{
    public static class ISPDeviceCtrl
    {
        static II2CCtrl _i2cCtrl;

        public static bool Open(int i2cSpeed)
        {
            _i2cCtrl = new I2CCtrlRTKUsbHub();

            if (!_i2cCtrl.Init())
            {
                WriteLog("Open: the USB hub's I2C device could not be opened.");
                return false;
            }

            _i2cCtrl.SetI2CSpeed(i2cSpeed);
            MTKI2CCmds.InitI2CCtrl(_i2cCtrl);
            ISPCtrl.InitFlashTypeList();

            return true;
        }

        public static void Close()
        {
            _i2cCtrl.Close();
        }

        /// <summary>
        /// Erases, programs and verifies the flash with hwInfo.BinaryFileName, leaving alone the
        /// areas that its header protects; returns whether all three passed.
        /// </summary>
        public static bool UpdateFirmware(HWInfo hwInfo)
        {
            MTKHeaderInfo header = new MTKHeaderInfo();
            header.UpdateHeaderInfo(hwInfo.BinaryFileName);
            WriteLog(header.HeaderInfo);

            byte[] image = ISPCtrl.InitBinaryFile(hwInfo.BinaryFileName, header);
            if (image == null)
            {
                WriteLog("UpdateFirmware: file not found: " + hwInfo.BinaryFileName);
                return false;
            }

            ISPCtrl.SetStartAddress(header.IsDiscardBootCodeArea ? (int)header.BootCodeSize : 0);
            ISPCtrl.UpdateChipSeriesFromIC();
            ISPCtrl.ISP_DisableWritePortect();
            ISPCtrl.ISP_StopR2CPU();
            MTKI2CCmds.EnterISPMode();

            byte[] ids = new byte[3];
            ISPCtrl.ISP_ReadFlashID(ref ids);
            FlashInfo flash = ISPCtrl.SearchFlashType(ids[0], ids[1], ids[2]);
            ISPCtrl.SetCurrentFlashType(flash);
            WriteLog("Flash: " + flash.Name);
            ISPCtrl.ISP_ClearStatusRegister();

            bool passed = ISPCtrl.ISP_Erase(header.IsHasAreaProtect, header.SpeacialProtectSectorSt, header.SpeacialProtectSectorEnd,
                                            header.SpeacialProtectSector2ndSt, header.SpeacialProtectSector2ndEnd)
                && ISPCtrl.ISP_Program(header.IsHasAreaProtect, header.SpeacialProtectSectorSt, header.SpeacialProtectSectorEnd,
                                       header.SpeacialProtectSector2ndSt, header.SpeacialProtectSector2ndEnd, image)
                && ISPCtrl.ISP_Verify(header.IsHasAreaProtect, header.SpeacialProtectSectorSt, header.SpeacialProtectSectorEnd,
                                      header.SpeacialProtectSector2ndSt, header.SpeacialProtectSector2ndEnd, image);

            MTKI2CCmds.ISP_Exit();
            ISPCtrl.ISP_RunR2CPU();
            MTKI2CCmds.ExitDebugMode();

            return passed;
        }

        /// <summary>
        /// Appends one line, time first, to ISPDeviceCtrl.log beside the library.
        /// </summary>
        public static void WriteLog(string msg)
        {
            string logPath = Path.Combine(DLLWrapper.GetCurrDllFolder(), "ISPDeviceCtrl.log");

            File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + msg + Environment.NewLine);
        }
    }
}
