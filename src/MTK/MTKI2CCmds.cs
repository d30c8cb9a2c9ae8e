/*
 * Static helpers that turn scaler debug, ISP and DDC operations into raw byte writes and reads on
 * a single II2CCtrl. InitI2CCtrl must supply that controller before any other call, or every
 * command throws a NullReferenceException. Debug-mode commands and register access go to
 * _slvWrAddr, ISP traffic goes to _ispWrAddr, and DDC messages go to their own slave addresses and
 * carry an XOR checksum. DelayUs is a busy-wait delay on the performance counter, used to give the
 * DDC reply time before it is read.
 */
using System.Runtime.InteropServices;
using WinISP.Utilities;

namespace MTK
{
    public static class MTKI2CCmds
    {
        const byte _BIT0 = 1 << 0;
        const byte _BIT1 = 1 << 1;
        const byte _BIT2 = 1 << 2;
        const byte _BIT3 = 1 << 3;
        const byte _BIT4 = 1 << 4;
        const byte _BIT5 = 1 << 5;
        const byte _BIT6 = 1 << 6;
        const byte _BIT7 = 1 << 7;

        #region common cmd
        /// <summary>
        /// These are 8-bit bus addresses; each read form is the write form with bit 0 set.
        /// </summary>
        const byte _slvWrAddr = 0xB2;
        const byte _slvRdAddr = 0xB3;

        const byte _wrCmd = 0x10;
        const byte _rdCmd = 0x11;
        const byte _ispEndCmd = 0x12;
        #endregion

        #region ISP_CMD
        const byte _ispWrAddr = 0x92;
        const byte _ispRdAddr = 0x93;
        const byte _ispExitCmd = 0x24;
        #endregion


        #region Delay function
        [DllImport("kernel32.dll")]
        private static extern short QueryPerformanceCounter(ref long x);

        [DllImport("kernel32.dll")]
        private static extern short QueryPerformanceFrequency(ref long x);

        /// <summary>
        /// Counter ticks per microsecond, computed once and shared by all callers. Integer division
        /// truncates, so a 10,000,000 Hz counter gives 10 ticks per microsecond.
        /// </summary>
        static double _baseCnt = 0;
        static long _cpuCnt = 0;
        static long _dlyCnt = 0;

        public static void DelayUs(int us)
        {
            if (us == 0) return;

            if (_baseCnt == 0)
            {
                long frequency = 0;

                QueryPerformanceFrequency(ref frequency);

                _baseCnt = frequency / 1000000;
            }

            // Spins until the counter passes start + us × ticks-per-microsecond. At 10 ticks per
            // microsecond, the 150 ms default wait in DDC_Read spins for 1,500,000 ticks.
            QueryPerformanceCounter(ref _cpuCnt);
            _dlyCnt = _cpuCnt + (long)(_baseCnt * us);

            do
            {
                QueryPerformanceCounter(ref _cpuCnt);
            }
            while (_cpuCnt <= _dlyCnt);

        }
        #endregion

        #region I2C basic function

        static II2CCtrl _i2cCtrl;

        public static void InitI2CCtrl(II2CCtrl i2cCtrl)
        {
            _i2cCtrl = i2cCtrl;
        }

        /// <summary>
        /// Sends a fixed five-byte sequence to the debug slave address in a single write.
        /// </summary>
        public static void EnterDebugMode()
        {
            byte[] cmd = new byte[] { 0x53, 0x45, 0x52, 0x44, 0x42 };

            _i2cCtrl.WriteData(_slvWrAddr, cmd);
        }

        /// <summary>
        /// Two single-byte commands, sent in this order as separate writes.
        /// </summary>
        public static void ExitDebugMode()
        {
            byte[] cmdh = new byte[1] { 0x34 };
            byte[] cmdl = new byte[1] { 0x45 };

            _i2cCtrl.WriteData(_slvWrAddr, cmdh);
            _i2cCtrl.WriteData(_slvWrAddr, cmdl);
        }

        public static void Wait8051() // dummy
        {
            byte[] cmd = new byte[1] { 0x37 };

            _i2cCtrl.WriteData(_slvWrAddr, cmd);
        }

