/*
 * Parses a 256-byte header stored at the very end of a firmware binary, where it is masked by XOR
 * with the repeating key string "mstar". The public UpdateHeaderInfo(string) first reads the
 * file's last 256 bytes and unmasks them. It then checks that they start with MTK_HEADER_TITLE and
 * lets UpdateFields slice them into fixed-size byte arrays in layout order. Flag bits in
 * arrConfig[0] decide which values are derived next: the bypass flag, boot-area discard, protected
 * sector ranges, and whether the boot code size comes from the header or from scanning the file.
 * The private UpdateHeaderInfo() runs last and builds the text returned by HeaderInfo.
 */
using System;
using System.IO;
using System.Text;

namespace WinISP.BaseClass
{
    /// <summary>
    /// The public fields are written only by UpdateHeaderInfo(string); until a header is parsed
    /// they keep the constructor defaults.
    /// </summary>
    public class MTKHeaderInfo
    {
        public enum MTKScalerType
        {
            TSUM,
            MST9U,
            HAWK
        }

        #region constant
        const int BIT0 =           (1 <<0);
        const int BIT1 =           (1 <<1);
        const int BIT2 =           (1 <<2);
        const int BIT3 =           (1 <<3);
        const int BIT4 =           (1 <<4);
        const int BIT5 =           (1 <<5);
        const int BIT6 =           (1 <<6);
        const int BIT7 =           (1 <<7);
        const int BIT8 =           (1 <<8);
        const int BIT9 =           (1 <<9);
        const int BIT10=           (1 <<10);
        const int BIT11=           (1 <<11);
        const int BIT12=           (1 <<12);
        const int BIT13=           (1 <<13);
        const int BIT14=           (1 <<14);
        const int BIT15=           (1 <<15);

        /// <summary>
        /// The field arrays add up to exactly this size (16+24+10+24+10+10+10+4+20+6+4+4+3+3+4+104
        /// = 256), so UpdateFields uses every header byte.
        /// </summary>
        const int _HeaderSize = 256; 
        /// <summary>
        /// The title has 14 characters, so only the first 14 bytes of the 16-byte title field are
        /// compared.
        /// </summary>
        const string MTK_HEADER_TITLE = "MTK_RSA_HEADER";
        
        #endregion 


        #region internal field
        byte[] arrHeaderTitle;//16 byte
        byte[] arrModelName;//24 byte
        byte[] arrScalerGroup;//10 byte
        byte[] arrPanelName;//24 byte
        byte[] arrManufacturer;//10 byte

        byte[] arrReserved;//10 byte

        public byte[] arrFWDate;//10 byte
        public byte[] arrFWVersion;//4 byte
        byte[] arrReserved3;//20 byte

        public byte[] arrConfig;//6 byte
        byte[] arrAddress2ndImagePrograming;//4 byte

        byte[] arrPubkeyaddress;//4 byte
        byte[] arrSpeacialProtectsector;//3 byte
        byte[] arrSpeacialProtect2ndsector;//3 byte

        byte[] arrBootCodeSize;//4 byte
        byte[] arrReserved2; //104 byte 将预留104共256字节

        string _headerInfo;

        public int HeaderSize
        {
            get 
            {
                return _HeaderSize; 
            }
        }

        uint  pbKeySize = 4 * 1024;
        /// <summary>
        /// Default only; a parsed header replaces it with the little-endian value of
        /// arrPubkeyaddress.
        /// </summary>
        uint  pbKeyStAddr = 0x7A000;

        /// <summary>
        /// Inclusive byte range of the first protected area; it stays 0 unless config bit 3 is set
        /// and the encoded sector count is nonzero.
        /// </summary>
        public uint SpeacialProtectSectorSt;
        public uint SpeacialProtectSectorEnd;

        public uint SpeacialProtectSector2ndSt;
        public uint SpeacialProtectSector2ndEnd;

        /// <summary>
        /// Mirrors config bit 4 of the last parsed header.
        /// </summary>
        public bool IsNeedHAWKBypass;
        public MTKScalerType ScalerType;
        public string FWVersion;
        public string FWVDate;

        public uint Addr2ndImgProg;
        public uint BootCodeSize;
        /// <summary>
        /// Cleared at the start of each parse, set true once a file is long enough to hold a header,
        /// and cleared again when the unmasked title does not match.
        /// </summary>
        public bool IsHasFileHeader;
        #endregion

