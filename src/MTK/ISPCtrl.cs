/*
 * Drives in-system programming of a serial flash chip through MTKI2CCmds: it loads an image,
 * erases, programs and verifies it, and reports progress to one optional callback. InitBinaryFile
 * must run first, because it sets the shared program size that every erase, verify and program
 * loop walks. SetStartAddress supplies the offset added to each flash address. Status-register
 * reads and writes follow the opcode lists of the flash type chosen with SetCurrentFlashType. The
 * selected scaler type, set by hand or detected by UpdateChipSeriesFromIC, picks the registers
 * used to lift write protection and to stop or restart the R2 CPU.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using WinISP.BaseClass;
using XMLSerialization;
using WinISP.Utilities;

namespace MTK
{
    public static class ISPCtrl
    {
        /// <summary>
        /// Flash type whose RDSRList and WRSRList set how ISP_ReadStatus and ISP_WriteStatus talk
        /// to the chip; it is replaced only through SetCurrentFlashType.
        /// </summary>
        static private FlashInfo _currentFlashType = new FlashInfo();
        #region const and var

        /// <summary>
        /// Scaler families that ISP_DisableWritePortect, ISP_StopR2CPU and ISP_RunR2CPU switch on
        /// to choose I2C channel, register address and bit mask.
        /// </summary>
        public enum MTK_ScalerICTypes
        {
            MST9Uxx6,
            MST9Uxx5,
            MST9Uxx4,
            MST9Uxx3,

            MT9700,

            TSUMxxG,
            TSUMxxC,
            TSUMxxD,
            TSUMxx2,
            TSUMxxV,
            TSUMxxB,

            MST8556,

            TSUMxxU
        }

        /// <summary>
        /// Progress callback signature: total and done are byte counts relative to the program
        /// start address, and msg is the stage text.
        /// </summary>
        public delegate void delReportProgress(int total, int done, string msg);

        /// <summary>
        /// Single progress sink; it is null until Install is called, and UpdateProgress then does
        /// nothing.
        /// </summary>
        public static delReportProgress _rptProgHandler = null;
        // ----------------------------------------
        // - Global Variables                     -
        // ----------------------------------------
        static int _progStartAddr = 0, _progSize = 0;

        /// <summary>
        /// Erase, verify and program granularities in bytes; the sector size is also the unit
        /// InitBinaryFile rounds the image size up to.
        /// </summary>
        private const int _sectorSize = 4096;
        private const int _blockSize = 65536;
        private const int _verifySize = 128;
        private const int _progPageSize = 64;
        private const int _RTK_blockSize = 65536;
        // ------------------------------------------------------------------
        // - Flash Command Set        Hex Code                              -
        // ------------------------------------------------------------------
        const byte _FlashCmd_PP          = 0x02;  //02h
        /// <summary>
        /// Standard serial-flash opcodes; each address-taking command is followed by a 24-bit
        /// big-endian address built from the int address.
        /// </summary>
        const byte _FlashCmd_READ        = 0x03;  //03h 000000 011
        const byte _FlashCmd_WREN        = 0x06;  //06h 000000 110
        const byte _FlashCmd_WRDI        = 0x04;  //04h 000000 100
        const byte _FlashCmd_WRSR        = 0x01;  //01h 000000 001
        const byte _FlashCmd_RDSR        = 0x05;  //05h 000000 101
        const byte _FlashCmd_RDID        = 0x9F;  //9Fh
        const byte _FlashCmd_CE          = 0xC7;  //C7h
        const byte _FlashCmd_BE          = 0xD8;  //D8h
        const byte _FlashCmd_SE          = 0x20;  //20h

        /// <summary>
        /// These are poll counts for ISP_IsBusy and ISP_IsWriteEn, not times: 45000 means up to
        /// 45000 status reads, each preceded by MTKI2CCmds.DelayUs(1000).
        /// </summary>
        private static int _ChipEraseCycleTime = 45000;//45000
        private static int _BlockEraseCycleTime = 4000; // 65536 block size (for 16Mbits)
        private static int _SectorEraseCycleTime = 500; // 4096 sector size (for 16Mbits)
        private static int _PageProgamCycleTime = 500; // 2 bytes
        private static int _WriteSRCycleTime = 40;
        private static int _WriteEnabledCycleTime = 20;
        // ------------------------------------------------------------------
        // - MTK Scaler IC Ref.                                             -
        // ------------------------------------------------------------------
        private const byte _chipID_MST9U1And2 = 0x78;      // 01111000
        /// <summary>
        /// Chip ID bytes that UpdateChipSeriesFromIC compares with the register byte it reads.
        /// </summary>
        private const byte _chipID_MST9U3 = 0x62;          // 01100010
        private const byte _chipID_MST9U4 = 0xB4;          // 10110100
        private const byte _chipID_MST9U5 = 0xF6;          // 11110110
        private const byte _chipID_MST9U6 = 0xFF;          // 11111111

        private const byte _chipID_MST9700 = 0xFA;         // 11111010

        private const byte _chipID_TSUMG = 0xDF;           // 11011111
        private const byte _chipID_TSUMC = 0x61;           // 01100001
        private const byte _chipID_TSUMD = 0x69;           // 01101001
        private const byte _chipID_TSUMF = 0xA9;           // 10101001
        private const byte _chipID_TSUMK = 0xE3;           // 11100011
        private const byte _chipID_MST8556 = 0x4D;           // 01001101

        //Flash ID
        private static List<FlashInfo> _flashList = new List<FlashInfo>();

        /// <summary>
        /// List that SearchFlashType scans; InitFlashTypeList or this setter replaces it as a
        /// whole.
        /// </summary>
        public static List<FlashInfo> FlashList
        {
            get { return _flashList; }
            set { _flashList = value; }
        }

        /// <summary>
        /// Scaler type in effect; it defaults to MST9Uxx6 and is also the fallback when detection
        /// finds no known ID.
        /// </summary>
        static MTK_ScalerICTypes _selMTKICType = MTK_ScalerICTypes.MST9Uxx6;
        #endregion
        #region Extened function
        /// <summary>
        /// Replaces any earlier handler; passing null turns progress reports off.
        /// </summary>
        public static void Install(delReportProgress handler)
        {
            _rptProgHandler = handler;
        }

        /// <summary>
        /// Forwards to the installed handler on the caller's thread, so a slow handler slows the
        /// flash loops.
        /// </summary>
        static void UpdateProgress(int total, int done, string msg)
        {
            if (_rptProgHandler == null)
                return;

            _rptProgHandler(total, done, msg);
        }
        #endregion

        /// <summary>
        /// Integer division by 4, for 4 KB sectors: 2048 gives 512, and 6 gives 1 because the
        /// remainder is dropped.
        /// </summary>
        static ushort GetNumOfSector(int sizeK)
        {
            return (ushort)(sizeK / 4);
        }

        #region ISP command
        /// <summary>
        /// Single-bit masks used for the status-register checks and the protect-register masks.
        /// </summary>
        const byte _BIT0 = 1 << 0;
        const byte _BIT1 = 1 << 1;
        const byte _BIT2 = 1 << 2;
        const byte _BIT3 = 1 << 3;
        const byte _BIT4 = 1 << 4;
        const byte _BIT5 = 1 << 5;
        const byte _BIT6 = 1 << 6;
        const byte _BIT7 = 1 << 7;

        /// <summary>
        /// Sends the write-enable opcode as its own command, then polls the status register for the
        /// write-enable latch (bit 1), up to 20 reads.
        /// </summary>
        public static bool ISP_WriteEnable()
        {
            byte[] cmd = { _FlashCmd_WREN };
            MTKI2CCmds.ISP_WriteData(cmd);
            MTKI2CCmds.ISP_EndCmd();

            return ISP_IsWriteEn(_WriteEnabledCycleTime);
        }

        /// <summary>
        /// Sends the write-disable opcode without reading back the status.
        /// </summary>
        public static void ISP_WriteDisable()
        {
            byte[] cmd = { _FlashCmd_WRDI, };
            MTKI2CCmds.ISP_WriteData(cmd);
            MTKI2CCmds.ISP_EndCmd();
        }

        /// <summary>
        /// Returns false only when the first write enable fails; after that, write-enable and busy
        /// results on the split paths are ignored and the method returns true.
        /// </summary>
        public static bool ISP_WriteStatus(uint status)
        {
            if (!ISP_WriteEnable())
                return false;
            //Retry 1 more...
            ISP_WriteEnable();

            // Splits the 32-bit value into status bytes, lowest first, so byte0 goes to the first
            // opcode in WRSRList.
            byte byte0 = (byte)(status & 0xFF);
            byte byte1 = (byte)((status >> 8) & 0xFF);
            byte byte2 = (byte)((status >> 16) & 0xFF);
            byte byte3 = (byte)((status >> 24) & 0xFF);

            // The opcode count of the current flash type picks the layout: one command carrying
            // several bytes when all opcodes match, or one command per register otherwise.
            switch (_currentFlashType.WRSRList.Count)
            {
                case 1:
                    {
                        byte[] cmd = { _currentFlashType.WRSRList[0], byte0 };
                        MTKI2CCmds.ISP_WriteData(cmd);
                    }
                    break;
                case 2:
                    // Same opcode twice means the chip takes both status bytes in one command,
                    // e.g. {op, 0x00, 0x00} when clearing.
                    if (_currentFlashType.WRSRList[0] == _currentFlashType.WRSRList[1])
                    {
                        byte[] cmd = { _currentFlashType.WRSRList[0], byte0, byte1 };
                        MTKI2CCmds.ISP_WriteData(cmd);
                    }
                    else
                    {
                        // Different opcodes mean each register is written on its own; the busy
                        // wait and a new write enable between them are needed because the flash
                        // clears its write-enable latch after each status write.
                        byte[] cmd = { _currentFlashType.WRSRList[0], byte0 };
                        MTKI2CCmds.ISP_WriteData(cmd);
                        MTKI2CCmds.ISP_EndCmd();
                        ISP_IsBusy(_WriteSRCycleTime);


                        ISP_WriteEnable();
                        byte[] cmd1 = { _currentFlashType.WRSRList[1], byte1 };
                        MTKI2CCmds.ISP_WriteData(cmd1);
                    }
                    break;
                case 3:
                    if (_currentFlashType.WRSRList[0] == _currentFlashType.WRSRList[1] && _currentFlashType.WRSRList[1] == _currentFlashType.WRSRList[2])
                    {
                        byte[] cmd = { _currentFlashType.WRSRList[0], byte0, byte1, byte2 };
                        MTKI2CCmds.ISP_WriteData(cmd);
                    }
                    else
                    {
                        byte[] cmd = { _currentFlashType.WRSRList[0], byte0 };
                        MTKI2CCmds.ISP_WriteData(cmd);
                        MTKI2CCmds.ISP_EndCmd();
                        ISP_IsBusy(_WriteSRCycleTime);


                        ISP_WriteEnable();
                        byte[] cmd1 = { _currentFlashType.WRSRList[1], byte1 };
                        MTKI2CCmds.ISP_WriteData(cmd1);
                        MTKI2CCmds.ISP_EndCmd();
                        ISP_IsBusy(_WriteSRCycleTime);

                        ISP_WriteEnable();
                        byte[] cmd2 = { _currentFlashType.WRSRList[2], byte2 };
                        MTKI2CCmds.ISP_WriteData(cmd2);
                    }
                    break;
                case 4:
                    if (_currentFlashType.WRSRList[0] == _currentFlashType.WRSRList[1] && _currentFlashType.WRSRList[1] == _currentFlashType.WRSRList[2] && _currentFlashType.WRSRList[2] == _currentFlashType.WRSRList[3])
                    {
                        byte[] cmd = { _currentFlashType.WRSRList[0], byte0, byte1, byte2, byte3 };
                        MTKI2CCmds.ISP_WriteData(cmd);
                    }
                    else
                    {
                        byte[] cmd = { _currentFlashType.WRSRList[0], byte0 };
                        MTKI2CCmds.ISP_WriteData(cmd);
                        MTKI2CCmds.ISP_EndCmd();
                        ISP_IsBusy(_WriteSRCycleTime);

                        ISP_WriteEnable();
                        byte[] cmd1 = { _currentFlashType.WRSRList[1], byte1 };
                        MTKI2CCmds.ISP_WriteData(cmd1);
                        MTKI2CCmds.ISP_EndCmd();
                        ISP_IsBusy(_WriteSRCycleTime);

                        ISP_WriteEnable();
                        byte[] cmd2 = { _currentFlashType.WRSRList[2], byte2 };
                        MTKI2CCmds.ISP_WriteData(cmd2);
                        MTKI2CCmds.ISP_EndCmd();
                        ISP_IsBusy(_WriteSRCycleTime);

                        ISP_WriteEnable();
                        byte[] cmd3 = { _currentFlashType.WRSRList[3], byte3 };
                        MTKI2CCmds.ISP_WriteData(cmd3);
                    }
                    break;
                default:
                    {
                        // With no list, or more than four entries, only one byte is written with
                        // the standard opcode 01h.
                        byte[] cmd = { _FlashCmd_WRSR, byte0 };
                        MTKI2CCmds.ISP_WriteData(cmd);
                    }
                    break;
            }

            // Ends the last command and waits up to 40 polls for the write to finish, for every
            // branch above.
            MTKI2CCmds.ISP_EndCmd();
            ISP_IsBusy(_WriteSRCycleTime);
            return true;
        }

        /// <summary>
        /// Builds up to four status bytes into buf and packs them with BitConverter, so on a
        /// little-endian host the first RDSRList register lands in bits 0 to 7.
        /// </summary>
        public static uint ISP_ReadStatus()
        {
            byte[] buf = new byte[4];
            uint readSR = 0x00000000;

            // Unread positions stay zero, so a one-register chip returns a value no larger than
            // 0xFF.
            Array.Clear(buf, 0, buf.Length);

            // Mirrors ISP_WriteStatus: matching opcodes read several bytes after one command, and
            // different opcodes read one byte per command.
            switch (_currentFlashType.RDSRList.Count)
            {
                case 1:
                    {
                        byte[] cmd = { _currentFlashType.RDSRList[0] };
                        MTKI2CCmds.ISP_WriteData(cmd);
                        byte[] bSR = new byte[1];
                        MTKI2CCmds.ISP_ReadData(ref bSR);
                        MTKI2CCmds.ISP_EndCmd();
                        buf[0] = bSR[0];
                    }
                    break;
                case 2:
                    // Example: two identical opcodes read bytes 0x02 then 0x40, and the result is
                    // 0x4002 on a little-endian host.
                    if (_currentFlashType.RDSRList[0] == _currentFlashType.RDSRList[1])
                    {
                        byte[] bSR = new byte[2];

                        byte[] cmd = { _currentFlashType.RDSRList[0] };
                        MTKI2CCmds.ISP_WriteData(cmd);
                        MTKI2CCmds.ISP_ReadData(ref bSR);
                        MTKI2CCmds.ISP_EndCmd();
                        buf[0] = bSR[0];
                        buf[1] = bSR[1];
                    }
                    else
                    {
                        // One scratch byte is reused; each value is copied into buf before the
                        // next command overwrites it.
                        byte[] tmpSR = new byte[1];
                        byte[] cmd = { _currentFlashType.RDSRList[0] };
                        MTKI2CCmds.ISP_WriteData(cmd);
                        MTKI2CCmds.ISP_ReadData(ref tmpSR);
                        MTKI2CCmds.ISP_EndCmd();
                        buf[0] = tmpSR[0];

                        byte[] cmd1 = { _currentFlashType.RDSRList[1] };
                        MTKI2CCmds.ISP_WriteData(cmd1);
                        MTKI2CCmds.ISP_ReadData(ref tmpSR);
                        MTKI2CCmds.ISP_EndCmd();
                        buf[1] = tmpSR[0];
                    }
                    break;
                case 3:
                    if (_currentFlashType.RDSRList[0] == _currentFlashType.RDSRList[1] && _currentFlashType.RDSRList[1] == _currentFlashType.RDSRList[2])
                    {
                        byte[] bSR = new byte[3];

                        byte[] cmd = { _currentFlashType.RDSRList[0] };
                        MTKI2CCmds.ISP_WriteData(cmd);
                        MTKI2CCmds.ISP_ReadData(ref bSR);
                        MTKI2CCmds.ISP_EndCmd();
                        buf[0] = bSR[0];
                        buf[1] = bSR[1];
                        buf[2] = bSR[2];
                    }
                    else
                    {
                        byte[] tmpSR = new byte[1];

                        byte[] cmd = { _currentFlashType.RDSRList[0] };
                        MTKI2CCmds.ISP_WriteData(cmd);
                        MTKI2CCmds.ISP_ReadData(ref tmpSR);
                        MTKI2CCmds.ISP_EndCmd();
                        buf[0] = tmpSR[0];

                        byte[] cmd1 = { _currentFlashType.RDSRList[1] };
                        MTKI2CCmds.ISP_WriteData(cmd1);
                        MTKI2CCmds.ISP_ReadData(ref tmpSR);
                        MTKI2CCmds.ISP_EndCmd();
                        buf[1] = tmpSR[0];

                        byte[] cmd2 = { _currentFlashType.RDSRList[2] };
                        MTKI2CCmds.ISP_WriteData(cmd2);
                        MTKI2CCmds.ISP_ReadData(ref tmpSR);
                        MTKI2CCmds.ISP_EndCmd();
                        buf[2] = tmpSR[0];
                    }
                    break;
                case 4:
                    if (_currentFlashType.RDSRList[0] == _currentFlashType.RDSRList[1] && _currentFlashType.RDSRList[1] == _currentFlashType.RDSRList[2] && _currentFlashType.RDSRList[2] == _currentFlashType.RDSRList[3])
                    {
                        byte[] bSR = new byte[4];

                        byte[] cmd = { _currentFlashType.RDSRList[0] };
                        MTKI2CCmds.ISP_WriteData(cmd);
                        MTKI2CCmds.ISP_ReadData(ref bSR);
                        MTKI2CCmds.ISP_EndCmd();
                        buf[0] = bSR[0];
                        buf[1] = bSR[1];
                        buf[2] = bSR[2];
                        buf[3] = bSR[3];
                    }
                    else
                    {
                        byte[] tmpSR = new byte[1];

                        byte[] cmd = { _currentFlashType.RDSRList[0] };
                        MTKI2CCmds.ISP_WriteData(cmd);
                        MTKI2CCmds.ISP_ReadData(ref tmpSR);
                        MTKI2CCmds.ISP_EndCmd();
                        buf[0] = tmpSR[0];

                        byte[] cmd1 = { _currentFlashType.RDSRList[1] };
                        MTKI2CCmds.ISP_WriteData(cmd1);
                        MTKI2CCmds.ISP_ReadData(ref tmpSR);
                        MTKI2CCmds.ISP_EndCmd();
                        buf[1] = tmpSR[0];

                        byte[] cmd2 = { _currentFlashType.RDSRList[2] };
                        MTKI2CCmds.ISP_WriteData(cmd2);
                        MTKI2CCmds.ISP_ReadData(ref tmpSR);
                        MTKI2CCmds.ISP_EndCmd();
                        buf[2] = tmpSR[0];

                        byte[] cmd3 = { _currentFlashType.RDSRList[3] };
                        MTKI2CCmds.ISP_WriteData(cmd3);
                        MTKI2CCmds.ISP_ReadData(ref tmpSR);
                        MTKI2CCmds.ISP_EndCmd();
                        buf[3] = tmpSR[0];
                    }
                    break;
                // Without a usable list, the standard opcode 05h is read once; ISP_IsBusy and
                // ISP_IsWriteEn need only this low byte.
                default:
                    {
                        byte[] rSR = new byte[1];

                        byte[] cmd = { _FlashCmd_RDSR };
                        MTKI2CCmds.ISP_WriteData(cmd);
                        MTKI2CCmds.ISP_ReadData(ref rSR);
                        MTKI2CCmds.ISP_EndCmd();
                        buf[0] = rSR[0];
                    }
                    break;
            }

            // BitConverter uses the host byte order.
            readSR = BitConverter.ToUInt32(buf, 0);

            return readSR;
        }

        /// <summary>
        /// Returns true while bit 0 of the status stays set; a maxRetryCnt of zero or less skips
        /// polling and reports busy.
        /// </summary>
        public static bool ISP_IsBusy(int maxRetryCnt = 1)
        {
            int cnt = 0;
            bool isBusy = true;

            // Post-increment allows exactly maxRetryCnt polls: with 3 it reads at cnt 0, 1 and 2
            // and then stops.
            while (maxRetryCnt > cnt++)
            {
                MTKI2CCmds.DelayUs(1000);
                // Only the low status byte is tested, so extra status bytes from multi-register
                // chips have no effect here.
                if (0x01 == (ISP_ReadStatus() & 0x01))
                {
                    isBusy = true;
                    continue;
                }
                else
                {
                    isBusy = false;
                    break;
                }
            }

            return isBusy;
        }

        /// <summary>
        /// Polls bit 1 of the low status byte and returns true on the first poll that finds it set;
        /// with zero retries it returns false without reading.
        /// </summary>
        public static bool ISP_IsWriteEn(int maxRetryCnt = 1)
        {
            int cnt = 0;
            bool isWriteEn = false;
            byte status=0;
            while (maxRetryCnt > cnt++)
            {
                MTKI2CCmds.DelayUs(1000);
                status= (byte)ISP_ReadStatus();
                // The cast to byte keeps only the first status register.
                if ((_BIT1 == (status & _BIT1)))
                {
                    isWriteEn = true;
                    break;
                }
                else
                {
                    isWriteEn = false;
                }
                
            }

            return isWriteEn;
        }

        //OFFSET_ID	0x00/0x01	MANUFACTURER-ID
        public static void ISP_ReadFlashID(ref byte[] ids)
        {
            // Sends the identification opcode, then reads three bytes in the same transaction
            // before ending it.
            byte[] cmd = { _FlashCmd_RDID };
            MTKI2CCmds.ISP_WriteData(cmd);

            byte[] buf = new byte[3];
            MTKI2CCmds.ISP_ReadData(ref buf);
            MTKI2CCmds.ISP_EndCmd();

            // The caller's array must hold at least three bytes; the order is manufacturer, memory
            // type, density, matching SearchFlashType's arguments.
            ids[0] = buf[0];
            ids[1] = buf[1];
            ids[2] = buf[2];
        }

        /// <summary>
        /// ISP_WriteStatus issues its own write enables, so the first call here only sets the latch
        /// again, and the final write disable clears it.
        /// </summary>
        public static void ISP_ClearStatusRegister()
        {
            ISP_WriteEnable();
            ISP_WriteStatus(0);
            ISP_WriteDisable();
        }

        /// <summary>
        /// The caller must enable writes first; the method returns false if the chip still reports
        /// busy after 45000 polls.
        /// </summary>
        public static bool ISP_ChipErase()
        {
            byte[] cmd = { _FlashCmd_CE };
            MTKI2CCmds.ISP_WriteData(cmd);
            MTKI2CCmds.ISP_EndCmd();

            // Success means only that bit 0 cleared; the erased content is checked later by
            // ISP_Verify with a null buffer.
            if (ISP_IsBusy(_ChipEraseCycleTime))
                return false;

            return true;
        }

        /// <summary>
        /// Needs write enable first; returns false if the erase is still running after 4000 polls.
        /// </summary>
        public static bool ISP_BlockErase(int addr)
        {
            // Only the low 24 bits of addr are sent: 0x012345 becomes 0x01, 0x23, 0x45.
            byte[] cmd = { _FlashCmd_BE, (byte)(addr >> 16), (byte)(addr >> 8), (byte)(addr) };
            MTKI2CCmds.ISP_WriteData(cmd);
            MTKI2CCmds.ISP_EndCmd();

            if (ISP_IsBusy(_BlockEraseCycleTime))
                return false;

            return true;
        }

        /// <summary>
        /// Same pattern as block erase, with opcode 20h and a 500-poll limit.
        /// </summary>
        public static bool ISP_SectorErase(int addr)
        {
            byte[] cmd = { _FlashCmd_SE, (byte)(addr >> 16), (byte)(addr >> 8), (byte)(addr) };
            MTKI2CCmds.ISP_WriteData(cmd);
            MTKI2CCmds.ISP_EndCmd();

            if (ISP_IsBusy(_SectorEraseCycleTime))
                return false;

            return true;
        }

        /// <summary>
        /// Reads exactly data.Length bytes starting at the 24-bit address, all in one command.
        /// </summary>
        public static void ISP_ReadFlashData(int addr, ref byte[] data)
        {
            byte[] cmd = { _FlashCmd_READ, (byte)(addr >> 16), (byte)(addr >> 8), (byte)(addr) };
            MTKI2CCmds.ISP_WriteData(cmd);
            MTKI2CCmds.ISP_ReadData(ref data);
            MTKI2CCmds.ISP_EndCmd();
        }

        /// <summary>
        /// Sends opcode, address and all of data in one command; the length is not checked against
        /// a page size here, and ISP_Program below writes through MTKI2CCmds.RTK_BlockWriteData
        /// instead.
        /// </summary>
        public static bool ISP_ProgFlashData(int addr, byte[] data)
        {
            byte[] cmd = new byte[data.Length + 4];

            cmd[0] = _FlashCmd_PP;
            cmd[1] = (byte)(addr >> 16);
            cmd[2] = (byte)(addr >> 8);
            cmd[3] = (byte)(addr);

            // Payload starts at offset 4, right after the opcode and three address bytes.
            Array.Copy(data, 0, cmd, 4, data.Length);
            MTKI2CCmds.ISP_WriteData(cmd);
            MTKI2CCmds.ISP_EndCmd();

            // Returns false if the chip is still busy after 500 polls.
            if (ISP_IsBusy(_PageProgamCycleTime))
                return false;

            return true;
        }

        /// <summary>
        /// The offset is added to every address in ISP_Erase, ISP_Verify and ISP_Program, while
        /// buffer indices stay relative to zero.
        /// </summary>
        public static void SetStartAddress(int startAddr)
        {
            _progStartAddr = startAddr;
        }

        /// <summary>
        /// Tries ISP_WriteEnable up to ten times and returns on the first success; a success on the
        /// third try or later (i of 2 to 9) is logged with the retry count.
        /// </summary>
        static public bool ISP_WriteEnableEx()
        {
            int i = 0;
            for (i = 0; i < 10; i++)
            {
                if (ISP_WriteEnable())
                {
                  // Only i above 1 is logged, so a success on the second attempt goes unrecorded.
                  if(i>1){
                    RenvoRia.ISPDeviceCtrl.WriteLog("ISP_WriteEnable retry cnt : "+i.ToString());
                  }
                    return true;
                }
            }
            RenvoRia.ISPDeviceCtrl.WriteLog("ISP_WriteEnable retry fail.");
            return false;
        }

        /// <summary>
        /// Erases the range from the start address to the start address plus the program size,
        /// using 64 KB blocks while a full block remains and 4 KB sectors for the rest.
        /// </summary>
        public static bool ISP_Erase()
        {
            int eraseSize = _blockSize;

            UpdateProgress(_progSize, 0, "Erasing...");

            int addr = 0;

            // Example: a program size of 0x23000 erases blocks at 0x0 and 0x10000, then sectors at
            // 0x20000, 0x21000 and 0x22000; a size of zero skips the loop and reports done.
            while (addr < _progSize)
            {
                // The latch is set again before every erase because the flash clears it after each
                // erase command.
                if (!ISP_WriteEnableEx())
                {
                    UpdateProgress(_progSize, addr, "Erase flash procedure is Fail. (Write Enable Fail)");
                    return false;
                }

                // The block is chosen by remaining length, not by address alignment.
                if ((_progSize - addr) >= _blockSize)
                {
                    if (!ISP_BlockErase(addr + _progStartAddr))
                    {
                        UpdateProgress(_progSize, addr, "Erase flash procedure is Fail. (Block Erase Fail)");
                        return false;
                    }

                    eraseSize = _blockSize;
                }
                else
                {
                    if (!ISP_SectorErase(addr + _progStartAddr))
                    {
                        UpdateProgress(_progSize, addr, "Erase flash procedure is Fail. (Sector Erase Fail)");
                        return false;
                    }

                    eraseSize = _sectorSize;
                }

                // Progress reports the address where this erase started, not where it ended.
                UpdateProgress(_progSize, addr, "Erasing...");
                addr += eraseSize;
            }
            UpdateProgress(_progSize, _progSize, "Erase flash procedure is Done.");
            return true;
        }

        /// <summary>
        /// Sector-by-sector erase that skips each 4 KB sector whose absolute start address lies in
        /// either inclusive protected range; a range with end address 0 counts as absent.
        /// </summary>
        public static bool ISP_Erase(bool IsProtect, UInt32 protectSectorFstStartAddr, UInt32 protectSectorFstEndAddr
    , UInt32 protectSectorSndStartAddr, UInt32 protectSectorSndEndAddr)
        {
            int sectorEraseSize = _sectorSize;

            UpdateProgress(_progSize, 0, "Erasing...");

            int addr = 0;

            while (addr < _progSize)
            {
                // Plain ISP_WriteEnable is used here without retries, and it runs even for sectors
                // that are then skipped.
                if (!ISP_WriteEnable())
                {
                    UpdateProgress(_progSize, addr, "Erase flash procedure is Fail. (Write Enable Fail)");
                    return false;
                }
                // Because && binds tighter than ||, the test reads: not protecting, or outside
                // range one and outside range two. Example: range 0x10000 to 0x1FFFF with start 0
                // skips the sixteen sectors from 0x10000 to 0x1F000.
                if (!IsProtect || (protectSectorFstEndAddr == 0 || addr + _progStartAddr < protectSectorFstStartAddr || addr + _progStartAddr > protectSectorFstEndAddr)
                    && (protectSectorSndEndAddr == 0 || addr + _progStartAddr < protectSectorSndStartAddr || addr + _progStartAddr > protectSectorSndEndAddr))
                {
                    if (!ISP_SectorErase(addr + _progStartAddr))
                    {
                        UpdateProgress(_progSize, addr, "Erase flash procedure is Fail. (Sector Erase Fail)");
                        return false;
                    }
                    UpdateProgress(_progSize, addr, "Erasing...");
                }
                // The address steps by a sector whether or not the sector was erased, so protected
                // areas keep their contents.
                addr += sectorEraseSize;
            }
            UpdateProgress(_progSize, _progSize, "Erase flash procedure is Done.");
            return true;
        }

        /// <summary>
        /// Reads flash in 128-byte chunks and checks them against pBuf, or against 0xFF for a blank
        /// check when pBuf is null; pBuf must hold at least the program size.
        /// </summary>
        public static bool ISP_Verify(byte[] pBuf = null)
        {
            byte[] readBuf = new byte[_verifySize];
            byte getByte = 0x00;
            bool dataNotMatch = false;
            int retryCnt = 0;

            if (pBuf == null)
                UpdateProgress(_progSize, 0, "Blank check...");
            else
                UpdateProgress(_progSize, 0, "Verify...");

            // The program size from InitBinaryFile is a multiple of 4096, so every chunk is a full
            // 128 bytes.
            for (int addr = 0; addr < _progSize; addr += _verifySize)
            {
                // After a mismatch the address is stepped back, so the loop increment reads the
                // same chunk again.
                if (dataNotMatch == true)
                {
                    addr -= _verifySize;
                    dataNotMatch = false;
                }

                ISP_ReadFlashData(addr + _progStartAddr, ref readBuf);

                for (int cnt = 0; cnt < _verifySize; cnt++)
                {
                    getByte = readBuf[cnt];

                    // Blank check: any byte other than 0xFF fails the chunk at once.
                    if (getByte != 0xFF && pBuf == null)
                    {
                        dataNotMatch = true;
                        ++retryCnt;
                        break;
                    }

                    // The comparison index is relative, matching the buffer layout from
                    // InitBinaryFile, while the read address added the start offset.
                    if (pBuf != null && pBuf[addr + cnt] != getByte)
                    {
                        dataNotMatch = true;
                        ++retryCnt;
                        break;
                    }
                }

                // A good chunk resets the counter, so retries count only consecutive failures of
                // one chunk; the fourth failed read of a chunk makes retryCnt 4 and ends with
                // false.
                if (dataNotMatch == false)
                {
                    retryCnt = 0;
                }
                else if (retryCnt > 3)// Retry Max
                {
                    if (pBuf == null)
                        UpdateProgress(_progSize, addr, "Blank check procedure is fail.");
                    else
                        UpdateProgress(_progSize, addr, "Verification procedure is fail.");
                    return false;
                }

                if (pBuf == null)
                    UpdateProgress(_progSize, addr, "Blank checking...");
                else
                    UpdateProgress(_progSize, addr, "Verifing...");
            }

            if (pBuf == null)
                UpdateProgress(_progSize, _progSize, "Blank check procedure is done.");
            else
                UpdateProgress(_progSize, _progSize, "Verification procedure is done.");

            return true;
        }


        /// <summary>
        /// Same retry scheme as the other ISP_Verify, but the protection test runs on each byte's
        /// absolute address, so bytes inside a protected range are never compared.
        /// </summary>
        public static bool ISP_Verify(bool IsProtect, UInt32 protectSectorFstStartAddr, UInt32 protectSectorFstEndAddr
  , UInt32 protectSectorSndStartAddr, UInt32 protectSectorSndEndAddr, byte[] pBuf = null)
        {
            byte[] readBuf = new byte[_verifySize];
            byte getByte = 0x00;
            bool dataNotMatch = false;
            int retryCnt = 0;

            if (pBuf == null)
                UpdateProgress(_progSize, 0, "Blank check...");
            else
                UpdateProgress(_progSize, 0, "Verify...");

            for (int addr = 0; addr < _progSize; addr += _verifySize)
            {
                if (dataNotMatch == true)
                {
                    addr -= _verifySize;
                    dataNotMatch = false;
                }

                ISP_ReadFlashData(addr + _progStartAddr, ref readBuf);

                for (int cnt = 0; cnt < _verifySize; cnt++)
                {
                    getByte = readBuf[cnt];
                    int curAddr = addr + cnt;
                    // Example: with range one from 0x10000 to 0x1FFFF and start 0, byte 0x10005 is
                    // ignored and 0x20000 is checked.
                    if (!IsProtect || (protectSectorFstEndAddr == 0 || curAddr + _progStartAddr < protectSectorFstStartAddr || curAddr + _progStartAddr > protectSectorFstEndAddr)
                        && (protectSectorSndEndAddr == 0 || curAddr + _progStartAddr < protectSectorSndStartAddr || curAddr + _progStartAddr > protectSectorSndEndAddr))
                    {
                        if (getByte != 0xFF && pBuf == null)
                        {
                            dataNotMatch = true;
                            ++retryCnt;
                            break;
                        }
                        // pBuf is indexed by the relative address, so its layout must start at the
                        // program start address.
                        if (pBuf != null && pBuf[addr + cnt] != getByte)
                        {
                            dataNotMatch = true;
                            ++retryCnt;
                            break;
                        }
                    }

                }

                if (dataNotMatch == false)
                {
                    retryCnt = 0;
                }
                else if (retryCnt > 3)// Retry Max
                {
                    if (pBuf == null)
                        UpdateProgress(_progSize, addr, "Blank check procedure is fail.");
                    else
                        UpdateProgress(_progSize, addr, "Verification procedure is fail.");
                    return false;
                }

                if (pBuf == null)
                    UpdateProgress(_progSize, addr, "Blank checking...");
                else
                    UpdateProgress(_progSize, addr, "Verifing...");
            }

            if (pBuf == null)
                UpdateProgress(_progSize, _progSize, "Blank check procedure is done.");
            else
                UpdateProgress(_progSize, _progSize, "Verification procedure is done.");

            return true;
        }


        /// <summary>
        /// Writes pBuf in 4 KB pieces through MTKI2CCmds.RTK_BlockWriteData, skipping a piece when
        /// its start address falls in a protected range; the rest of the piece is not tested.
        /// </summary>
        public static bool ISP_Program(bool IsProtect, UInt32 protectSectorFstStartAddr, UInt32 protectSectorFstEndAddr
, UInt32 protectSectorSndStartAddr, UInt32 protectSectorSndEndAddr, byte[] pBuf)
        {
            byte[] writeBuf = new byte[_sectorSize];
            int size = 0;

            for (int addr = 0; addr < _progSize; addr += _sectorSize)
            {
                // Only the final piece can be shorter, when the program size is not a multiple of
                // 4096.
                if ((_progSize - addr) >= _sectorSize)
                    size = _sectorSize;
                else
                    size = _progSize - addr;

                // Same protected-range test as the sector erase, so the pieces written match the
                // sectors erased.
                if (!IsProtect || (protectSectorFstEndAddr == 0 || addr + _progStartAddr < protectSectorFstStartAddr || addr + _progStartAddr > protectSectorFstEndAddr)
                   && (protectSectorSndEndAddr == 0 || addr + _progStartAddr < protectSectorSndStartAddr || addr + _progStartAddr > protectSectorSndEndAddr))
                {
                    // Clearing fills the buffer with zeros, and only the first size bytes come
                    // from pBuf; the size passed on tells the writer how much is valid.
                    Array.Clear(writeBuf, 0, writeBuf.Length);
                    Array.Copy(pBuf, addr, writeBuf, 0, size);

                    if (!MTKI2CCmds.RTK_BlockWriteData(addr + _progStartAddr, size, writeBuf))
                    {
                        UpdateProgress(_progSize, addr, "Program flash procedure is Fail. (Program Fail)");
                        return false;
                    }

                    UpdateProgress(_progSize, addr, "Programming flash...");
                }
            }

            UpdateProgress(_progSize, _progSize, "Update firmware procedure is done.");

            return true;
        }

        /// <summary>
        /// Writes the whole image in 64 KB pieces with no protected ranges; erase and write enable
        /// are left to the caller, and the first failed piece stops the loop with false.
        /// </summary>
        public static bool ISP_Program(byte[] pBuf)
        {
            byte[] writeBuf = new byte[_RTK_blockSize];
            int size = 0;

            // Example: a size of 0x23000 writes 0x10000 bytes at 0x0 and 0x10000, then 0x3000
            // bytes at 0x20000.
            for (int addr = 0; addr < _progSize; addr += _RTK_blockSize)
            {
                if ((_progSize - addr) >= _RTK_blockSize)
                    size = _RTK_blockSize;
                else
                    size = _progSize - addr;

                Array.Clear(writeBuf, 0, writeBuf.Length);
                Array.Copy(pBuf, addr, writeBuf, 0, size);

                // The address passed is absolute, while the copy above came from the relative
                // offset in pBuf.
                if (!MTKI2CCmds.RTK_BlockWriteData(addr + _progStartAddr, size, writeBuf))
                {
                    UpdateProgress(_progSize, addr, "Program flash procedure is Fail. (Program Fail)");
                    return false;
                }

                UpdateProgress(_progSize, addr, "Programming flash...");
            }

            UpdateProgress(_progSize, _progSize, "Update firmware procedure is done.");

            return true;
        }

        /// <summary>
        /// Loads an image, trims trailing 0xFF bytes, rounds up to a 4 KB boundary, stores that as
        /// the shared program size and returns a buffer of that size padded with 0xFF.
        /// </summary>
        public static byte[] InitBinaryFile(string filepath, MTKHeaderInfo headerInfo = null)
        {
            byte[] data = null;

            // A missing file returns null and leaves the program size as it was.
            if (!File.Exists(filepath))
                return null;

            int lastFillAddr = 0;

            if (headerInfo == null)
            {
                using (BinaryReader binReader = new BinaryReader(File.OpenRead(filepath)))
                {
                    data = binReader.ReadBytes((int)binReader.BaseStream.Length);
                }
            }
            else
            {
                using (BinaryReader binReader = new BinaryReader(File.OpenRead(filepath)))
                {
                    // With a header the read length is the file length minus HeaderSize, and
                    // reading starts at offset 0 unless the boot-code area is skipped.
                    if (headerInfo.IsHasFileHeader)
                    {
                        int length = (int)(binReader.BaseStream.Length - headerInfo.HeaderSize);

                        // The boot-code area is skipped only when the remaining length is larger
                        // than BootCodeSize; reading then starts at that offset with a shorter
                        // length.
                        if (headerInfo.IsDiscardBootCodeArea && length > headerInfo.BootCodeSize)
                        {
                            binReader.BaseStream.Seek(headerInfo.BootCodeSize, SeekOrigin.Begin);
                            length = (int)(length - headerInfo.BootCodeSize);
                        }

                        data = binReader.ReadBytes(length);

                    }
                    else
                    {
                        data = binReader.ReadBytes((int)binReader.BaseStream.Length);
                    }
                }
            }

            // Finds one past the last byte that is not 0xFF; an all-0xFF or empty file leaves
            // zero, so the program size becomes zero and the flash loops do nothing.
            for (int i = 0; i < data.Length; i++)
            {
                byte dataValue = data[i];
                if (dataValue != 0xFF)
                    lastFillAddr = i + 1;
            }

            // Rounds up to the next 4 KB boundary: 0x12345 becomes 0x13345 and then 0x13000 after
            // masking, while 0x13000 stays as it is.
            if ((lastFillAddr & 0xFFF) > 0)
                lastFillAddr = (lastFillAddr + _sectorSize) & 0xFFF000;

            _progSize = lastFillAddr;

            // The padding matches erased flash, so any space added by rounding compares equal
            // after an erase.
            byte[] blankData = new byte[_progSize];
            for (int i = 0; i < blankData.Length; i++)
                blankData[i] = 0xFF;

            // Copies no more than the rounded size, dropping trailing 0xFF bytes past it.
            Array.Copy(data, blankData, Math.Min(data.Length, blankData.Length));

            return blankData;
        }
        #endregion

        #region ISP functions
        /// <summary>
        /// Sets the type used by the protect and CPU control methods; UpdateChipSeriesFromIC
        /// overwrites it.
        /// </summary>
        public static void ISP_SetMTKScalerICType(MTK_ScalerICTypes type)
        {
            _selMTKICType = type;
        }

        public static MTK_ScalerICTypes ISP_GetMTKScalerICType()
        {
            return _selMTKICType;
        }

        /// <summary>
        /// Picks two register addresses and a bit mask for the current type, sets the mask bits in
        /// the first register and clears them in the second, each by read-modify-write.
        /// </summary>
        public static void ISP_DisableWritePortect()
        {
            UInt32 regAddr1 = 0x00000426, regAddr2 = 0x00000428;
            byte   and1 = _BIT0, and2 = _BIT0;

            // Every enum value has a case, so the initial values above are only defaults for the
            // compiler.
            switch (_selMTKICType)
            {
                case MTK_ScalerICTypes.MST9Uxx6: // _chipID_MST9U6
                    regAddr1 = 0x426;
                    regAddr2 = 0x428;
                    and1 = _BIT0;
                    and2 = _BIT0;
                    break;
                case MTK_ScalerICTypes.MST9Uxx5://_chipID_MST9U5
                    regAddr1 = 0x426;
                    regAddr2 = 0x428;
                    and1 = _BIT0;
                    and2 = _BIT0;
                    break;
                case MTK_ScalerICTypes.MST9Uxx4://_chipID_MST9U4
                    regAddr1 = 0x426;
                    regAddr2 = 0x428;
                    and1 = _BIT0;
                    and2 = _BIT0;
                    break;
                case MTK_ScalerICTypes.MST9Uxx3://_chipID_MST9U3
                    regAddr1 = 0x426;
                    regAddr2 = 0x428;
                    and1 = _BIT0;
                    and2 = _BIT0;
                    break;
                case MTK_ScalerICTypes.MT9700://_chipID_MST9700
                    regAddr1 = 0x426;
                    regAddr2 = 0x428;
                    and1 = _BIT0;
                    and2 = _BIT0;
                    break;
                case MTK_ScalerICTypes.TSUMxxG://_chipID_TSUMG
                    regAddr1 = 0x426;
                    regAddr2 = 0x428;
                    and1 = _BIT0;
                    and2 = _BIT0;
                    break;
                case MTK_ScalerICTypes.TSUMxxC://_chipID_TSUMC
                    regAddr1 = 0x226;
                    regAddr2 = 0x228;
                    and1 = _BIT0;
                    and2 = _BIT0;
                    break;
                case MTK_ScalerICTypes.TSUMxxD://_chipID_TSUMD
                    regAddr1 = 0x226;
                    regAddr2 = 0x228;
                    and1 = _BIT0;
                    and2 = _BIT0;
                    break;

                case MTK_ScalerICTypes.TSUMxx2://_chipID_TSUMF
                    regAddr1 = 0x202;
                    regAddr2 = 0x203;
                    and1 = _BIT0;
                    and2 = _BIT0;
                    break;

                // This type uses a two-bit mask: 0x1B26 gets bits 0 and 1 set and 0x2B28 gets them
                // cleared.
                case MTK_ScalerICTypes.TSUMxxV://_chipID_TSUMK
                    regAddr1 = 0x1B26;
                    regAddr2 = 0x2B28;
                    and1 = (_BIT0 | _BIT1);
                    and2 = (_BIT0 | _BIT1);
                    break;

                case MTK_ScalerICTypes.TSUMxxB://TSUMxxB
                    regAddr1 = 0x1B26;
                    regAddr2 = 0x2B28;
                    and1 = (_BIT0);
                    and2 = (_BIT0);
                    break;

                // Both types share one register pair and use bit 7.
                case MTK_ScalerICTypes.MST8556://_chipID_MST8556
                case MTK_ScalerICTypes.TSUMxxU://_chipID_TSUMU
                    regAddr1 = 0x200;
                    regAddr2 = 0x201;
                    and1 = _BIT7;
                    and2 = _BIT7;
                    break;
            }

            // Leaving and re-entering debug mode on channel 3 before the register access puts the
            // link in a known state whatever it was in before.
            MTKI2CCmds.ExitDebugMode();
            MTKI2CCmds.EnterDebugMode();
            MTKI2CCmds.SetI2CChannel(3);
            MTKI2CCmds.Wait8051();

            byte regData = 0;

            // Read-modify-write keeps the other bits of each register unchanged.
            regData = MTKI2CCmds.ReadReg(regAddr1);
            regData = (byte)(regData | and1);
            MTKI2CCmds.WriteReg(regAddr1, regData);

            // The ~ result is an int, so the cast back to byte is needed to keep the low eight
            // bits.
            regData = MTKI2CCmds.ReadReg(regAddr2);
            regData = (byte)(regData & ~and2);
            MTKI2CCmds.WriteReg(regAddr2, regData);
        }

        /// <summary>
        /// Reads one byte at 0x101EF2 and maps it to a scaler type; no case here yields TSUMxxB or
        /// TSUMxxU, so those need ISP_SetMTKScalerICType.
        /// </summary>
        public static void UpdateChipSeriesFromIC()
        {
            UInt32 regAddr = 0x00101EF2;

            MTKI2CCmds.ExitDebugMode();
            MTKI2CCmds.EnterDebugMode();
            MTKI2CCmds.SetI2CChannel(3);
            MTKI2CCmds.Wait8051();
            byte regData = 0;

            // One byte is read through the same debug-mode sequence used by the protect routine.
            regData = MTKI2CCmds.ReadReg(regAddr);

            switch (regData)
            {
                // Both this ID and the MST9U4 ID map to MST9Uxx4.
                case _chipID_MST9U1And2:
                    _selMTKICType = MTK_ScalerICTypes.MST9Uxx4;
                    break;

                case _chipID_MST9U3:
                    _selMTKICType = MTK_ScalerICTypes.MST9Uxx3;
                    break;

                case _chipID_MST9U4:
                    _selMTKICType = MTK_ScalerICTypes.MST9Uxx4;
                    break;

                case _chipID_MST9U5:
                    _selMTKICType = MTK_ScalerICTypes.MST9Uxx5;
                    break;

                case _chipID_MST9U6:
                    _selMTKICType = MTK_ScalerICTypes.MST9Uxx6;
                    break;

                case _chipID_MST9700:
                    _selMTKICType = MTK_ScalerICTypes.MT9700;
                    break;

                case _chipID_TSUMG:
                    _selMTKICType = MTK_ScalerICTypes.TSUMxxG;
                    break;

                case _chipID_TSUMC:
                    _selMTKICType = MTK_ScalerICTypes.TSUMxxC;
                    break;

                case _chipID_TSUMD:
                    _selMTKICType = MTK_ScalerICTypes.TSUMxxD;
                    break;

                case _chipID_TSUMF:
                    _selMTKICType = MTK_ScalerICTypes.TSUMxx2;
                    break;

                case _chipID_TSUMK:
                    _selMTKICType = MTK_ScalerICTypes.TSUMxxV;
                    break;

                case _chipID_MST8556:
                    _selMTKICType = MTK_ScalerICTypes.MST8556;
                    break;
                // Unknown IDs fall back to MST9Uxx6, the same type a byte of 0xFF selects.
                default:
                    _selMTKICType = MTK_ScalerICTypes.MST9Uxx6;
                    break;
            }
        }

        /// <summary>
        /// Sets a per-type bit to stop the R2 CPU; types without a case return before any bus
        /// traffic, so the call does nothing for them.
        /// </summary>
        public static void ISP_StopR2CPU()
        {
            int channel = 0x03;
            UInt32 regAddr = 0x00100FD7;
            byte and = 0x80;

            // MST9Uxx6, 4 and 3 share channel 4 and one register, while MST9Uxx5 uses a different
            // register and bit 0.
            switch (_selMTKICType)
            {
                case MTK_ScalerICTypes.MST9Uxx6://_chipID_MST9U6
                case MTK_ScalerICTypes.MST9Uxx4://_chipID_MST9U4
                case MTK_ScalerICTypes.MST9Uxx3:	//_chipID_MST9U3
                    channel = 0x04;
                    regAddr = 0x00100FD7;
                    and = 0x80;
                    break;
                case MTK_ScalerICTypes.MST9Uxx5://_chipID_MST9U5
                    channel = 0x04;
                    regAddr = 0x00120F0B;
                    and = 0x01;
                    break;
                case MTK_ScalerICTypes.TSUMxxG://_chipID_TSUMG
                    channel = 0x03;
                    regAddr = 0x00000AC0;
                    and = 0x10;
                    break;
                case MTK_ScalerICTypes.MT9700://_chipID_MST9700
                    channel = 0x03;
                    regAddr = 0x000028D7;
                    and = 0x80;
                    break;
                // Returning here also skips the debug-mode reset below.
                default:
                    return;
            }

            MTKI2CCmds.ExitDebugMode();
            MTKI2CCmds.EnterDebugMode();
            MTKI2CCmds.SetI2CChannel(channel);
            MTKI2CCmds.Wait8051();

            byte regData = 0;

            // Sets the mask bits; ISP_RunR2CPU clears the same bits.
            regData = MTKI2CCmds.ReadReg(regAddr);
            regData = (byte)(regData | and);
            MTKI2CCmds.WriteReg(regAddr, regData);
        }

        /// <summary>
        /// Undoes ISP_StopR2CPU with the same table, so both calls must see the same selected type.
        /// </summary>
        public static void ISP_RunR2CPU()
        {
            int channel = 0x03;
            UInt32 regAddr = 0x00100FD7;
            byte and = 0x80;

            switch (_selMTKICType)
            {
                case MTK_ScalerICTypes.MST9Uxx6://_chipID_MST9U6
                case MTK_ScalerICTypes.MST9Uxx4://_chipID_MST9U4
                case MTK_ScalerICTypes.MST9Uxx3://_chipID_MST9U3
                    channel = 0x04;
                    regAddr = 0x00100FD7;
                    and = 0x80;
                    break;

                case MTK_ScalerICTypes.MST9Uxx5://_chipID_MST9U5
                    channel = 0x04;
                    regAddr = 0x00120F0B;
                    and = 0x01;
                    break;

                case MTK_ScalerICTypes.TSUMxxG://_chipID_TSUMG
                    channel = 0x03;
                    regAddr = 0x00000AC0;
                    and = 0x10;
                    break;
                case MTK_ScalerICTypes.MT9700://_chipID_MST9700
                    channel = 0x03;
                    regAddr = 0x000028D7;
                    and = 0x80;
                    break;
                default:
                    return;
            }

            MTKI2CCmds.ExitDebugMode();
            MTKI2CCmds.EnterDebugMode();
            MTKI2CCmds.SetI2CChannel(channel);
            MTKI2CCmds.Wait8051();

            byte regData = 0;

            regData = MTKI2CCmds.ReadReg(regAddr);
            // Clears only the mask bits and leaves the rest of the register as read.
            regData = (byte)(regData & ~and);
            MTKI2CCmds.WriteReg(regAddr, regData);
        }

        /// <summary>
        /// Returns the first list entry whose three ID bytes all match, in the order
        /// ISP_ReadFlashID fills them.
        /// </summary>
        public static FlashInfo SearchFlashType(byte ID0, byte ID1, byte ID2)
        {
            foreach (FlashInfo fi in _flashList)
            {
                if (fi.ManufatureID == ID0 &&
                    fi.MemoryTypeID == ID1 &&
                    fi.MemoryDensityID == ID2)
                {
                    return fi;
                }
            }
            // No match returns a new default FlashInfo rather than null, so callers get whatever
            // defaults that type holds.
            return new FlashInfo();
        }

        /// <summary>
        /// Loads FlashList.xml from the folder returned by DLLWrapper.GetCurrDllFolder; a missing
        /// file or a failed load leaves the current list unchanged.
        /// </summary>
        public static void InitFlashTypeList()
        {
            string flashlistPath = Path.Combine(DLLWrapper.GetCurrDllFolder(), "FlashList.xml");
            if (File.Exists(flashlistPath))
            {
                try
                {
                    // The whole list is replaced only when deserialization succeeds; exceptions
                    // are swallowed with no log or return value.
                    _flashList = XMLSerializerEx.DeSerialize<List<FlashInfo>>(flashlistPath, null);
                }
                catch (Exception)
                {

                }

            }

        }

        /// <summary>
        /// Must be called before status-register operations, because ISP_ReadStatus and
        /// ISP_WriteStatus take their opcode lists from this object.
        /// </summary>
        public static void SetCurrentFlashType(FlashInfo fi)
        {
            _currentFlashType = fi;
        }
        #endregion
    }
}
