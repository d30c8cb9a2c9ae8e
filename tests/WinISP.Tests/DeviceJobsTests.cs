/*
 * Runs the device-side jobs through ISPDeviceCtrl and the command layer: debug registers,
 * chip-series detection, write protect, R2CPU control, flash ID and status, full updates, blank
 * check at an offset, block-write limits and DDC. Each DeviceJobsTests test opens the hub in its
 * constructor and closes it in Dispose, so none inherits bus state from another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MTK;
using RenvoRia;
using WinISP.BaseClass;
using Xunit;

namespace WinISP.Tests
{
    /// <summary>
    /// Each test starts at ISPDeviceCtrl.Open, against the stand-in hub and scaler in stubs/.
    /// </summary>
    public class DeviceJobsTests : IDisposable
    {
        public DeviceJobsTests()
        {
            Assert.True(ISPDeviceCtrl.Open(100));
        }

        public void Dispose()
        {
            // Clears the progress handler that the update test installs, so its list stops
            // receiving messages once that test ends.
            ISPCtrl.Install(null);
            ISPDeviceCtrl.Close();
        }

        /// <summary>
        /// Each byte is i * 7 + seed cut to 8 bits, so seed 1 gives 1, 8, 15, and i = 37 wraps to
        /// 4.
        /// </summary>
        static byte[] Pattern(int length, int seed)
        {
            byte[] data = new byte[length];
            for (int i = 0; i < length; i++)
                data[i] = (byte)(i * 7 + seed);
            return data;
        }

        /// <summary>
        /// Enters ISP mode just for the read and leaves it again, since UpdateFirmware ends with
        /// the scaler out of ISP and debug mode.
        /// </summary>
        static byte[] ReadFlash(int addr, int length)
        {
            byte[] data = new byte[length];
            MTKI2CCmds.EnterISPMode();
            ISPCtrl.ISP_ReadFlashData(addr, ref data);
            MTKI2CCmds.ISP_Exit();
            return data;
        }

        [Fact]
        public void DebugRegistersChipSeriesWriteProtectAndR2CPU()
        {
            MTKI2CCmds.EnterDebugMode();
            // The ushort and uint casts pick the two register overloads, one taking a 16-bit
            // address and one taking a 24-bit address such as 0x012345.
            MTKI2CCmds.WriteReg((ushort)0x1234, 0x5A);
            MTKI2CCmds.WriteReg(0x012345u, 0xA5);
            Assert.Equal(0x5A, MTKI2CCmds.ReadReg((ushort)0x1234));
            Assert.Equal(0xA5, MTKI2CCmds.ReadReg(0x012345u));

            // An unknown ID, last, falls back to MST9Uxx6, whose registers the steps below use.
            foreach ((byte id, ISPCtrl.MTK_ScalerICTypes type) in new (byte, ISPCtrl.MTK_ScalerICTypes)[] {
                (0x61, ISPCtrl.MTK_ScalerICTypes.TSUMxxC), (0xA9, ISPCtrl.MTK_ScalerICTypes.TSUMxx2),
                (0xE3, ISPCtrl.MTK_ScalerICTypes.TSUMxxV), (0x00, ISPCtrl.MTK_ScalerICTypes.MST9Uxx6) })
            {
                // The series is expected to follow the ID written to 0x101EF2, which
                // UpdateChipSeriesFromIC reads back.
                MTKI2CCmds.WriteReg(0x101EF2u, id);
                ISPCtrl.UpdateChipSeriesFromIC();
                Assert.Equal(type, ISPCtrl.ISP_GetMTKScalerICType());
            }

            // Setting every bit of 0x428 first shows that only bit 0 is cleared there, 0xFF
            // becoming 0xFE, while 0x426 gets 0x01.
            MTKI2CCmds.WriteReg(0x428u, 0xFF);
            ISPCtrl.ISP_DisableWritePortect();
            Assert.Equal(0x01, MTKI2CCmds.ReadReg(0x426u));
            Assert.Equal(0xFE, MTKI2CCmds.ReadReg(0x428u));

            ISPCtrl.ISP_StopR2CPU();
            // Stopping the CPU sets bit 7 of 0x100FD7; running it again clears the register to 0.
            Assert.Equal(0x80, MTKI2CCmds.ReadReg(0x100FD7u));
            ISPCtrl.ISP_RunR2CPU();
            Assert.Equal(0x00, MTKI2CCmds.ReadReg(0x100FD7u));

            // Outside debug mode the scaler refuses register frames, and a failed read gives 0.
            MTKI2CCmds.ExitDebugMode();
            Assert.Equal(0x00, MTKI2CCmds.ReadReg((ushort)0x1234));
        }

        [Fact]
        public void FlashIdAndStatusRegisterThroughBothListKinds()
        {
            byte[] ids = new byte[3];
            MTKI2CCmds.EnterISPMode();
            ISPCtrl.ISP_ReadFlashID(ref ids);
            Assert.Equal(new byte[] { 0xEF, 0x40, 0x16 }, ids);

            // Reading both status bytes with 0x05 and writing with 0x01 twice must still
            // round-trip a 16-bit value, here 0x021C.
            ISPCtrl.SetCurrentFlashType(new FlashInfo("repeat", 0xEF, 0x40, 0x16, 4 << 20, new List<byte> { 0x05, 0x05 }, new List<byte> { 0x01, 0x01 }));
            Assert.True(ISPCtrl.ISP_WriteStatus(0x021C));
            Assert.Equal(0x021Cu, ISPCtrl.ISP_ReadStatus());

            // The catalogue entry reads the second status byte with 0x35 instead.
            ISPCtrl.SetCurrentFlashType(ISPCtrl.SearchFlashType(0xEF, 0x40, 0x16));
            Assert.True(ISPCtrl.ISP_WriteStatus(0x0308));
            Assert.Equal(0x0308u, ISPCtrl.ISP_ReadStatus());
            ISPCtrl.ISP_ClearStatusRegister();
            Assert.Equal(0u, ISPCtrl.ISP_ReadStatus());

            MTKI2CCmds.ISP_Exit();
            // Out of ISP mode the ID read fails and the array comes back all zero.
            ISPCtrl.ISP_ReadFlashID(ref ids);
            Assert.Equal(new byte[3], ids);
        }

        [Fact]
        public void UpdateFirmwareWritesImageAndKeepsProtectedRange()
        {
            List<string> progress = new List<string>();
            ISPCtrl.Install((total, done, msg) => progress.Add(msg));

            // 10000 bytes is padded to the next 4 KB multiple, 12288 or 0x3000, so every byte read
            // past offset 10000 must be 0xFF.
            byte[] first = Pattern(10000, 1);
            Assert.True(ISPDeviceCtrl.UpdateFirmware(new HWInfo { BinaryFileName = FirmwareFile.Write(first) }));
            byte[] flash = ReadFlash(0, 0x3000);
            Assert.Equal(first, flash[..10000]);
            Assert.All(flash[10000..], b => Assert.Equal(0xFF, b));
            Assert.Contains("Update firmware procedure is done.", progress);
            Assert.Contains("Verification procedure is done.", progress);

            // config bit 3: sector 1 (0x1000-0x1FFF) is protected
            byte[] second = Pattern(0x3000, 2);
            string path = FirmwareFile.Write(second, FirmwareFile.Header("MST9U", 0x08, new byte[] { 0x01, 0x00, 0x10 }));
            Assert.True(ISPDeviceCtrl.UpdateFirmware(new HWInfo { BinaryFileName = path }));
            flash = ReadFlash(0, 0x3000);
            Assert.Equal(second[..0x1000], flash[..0x1000]);
            // The protected range still holds the first image, even though the second image has
            // other bytes there.
            Assert.Equal(first[0x1000..0x2000], flash[0x1000..0x2000]);
            Assert.Equal(second[0x2000..], flash[0x2000..]);

            Assert.False(ISPDeviceCtrl.UpdateFirmware(new HWInfo { BinaryFileName = path + ".missing" }));
        }

        [Fact]
        public void VerifyAndBlankCheckSeeWhatTheFlashHolds()
        {
            byte[] image = ISPCtrl.InitBinaryFile(FirmwareFile.Write(Pattern(0x2000, 3)));
            // Erase, program and verify all work from address 0x10000.
            ISPCtrl.SetStartAddress(0x10000);
            MTKI2CCmds.EnterISPMode();
            ISPCtrl.SetCurrentFlashType(ISPCtrl.SearchFlashType(0xEF, 0x40, 0x16));

            Assert.True(ISPCtrl.ISP_Erase());
            // Verify with no image is a blank check: it passes right after the erase and fails
            // once data is programmed.
            Assert.True(ISPCtrl.ISP_Verify());
            Assert.True(ISPCtrl.ISP_Program(image));
            Assert.True(ISPCtrl.ISP_Verify(image));
            Assert.False(ISPCtrl.ISP_Verify());
            // Seed 4 differs from seed 3 by 1 at every index, so no byte matches.
            Assert.False(ISPCtrl.ISP_Verify(Pattern(0x2000, 4)));
            MTKI2CCmds.ISP_Exit();

            Assert.Equal(image, ReadFlash(0x10000, 0x2000));

            // A block past the hub's 64 KB buffer has its last chunk refused, and fails.
            Assert.False(MTKI2CCmds.RTK_BlockWriteData(0x10000, 0x10000 + 128, new byte[0x10000 + 128]));
        }

        [Fact]
        public void DdcMessageIsAcceptedAndAnswered()
        {
            byte[] msg = { 0x01, 0x10 };
            byte[] reply = new byte[5];

            Assert.True(MTKI2CCmds.DDC_Write(msg));
            Assert.True(MTKI2CCmds.DDC_Read(msg, ref reply, 1));
            // The last byte is the XOR checksum: 0x50 ^ 0x6E = 0x3E, then ^ 0x82 = 0xBC, ^ 0x01 =
            // 0xBD, ^ 0x10 = 0xAD.
            Assert.Equal(new byte[] { 0x6E, 0x82, 0x01, 0x10, (byte)(0x50 ^ 0x6E ^ 0x82 ^ 0x01 ^ 0x10) }, reply);
        }
    }

    public class OpenTests
    {
        [Fact]
        public void OpenFailsWithoutTheHubLibrary()
        {
            string hubLib = Path.Combine(AppContext.BaseDirectory, "RTKUsbHub.dll");
            // With the hub library renamed, loading fails and Open returns false; the finally
            // block restores it for later tests.
            File.Move(hubLib, hubLib + ".off");
            try
            {
                Assert.False(ISPDeviceCtrl.Open(100));
            }
            finally
            {
                File.Move(hubLib + ".off", hubLib);
            }
        }

        [Fact]
        public void CloseReleasesTheDevice()
        {
            Assert.True(ISPDeviceCtrl.Open(100));
            ISPDeviceCtrl.Close();

            Assert.False(MTKI2CCmds.DDC_Write(new byte[] { 0x01 }));
        }
    }
}