        public MTKHeaderInfo()
        {
            arrHeaderTitle = new byte[16];
            arrModelName = new byte[24];
            arrScalerGroup = new byte[10];
            arrPanelName = new byte[24];
            arrManufacturer = new byte[10];
            arrReserved = new byte[10];
            arrFWDate = new byte[10];
            arrFWVersion = new byte[4];
            arrReserved3 = new byte[20];
            arrConfig = new byte[6];
            arrAddress2ndImagePrograming = new byte[4];

            arrPubkeyaddress = new byte[4];
            arrSpeacialProtectsector = new byte[3];
            arrSpeacialProtect2ndsector = new byte[3];

            arrBootCodeSize = new byte[4];
            arrReserved2 = new byte[104]; //将预留104（结尾）共256字节


            IsNeedHAWKBypass = false;
            SpeacialProtectSectorSt = 0;
            SpeacialProtectSectorEnd = 0;
            SpeacialProtectSector2ndSt = 0;
            SpeacialProtectSector2ndEnd = 0;
            ScalerType = MTKScalerType.MST9U;
            _headerInfo = "";
            _IsDiscardBootArea = false;
        }

        /// <summary>
        /// Copies the unmasked header into the field arrays in declaration order, moving idx on by
        /// each array's length. arrData must hold at least 256 bytes, or Array.Copy throws.
        /// </summary>
        void UpdateFields(byte[] arrData)
        {
            int idx = 0;

            Array.Copy(arrData, idx, arrHeaderTitle, 0, arrHeaderTitle.Length);
            idx += arrHeaderTitle.Length;

            Array.Copy(arrData, idx, arrModelName, 0, arrModelName.Length);
            idx += arrModelName.Length;

            Array.Copy(arrData, idx, arrScalerGroup, 0, arrScalerGroup.Length);
            idx += arrScalerGroup.Length;

            Array.Copy(arrData, idx, arrPanelName, 0, arrPanelName.Length);
            idx += arrPanelName.Length;

            Array.Copy(arrData, idx, arrManufacturer, 0, arrManufacturer.Length);
            idx += arrManufacturer.Length;

            Array.Copy(arrData, idx, arrReserved, 0, arrReserved.Length);
            idx += arrReserved.Length;

            Array.Copy(arrData, idx, arrFWDate, 0, arrFWDate.Length);
            idx += arrFWDate.Length;

            Array.Copy(arrData, idx, arrFWVersion, 0, arrFWVersion.Length);
            idx += arrFWVersion.Length;

            Array.Copy(arrData, idx, arrReserved3, 0, arrReserved3.Length);
            idx += arrReserved3.Length;

            Array.Copy(arrData, idx, arrConfig, 0, arrConfig.Length);
            idx += arrConfig.Length;

            Array.Copy(arrData, idx, arrAddress2ndImagePrograming, 0, arrAddress2ndImagePrograming.Length);
            idx += arrAddress2ndImagePrograming.Length;

            Array.Copy(arrData, idx, arrPubkeyaddress, 0, arrPubkeyaddress.Length);
            idx += arrPubkeyaddress.Length;

            Array.Copy(arrData, idx, arrSpeacialProtectsector, 0, arrSpeacialProtectsector.Length);
            idx += arrSpeacialProtectsector.Length;

            Array.Copy(arrData, idx, arrSpeacialProtect2ndsector, 0, arrSpeacialProtect2ndsector.Length);
            idx += arrSpeacialProtect2ndsector.Length;

            Array.Copy(arrData, idx, arrBootCodeSize, 0, arrBootCodeSize.Length);
            idx += arrBootCodeSize.Length;

            Array.Copy(arrData, idx, arrReserved2, 0, arrReserved2.Length);
            idx += arrReserved2.Length;
        }

        /// <summary>
        /// Joins the decimal value of each byte with no separator. For example, {1,0,2,5} gives
        /// "1025" and {1,12} gives "112". A null array gives an empty string.
        /// </summary>
        public string ToVersion(byte[] arrVer)
        {
            string szVer = "";

            if (arrVer == null)
            {
                return szVer;
            }

            for (int i = 0; i < arrVer.Length; i++)
            {
                szVer = szVer + arrVer[i].ToString();
            }

            return szVer;
        }

