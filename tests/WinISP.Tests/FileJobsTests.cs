/*
 * Checks the jobs that need only files: MTKHeaderInfo parsing of scaler group, config bits,
 * protected ranges, version and boot size; the image InitBinaryFile cuts from a file; the
 * catalogue lookup; and XML serialization, plain and encrypted. FirmwareFile writes any header
 * after the image.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using MTK;
using WinISP.BaseClass;
using XMLSerialization;
using Xunit;

namespace WinISP.Tests
{
    public class FileJobsTests
    {
        // config bits: 1 and 2 discard the boot area, 3 protected ranges, 5 boot code size from the header
        const byte DiscardProtectBootSize = 0x2E;

        [Fact]
        public void HeaderGivesItsFieldsRangesAndBootSize()
        {
            // Config 0x2E is 0x02 + 0x04 + 0x08 + 0x20, bits 1, 2, 3 and 5; protect bytes 7A 00 20
            // should give 0x7A000 to 0x7BFFF, with no second range.
            string path = FirmwareFile.Write(new byte[0x100],
                FirmwareFile.Header("TSUM", DiscardProtectBootSize, new byte[] { 0x7A, 0x00, 0x20 }, 0x20000));
            MTKHeaderInfo header = new MTKHeaderInfo();

            Assert.True(header.UpdateHeaderInfo(path));
            Assert.Equal(MTKHeaderInfo.MTKScalerType.TSUM, header.ScalerType);
            Assert.True(header.IsDiscardBootCodeArea);
            Assert.Equal(0x20000u, header.BootCodeSize);
            Assert.Equal(0x7A000u, header.SpeacialProtectSectorSt);
            Assert.Equal(0x7BFFFu, header.SpeacialProtectSectorEnd);
            Assert.Equal(0u, header.SpeacialProtectSector2ndEnd);
            Assert.True(header.IsHasAreaProtect);
            // Version bytes 1, 0, 2, 5 at offset 104 come out as the digits "1025".
            Assert.Equal("1025", header.FWVersion);
            Assert.Contains("ModelName:    MODEL-27", header.HeaderInfo);
            Assert.Contains("bootCodesize:    00020000", header.HeaderInfo);

            // Parsed again, the same object gives the same range, and none after a header without bit 3.
            Assert.True(header.UpdateHeaderInfo(path));
            Assert.Equal(0x7A000u, header.SpeacialProtectSectorSt);
            // Config 0x20 keeps only bit 5, so the same protect bytes no longer count.
            Assert.True(header.UpdateHeaderInfo(FirmwareFile.Write(new byte[0x100], FirmwareFile.Header("TSUM", 0x20, new byte[] { 0x7A, 0x00, 0x20 }))));
            Assert.False(header.IsHasAreaProtect);
        }

        [Fact]
        public void BootSizeIsFoundByScanAndProtectNeedsItsBit()
        {
            byte[] image = new byte[0x20000];
            // The marker sits 32 bytes below 0x20000 and the scan should yield a boot size of
            // 0x20000; config 0x00 sets neither discard nor protect.
            Encoding.ASCII.GetBytes("MSVC0000S3").CopyTo(image, 0x20000 - 32);
            string path = FirmwareFile.Write(image, FirmwareFile.Header("HAWK", 0x00, new byte[] { 0x7A, 0x00, 0x20 }));
            MTKHeaderInfo header = new MTKHeaderInfo();

            Assert.True(header.UpdateHeaderInfo(path));
            Assert.Equal(MTKHeaderInfo.MTKScalerType.HAWK, header.ScalerType);
            Assert.Equal(0x20000u, header.BootCodeSize);
            Assert.False(header.IsDiscardBootCodeArea);
            Assert.False(header.IsHasAreaProtect);
        }

        [Fact]
        public void FileWithoutTitleHasNoHeader()
        {
            MTKHeaderInfo header = new MTKHeaderInfo();

            // 300 zero bytes carry no header title, so parsing reports false and the scaler type
            // is MST9U.
            Assert.False(header.UpdateHeaderInfo(FirmwareFile.Write(new byte[300])));
            Assert.False(header.IsHasFileHeader);
            Assert.Equal(MTKHeaderInfo.MTKScalerType.MST9U, header.ScalerType);
        }

        [Fact]
        public void ImageDropsHeaderAndBootAreaAndPadsTo4K()
        {
            // The 0x10000 boot area and the trailing header are dropped, leaving 5000 bytes of
            // 0x11, padded with 0xFF to 8192.
            byte[] file = new byte[0x10000 + 5000];
            Array.Fill(file, (byte)0x11, 0x10000, 5000);
            string path = FirmwareFile.Write(file, FirmwareFile.Header("MST9U", DiscardProtectBootSize, null, 0x10000));
            MTKHeaderInfo header = new MTKHeaderInfo();
            header.UpdateHeaderInfo(path);

            byte[] image = ISPCtrl.InitBinaryFile(path, header);

            Assert.Equal(8192, image.Length);
            Assert.Equal(0x11, image[4999]);
            Assert.Equal(0xFF, image[5000]);
            // A second reader holding the file open with read sharing must not stop
            // InitBinaryFile, and a second build gives the same image.
            using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                Assert.Equal(image, ISPCtrl.InitBinaryFile(path, header));
            Assert.Null(ISPCtrl.InitBinaryFile(path + ".missing"));
        }

        [Fact]
        public void ImageKeepsALastByteOn4KBoundary()
        {
            byte[] file = new byte[0x2000];
            Array.Fill(file, (byte)0xFF);
            // The only byte that is not 0xFF is the first of the second 4 KB block, so the image
            // must keep that whole block: 0x2000 bytes.
            file[0x1000] = 0x00;

            byte[] image = ISPCtrl.InitBinaryFile(FirmwareFile.Write(file));

            Assert.Equal(0x2000, image.Length);
            Assert.Equal(0x00, image[0x1000]);
        }

        [Fact]
        public void CatalogueFindsListedChipOnly()
        {
            ISPCtrl.InitFlashTypeList();

            FlashInfo flash = ISPCtrl.SearchFlashType(0xEF, 0x40, 0x16);
            Assert.Equal("W25Q32", flash.Name);
            Assert.Equal(4 << 20, flash.MemorySize);
            // The status register is read with 0x05 then 0x35 and written with 0x01 for both
            // bytes.
            Assert.Equal(new byte[] { 0x05, 0x35 }, flash.RDSRList);
            Assert.Equal(new byte[] { 0x01, 0x01 }, flash.WRSRList);

            // An unlisted ID gives an empty FlashInfo with a blank name and empty lists, not null.
            FlashInfo unknown = ISPCtrl.SearchFlashType(0x12, 0x34, 0x56);
            Assert.Equal("", unknown.Name);
            Assert.Empty(unknown.RDSRList);
        }

        [Fact]
        public void ObjectsRoundTripAsXmlPlainAndEncrypted()
        {
            FlashInfo flash = new FlashInfo("TEST", 1, 2, 3, 4096, new List<byte> { 5 }, new List<byte> { 1 });
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");

            XMLSerializerEx.Serialize(flash, path, null);
            Assert.Equal("TEST", XMLSerializerEx.DeSerialize<FlashInfo>(path, null).Name);

            using (Aes key = Aes.Create())
            using (Aes otherKey = Aes.Create())
            {
                MemoryStream stream = new MemoryStream();
                XMLSerializerEx.Serialize(flash, stream, key);
                // Encrypted, the name no longer appears in the stream's text.
                Assert.DoesNotContain("TEST", Encoding.UTF8.GetString(stream.ToArray()));

                FlashInfo loaded = XMLSerializerEx.DeSerialize<FlashInfo>(new MemoryStream(stream.ToArray()), key);
                Assert.Equal(3, loaded.MemoryDensityID);
                Assert.Equal(new byte[] { 5 }, loaded.RDSRList);

                // Another randomly made key cannot read the data back, and deserializing throws.
                Assert.ThrowsAny<Exception>(() => XMLSerializerEx.DeSerialize<FlashInfo>(new MemoryStream(stream.ToArray()), otherKey));
            }
        }
    }
}