        /// <summary>
        /// Two single-byte commands sent in order; SetI2CChannel finishes by calling this.
        /// </summary>
        public static void I2CBusCtrl()
        {
            byte[] cmd = new byte[1] { 0x35 };
            _i2cCtrl.WriteData(_slvWrAddr, cmd);

            cmd[0] = 0x71;
            _i2cCtrl.WriteData(_slvWrAddr, cmd);
        }
        #endregion

        #region READ / WRITE FUNCTION
        /// <param name="addr">2Bytes addr only like 0xFFFF</param>
        public static void WriteReg(ushort addr, byte data)
        {
            // The frame is command, address high byte, address low byte, data; addr 0x1234 with
            // data 0x5A goes out as 10 12 34 5A.
            byte[] cmd = new byte[4];

            cmd[0] = _wrCmd;
            cmd[1] = (byte)(addr >> 8);
            cmd[2] = (byte)(addr & 0xFF);
            cmd[3] = data;

            _i2cCtrl.WriteData(_slvWrAddr, cmd);
        }

        /// <summary>
        /// Writes the command and address, then reads one byte back. It returns 0 on a failed read,
        /// which looks the same as a register that holds 0.
        /// </summary>
        public static byte ReadReg(ushort addr)
        {
            byte[] wrCmd = new byte[3];

            wrCmd[0] = _wrCmd;
            wrCmd[1] = (byte)(addr >> 8);
            wrCmd[2] = (byte)(addr & 0xFF);

            byte[] rdCmd = new byte[1];

            if (_i2cCtrl.ReadData(_slvWrAddr, wrCmd, rdCmd))
            {
                return rdCmd[0];
            }

            return 0;
        }

        public static void WriteReg(uint addr, byte data)
        {
            // Uses a 24-bit address, so bits above 23 are dropped; addr 0x012345 with data 0x5A
            // goes out as 10 01 23 45 5A.
            byte[] cmd = new byte[5];

            cmd[0] = _wrCmd;
            cmd[1] = (byte)(addr >> 16);
            cmd[2] = (byte)(addr >> 8);
            cmd[3] = (byte)(addr & 0xFF);
            cmd[4] = data;

            _i2cCtrl.WriteData(_slvWrAddr, cmd);
        }

        public static byte ReadReg(uint addr)
        {
            byte[] wrCmd = new byte[4];

            wrCmd[0] = _wrCmd;
            wrCmd[1] = (byte)(addr >> 16);
            wrCmd[2] = (byte)(addr >> 8);
            wrCmd[3] = (byte)(addr & 0xFF);

            byte[] rdCmd = new byte[1];

            if (_i2cCtrl.ReadData(_slvWrAddr, wrCmd, rdCmd))
            {
                return rdCmd[0];
            }

            return 0;
        }
        #endregion

        #region I2C Channel function
        /// <summary>
        /// Each of the low three channel bits becomes its own command byte: the even value for 0,
        /// plus one for 1. Then come a byte that only tests whether ch is nonzero, a fixed byte,
        /// and I2CBusCtrl. For example, ch 5 sends 81, 82, 85, 52, 7F.
        /// </summary>
        public static void SetI2CChannel(int ch)  //SetIICChannel
        {
            byte[] cmd = new byte[1] { 0x80 };

            if ((ch & 0x1) == 0x1)
                cmd[0] = 0x81;

            _i2cCtrl.WriteData(_slvWrAddr, cmd);

            cmd[0] = 0x82;

            if ((ch & 0x2) == 0x2)
                cmd[0] = 0x83;

            _i2cCtrl.WriteData(_slvWrAddr, cmd);

            cmd[0] = 0x84;

            if ((ch & 0x4) == 0x4)
                cmd[0] = 0x85;

            _i2cCtrl.WriteData(_slvWrAddr, cmd);

            cmd[0] = 0x51;

            if (ch != 0)
                cmd[0] = 0x52;

            _i2cCtrl.WriteData(_slvWrAddr, cmd);

            cmd[0] = 0x7F;

            _i2cCtrl.WriteData(_slvWrAddr, cmd);

            I2CBusCtrl();
        }
        #endregion

        #region ISP based function