        /// <summary>
        /// Only formats values that are already parsed, so it must run after UpdateFields and after
        /// the addresses, sector ranges and boot code size have been derived.
        /// </summary>
        void UpdateHeaderInfo()
        {
            FWVersion = Encoding.ASCII.GetString(arrFWVersion);

            _headerInfo = "";
            _headerInfo += "\n\rHeaderTitle: " + Encoding.ASCII.GetString(arrHeaderTitle);
            _headerInfo += "\n\rModelName:    " + Encoding.ASCII.GetString(arrModelName);
            _headerInfo += "\n\rScalerGroup:  " + Encoding.ASCII.GetString(arrScalerGroup);
            _headerInfo += "\n\rPanelName:    " + Encoding.ASCII.GetString(arrPanelName);
            _headerInfo += "\n\rManufacturer: " + Encoding.ASCII.GetString(arrManufacturer);

            FWVersion = ToVersion(arrFWVersion);
            FWVDate = Encoding.ASCII.GetString(arrFWDate);
            _headerInfo += "\n\rFWVersion: " + FWVersion;
            _headerInfo += "\n\rFWDate: " + FWVDate;

            string strArraryConfig = "";

            // Bytes are printed from last to first, so arrConfig[0] ends up as the rightmost two
            // hex digits; {0x38,0,0,0,0,0x01} shows as 010000000038.
            for (int i = arrConfig.Length - 1; i >= 0; i--)
            {
                strArraryConfig = strArraryConfig + arrConfig[i].ToString("X2");
            }
            _headerInfo += "\n\rConfig:       " + strArraryConfig;
            _headerInfo += "\n\raddress2ndImagePrograming:    " + Addr2ndImgProg.ToString("X8");
            _headerInfo += "\n\rpbKeyStAddr:  " + pbKeyStAddr.ToString("X8");
            _headerInfo += "\n\rSpeacialProtectSector:        " + SpeacialProtectSectorSt.ToString("X8") + "~" + SpeacialProtectSectorEnd.ToString("X8");
            _headerInfo += "\n\rSpeacialProtectSector2nd:     " + SpeacialProtectSector2ndSt.ToString("X8") + "~" + SpeacialProtectSector2ndEnd.ToString("X8");
            _headerInfo += "\n\rbootCodesize:    " + BootCodeSize.ToString("X8");
        }

        public string HeaderInfo
        {
            get
            {
                return _headerInfo;
            }
        }

