/*
 * The I2C bus that MTKI2CCmds sends every debug, ISP and DDC command through. Slave addresses are
 * 8-bit write addresses; ReadData writes wrCmds first and fills the whole of rdBuf.
 */
namespace MTK
{
    public interface II2CCtrl
    {
        bool WriteData(byte slvAddr, byte[] wrCmds);
        bool ReadData(byte slvAddr, byte[] wrCmds, byte[] rdBuf);
        bool Init();
        void Close();
        void SetI2CSpeed(int speed);
        bool BlockWrite(int addr, int len, byte[] wrBuf);
    }
}