        /// <summary>
        /// Sends a fixed five-byte sequence to the ISP slave address.
        /// </summary>
        public static void EnterISPMode()
        {
            byte[] wrBuf = new byte[5] { 0x4D, 0x53, 0x54, 0x41, 0x52 };

            _i2cCtrl.WriteData(_ispWrAddr, wrBuf);
        }

        public static void ISP_Exit()
        {
            byte[] cmd = new byte[1] { _ispExitCmd };

            _i2cCtrl.WriteData(_ispWrAddr, cmd);
        }

        public static void ISP_EndCmd()
        {
            byte[] cmd = new byte[1] { _ispEndCmd };

            _i2cCtrl.WriteData(_ispWrAddr, cmd);
        }

        /// <summary>
        /// Prefixes data with _wrCmd and sends it in one write, so {0xAA,0xBB} goes out as 10 AA
        /// BB. data must not be null.
        /// </summary>
        public static void ISP_WriteData(byte[] data)
        {
            byte[] cmdBytes = new byte[1] { _wrCmd };

            byte[] wrBytes = new byte[cmdBytes.Length + data.Length];

            int idx = 0;

            for (idx = 0; idx < cmdBytes.Length; idx++)
            {
                wrBytes[idx] = cmdBytes[idx];
            }

            for (int k = 0; k < data.Length; k++)
            {
                wrBytes[k + cmdBytes.Length] = data[k];
            }

            _i2cCtrl.WriteData(_ispWrAddr, wrBytes);
        }
        /// <summary>
        /// data must be allocated by the caller, and its length sets how many bytes are read. A
        /// failed read is not reported.
        /// </summary>
        public static void ISP_ReadData(ref byte[] data)//ISP_ReadData
        {
            byte[] cmd = new byte[1] { _rdCmd };

            _i2cCtrl.ReadData(_ispWrAddr, cmd, data);
        }

        /// <summary>
        /// Hands the block straight to the controller and returns its result.
        /// </summary>
        public static bool RTK_BlockWriteData(int addr, int len, byte[] data)
        {
            return _i2cCtrl.BlockWrite(addr, len, data);
        }

        #endregion

        #region DDC related function

        /// <summary>
        /// DDC WRITE AR
        /// </summary>
        /// <param name="wrData"></param>
        /// <returns></returns>
        public static bool DDC_Write(byte[] wrData)
        {
            // The frame is destination byte, 0x80 OR payload length, payload, checksum. The
            // checksum is the XOR of the write slave address and every earlier frame byte. For
            // example, payload {0x01} becomes 51 81 01 BF, since 6E^51^81^01 = BF.
            int checkSum = 0x00;

            const byte _DDC_WR_SLAVE_ADDR = 0x6E;
            const byte _DDC_DEST_ADDR = 0x51;

            // The frame is three bytes longer than the payload: destination, length and checksum.
            byte[] wrBytes = new byte[wrData.Length + 4 - 1];

            wrBytes[0] = _DDC_DEST_ADDR; // DDC_DEST_ADDR;
            wrBytes[1] = (byte)(0x80 | wrData.Length);

            System.Array.Copy(wrData, 0, wrBytes, 2, wrData.Length);

            checkSum = checkSum ^ (_DDC_WR_SLAVE_ADDR);

            for (int i = 0; i < (wrBytes.Length - 1); i++)
            {
                checkSum = checkSum ^ wrBytes[i];
            }

            wrBytes[wrBytes.Length - 1] = (byte)checkSum;

            return _i2cCtrl.WriteData(_DDC_WR_SLAVE_ADDR, wrBytes);
        }

        /// <summary>
        /// DDC READ AR
        /// </summary>
        /// <param name="wrData"></param>
        /// <param name="rdData"></param>
        /// <param name="delayTime"></param>
        /// <returns></returns>
        public static bool DDC_Read(byte[] wrData, ref byte[] rdData, int delayTime = 150)
        {
            const byte _DDC_RD_SLAVE_ADDR = 0x6F;

            if (!DDC_Write(wrData))
            {
                return false;
            }

            // delayTime is in milliseconds, so the default of 150 waits 150,000 µs before reading.
            DelayUs(1000 * delayTime);

            // The read sends no command bytes; the length of rdData sets the reply size.
            return _i2cCtrl.ReadData(_DDC_RD_SLAVE_ADDR, null, rdData);
        }


        #endregion
    }
}