        /// <summary>
        /// True when either protected range has a nonzero start or end bound.
        /// </summary>
        public bool IsHasAreaProtect
        {
            get
            {
                if ((SpeacialProtectSectorSt != 0) || (SpeacialProtectSectorEnd != 0))
                    return true;

                if ((SpeacialProtectSector2ndSt != 0) || (SpeacialProtectSector2ndEnd != 0))
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Returns whether a valid header was found. If the file is missing, shorter than 256
        /// bytes, or has the wrong title, it returns early and the other parsed fields keep their
        /// earlier values.
        /// </summary>
        public  bool UpdateHeaderInfo(string binaryFilePath)
        {
            byte[] arrTemp = new byte[_HeaderSize]; //将预留104（结尾）共256字节
            IsHasFileHeader = false;

            if (!File.Exists(binaryFilePath))
            {
                return IsHasFileHeader;
            }

            using (FileStream fileStream = new FileStream(binaryFilePath, FileMode.Open, FileAccess.Read))
            {
                // A file shorter than the header is not read at all.
                if (fileStream.Length >= _HeaderSize)
                {
                    // A negative offset from SeekOrigin.End puts the stream exactly 256 bytes
                    // before the end, so the header is always the last 256 bytes of the file.
                    fileStream.Seek(-_HeaderSize, SeekOrigin.End);

                    using (BinaryReader reader = new BinaryReader(fileStream))
                    {
                        for (int k = 0; k < _HeaderSize; k++)
                        {
                            arrTemp[k] = reader.ReadByte();
                        }
                        IsHasFileHeader = true;
                    }
                }
            }

            if (!IsHasFileHeader)
            {
                return IsHasFileHeader;
            }

            // Unmasking: byte k is XORed with key character k mod 5, so bytes 0, 5, 10 and so on
            // all use 'm'.
            for (int k = 0; k < _HeaderSize; k++)
            {
                arrTemp[k] =  (byte)(arrTemp[k] ^ "mstar"[k % "mstar".Length]);
            }

            // Any mismatch in the 14 title characters clears the flag; the loop does not stop
            // early, but the outcome is the same.
            for (int j = 0; j < MTK_HEADER_TITLE.Length; j++)
            {
                if (MTK_HEADER_TITLE[j] != arrTemp[j])//"MTK_RSA_HEADER"
                    IsHasFileHeader = false;
            }

            if(!IsHasFileHeader)
            {
                return IsHasFileHeader;
            }

            UpdateFields(arrTemp);

            // Little-endian assembly: byte i is shifted left by 8*i, so {0x00,0xA0,0x07,0x00}
            // gives 0x0007A000.
            pbKeyStAddr = 0;
            uint val = 0;

            for (int i = 0; i < arrPubkeyaddress.Length; i++)
            {
                val = arrPubkeyaddress[i];
                val = val << (i * 8);
                pbKeyStAddr = pbKeyStAddr + val;
            }

            if ((arrConfig[0] & BIT4) == BIT4)
            {
                IsNeedHAWKBypass = true;
            }
            else
            {
                IsNeedHAWKBypass = false;
            }

            // The boot code area is discarded only when bits 1 and 2 are both set.
            if (((arrConfig[0] & BIT1) == BIT1) && ((arrConfig[0] & BIT2) == BIT2))
            {
                _IsDiscardBootArea = true;
            }
            else
            {
                _IsDiscardBootArea = false;
            }

            // Protected ranges are cleared, then decoded only under config bit 3. Each 3-byte field
            // packs a 20-bit start sector (bytes 0 and 1 plus the low nibble of byte 2) and a 4-bit
            // sector count in the high nibble of byte 2.
            SpeacialProtectSectorSt = 0;
            SpeacialProtectSectorEnd = 0;
            SpeacialProtectSector2ndSt = 0;
            SpeacialProtectSector2ndEnd = 0;
            if ((arrConfig[0] & BIT3) == BIT3)
            {
                int cnt = 0;

                for (int i = 0; i < arrSpeacialProtectsector.Length; i++)
                {
                    if (i == arrSpeacialProtectsector.Length - 1)
                    {
                        val = (uint)(arrSpeacialProtectsector[i] & 0xf);
                        val = val << (i * 8);

                        cnt = (arrSpeacialProtectsector[i] & 0xf0) >> 4;
                    }
                    else
                    {
                        val = arrSpeacialProtectsector[i];
                        val = val << (i * 8);
                    }

                    SpeacialProtectSectorSt = SpeacialProtectSectorSt + val;
                }

                // A count of zero means no protected area, so both bounds are cleared.
                if (cnt == 0)
                {
                    SpeacialProtectSectorSt = 0;
                    SpeacialProtectSectorEnd = 0;
                }
                else
                {
                    // Sectors are 4 KB. For example, {0x7A,0x00,0x20} gives start sector 0x7A and
                    // count 2, which becomes start 0x7A000 and end 0x7A000 + 2*0x1000 - 1 =
                    // 0x7BFFF.
                    SpeacialProtectSectorSt = SpeacialProtectSectorSt * 0x1000;
                    SpeacialProtectSectorEnd = (uint)(SpeacialProtectSectorSt + ((cnt * BIT12)) - 1);
                }

                // The second range uses the same encoding and the same 4 KB scaling.
                cnt = 0;

                for (int i = 0; i < arrSpeacialProtect2ndsector.Length; i++)
                {
                    if (i == arrSpeacialProtect2ndsector.Length - 1)
                    {
                        val = (uint)(arrSpeacialProtect2ndsector[i] & 0xf);
                        val = val << (i * 8);

                        cnt = (arrSpeacialProtect2ndsector[i] & 0xf0) >> 4;
                    }
                    else
                    {
                        val = arrSpeacialProtect2ndsector[i];
                        val = val << (i * 8);
                    }

                    SpeacialProtectSector2ndSt = SpeacialProtectSector2ndSt + val;
                }

                if (cnt == 0)
                {
                    SpeacialProtectSector2ndSt = 0;
                    SpeacialProtectSector2ndEnd = 0;
                }
                else
                {
                    SpeacialProtectSector2ndSt = SpeacialProtectSector2ndSt * 0x1000;
                    SpeacialProtectSector2ndEnd = (uint)(SpeacialProtectSector2ndSt + ((cnt * BIT12)) - 1);
                }
            }

            string scStr = Encoding.ASCII.GetString(arrScalerGroup).TrimEnd('\0');

            if (scStr == "MST9U")
            {
                ScalerType = MTKScalerType.MST9U;
            }
            else if (scStr == "TSUM")
            {
                ScalerType = MTKScalerType.TSUM;
            }
            else if (scStr == "HAWK")
            {
                ScalerType = MTKScalerType.HAWK;
            }

            // Always recomputed as a little-endian 32-bit value, whatever the config bits are.
            Addr2ndImgProg = 0;

            for (int i = 0; i < arrAddress2ndImagePrograming.Length; i++)
            {
                val = arrAddress2ndImagePrograming[i];
                val = val << (i * 8);
                Addr2ndImgProg = Addr2ndImgProg + val;
            }

            BootCodeSize = 0;

            // With config bit 5 set, the size is read from the header as a little-endian 32-bit
            // value; otherwise it is found by scanning the file itself.
            if ((arrConfig[0] & BIT5) == BIT5)
            {
                for (int i = 0; i < arrBootCodeSize.Length; i++)
                {
                    val = arrBootCodeSize[i];
                    val = val << (i * 8);
                    BootCodeSize = BootCodeSize + val;
                }
            }
            else
            {
                BootCodeSize = FindSbootSizeFromFile(binaryFilePath);
            }

            // Rebuilt last, so the text shows the final derived values.
            UpdateHeaderInfo();

            return IsHasFileHeader;
        }


        /// <summary>
        /// 找出binary file裡的Sboot code size
        /// </summary>
        /// <param name="binaryFilePath"></param>
        /// <returns></returns>
        private uint FindSbootSizeFromFile(string binaryFilePath)//FindSbootSizeFromFile
        {
            uint sbootFileSize = 0;

            // Looks for this magic string 32 bytes before each 64 KB boundary, from the first
            // boundary to the ninth. The first match gives the boot code size as that boundary.
            string BOOT_CODE_MAGIC = "MSVC0000S3";
            string magic_word;
            uint FILE_SIZE_ALIGN = 0x10000;
            int sbootAlignSize = 1;

            byte[] buffer = new byte[BOOT_CODE_MAGIC.Length];
      
            int startOffset = 0;

            using (FileStream fileStream = new FileStream(binaryFilePath, FileMode.Open, FileAccess.Read))
            {
               
                if (fileStream.Length >= _HeaderSize)
                {
                    using (BinaryReader reader = new BinaryReader(fileStream))
                    {
                        // For example, a match at offset 0x1FFE0 (sbootAlignSize 2) returns
                        // 0x20000. A seek past the end makes ReadBytes return fewer bytes, which
                        // can never match.
                        for (sbootAlignSize = 1; sbootAlignSize < 10; sbootAlignSize++)
                        {
                            reader.BaseStream.Seek((startOffset + (sbootAlignSize * FILE_SIZE_ALIGN - 32)), SeekOrigin.Begin);
                            buffer = reader.ReadBytes(buffer.Length);

                            magic_word = Encoding.ASCII.GetString(buffer);

                            if (magic_word == BOOT_CODE_MAGIC)
                                break;
                        }
                    }
                }
            }

            // If none of the nine positions matches, the loop leaves sbootAlignSize at 10 and the
            // size is reported as 0.
            if (sbootAlignSize == 10)
            {
                sbootFileSize = 0;
            }
            else
            {
                sbootFileSize = (uint)(sbootAlignSize * FILE_SIZE_ALIGN);
            }

            return sbootFileSize;
        }


        /// <summary>
        /// Set only by a successful header parse, from config bits 1 and 2.
        /// </summary>
        private bool _IsDiscardBootArea;

        public bool IsDiscardBootCodeArea
        {
            get
            {
                return _IsDiscardBootArea;
            }
        }
    }
}
