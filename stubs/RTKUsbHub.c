/*
 * Stand-in for the USB hub's native I2C library (RTKUsbHub.dll), with a small MTK scaler and its
 * 4 MiB SPI flash (JEDEC ID EF 40 16) behind the hub's HID I2C function. Every answer is worked out
 * from what the library sends: the scaler's debug registers (slave 0xB2), its ISP bridge to the SPI
 * flash (0x92), the hub's block programming of that flash, and a DDC peer (0x6E, read at 0x6F).
 * Calls return 0 for success; the two that return a bool return true.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct {                        /* laid out as I2CCtrlRTKUsbHub.Device_Info */
    uint32_t dwInst;
    uint16_t HardwareId[1024];
    uint16_t Path[1024];
    uint16_t PID[5];
    uint16_t VendorId[5];
    int32_t nLevel;
    int32_t nPort;
    int32_t DevType;
    int32_t UsbSpeed;
} Device_Info;

enum { DEV_USB3HUB = 3, DEV_HID = 4 };
enum { HUB_INST = 1, HID_INST = 2 };

#define FLASH_SIZE (4 << 20)
#define STAGE_SIZE 0x10000
#define SPI_MAX (0x10000 + 4)

static const uint8_t jedecId[3] = { 0xEF, 0x40, 0x16 };

static struct {
    uint8_t slave, memLen;              /* kept by I2CConfig for the next transfer */
    int debug, isp;
    uint8_t lastDebugByte;
    uint8_t regs[1 << 24];
    uint8_t spi[SPI_MAX];               /* the SPI command being sent, opcode first */
    int spiLen, spiReadPos;
    int wel;                            /* write-enable latch, status bit 1 */
    uint8_t sr[2];
    uint8_t flash[FLASH_SIZE];
    uint8_t stage[STAGE_SIZE];          /* the hub's block-write buffer */
    uint8_t ddc[127];
    int ddcLen;
} dev;

__attribute__((constructor)) static void power_on(void)
{
    memset(dev.flash, 0xFF, sizeof dev.flash);
}

static uint32_t big_endian(const uint8_t *b, int n)
{
    uint32_t v = 0;

    while (n-- > 0)
        v = v << 8 | *b++;
    return v;
}

/* ---- scaler debug port, slave 0xB2 ---- */

static uint32_t debug_write(const uint8_t *b, int n)
{
    if (n == 5 && memcmp(b, "SERDB", 5) == 0) {
        dev.debug = 1;
        return 0;
    }
    if (n == 1) {                       /* channel, bus control, 8051 wait, and 0x34 0x45 to leave */
        if (b[0] == 0x45 && dev.lastDebugByte == 0x34)
            dev.debug = 0;
        dev.lastDebugByte = b[0];
        return 0;
    }
    if (!dev.debug || b[0] != 0x10 || (n != 4 && n != 5))
        return 1;
    dev.regs[big_endian(b + 1, n - 2)] = b[n - 1];
    return 0;
}

static uint32_t debug_read(const uint8_t *cmd, int cmdLen, uint8_t *buf, int len)
{
    uint32_t addr;
    int i;

    if (!dev.debug || cmdLen < 3 || cmd[0] != 0x10)
        return 1;
    addr = big_endian(cmd + 1, cmdLen - 1);
    for (i = 0; i < len; i++)
        buf[i] = dev.regs[(addr + i) & 0xFFFFFF];
    return 0;
}

/* ---- ISP bridge to the SPI flash, slave 0x92 ---- */

static uint8_t status_byte(int i)
{
    return i == 0 ? (uint8_t)((dev.sr[0] & 0xFC) | dev.wel << 1) : dev.sr[1];
}

static void spi_read(uint8_t *buf, int len)
{
    uint32_t addr = big_endian(dev.spi + 1, 3);
    int i;

    for (i = 0; i < len; i++, dev.spiReadPos++) {
        switch (dev.spi[0]) {
        case 0x9F: buf[i] = jedecId[dev.spiReadPos % 3]; break;
        case 0x03: buf[i] = dev.flash[(addr + dev.spiReadPos) % FLASH_SIZE]; break;
        case 0x05: buf[i] = status_byte(dev.spiReadPos % 2); break;
        case 0x35: buf[i] = status_byte(1); break;
        default: buf[i] = 0xFF; break;
        }
    }
}

/* The flash acts on a command when its chip select rises, that is at 0x12. */
static void spi_end(void)
{
    uint8_t op = dev.spiLen > 0 ? dev.spi[0] : 0;
    uint32_t addr = big_endian(dev.spi + 1, 3) % FLASH_SIZE;
    uint32_t size;
    int i;

    if (op == 0x06 || op == 0x04) {
        dev.wel = op == 0x06;
    } else if (dev.wel && (op == 0x01 || op == 0x02 || op == 0x20 || op == 0xD8 || op == 0xC7)) {
        dev.wel = 0;
        if (op == 0x01) {
            for (i = 1; i < dev.spiLen && i <= 2; i++)
                dev.sr[i - 1] = dev.spi[i];
        } else if (op == 0x02) {
            for (i = 4; i < dev.spiLen; i++)
                dev.flash[(addr + i - 4) % FLASH_SIZE] &= dev.spi[i];
        } else {
            size = op == 0x20 ? 0x1000 : op == 0xD8 ? 0x10000 : FLASH_SIZE;
            memset(dev.flash + (addr & ~(size - 1)), 0xFF, size);
        }
    }
    dev.spiLen = dev.spiReadPos = 0;
}

static uint32_t isp_write(const uint8_t *b, int n)
{
    if (n == 5 && memcmp(b, "MSTAR", 5) == 0) {
        dev.isp = 1;
        return 0;
    }
    if (!dev.isp)
        return 1;
    if (n == 1 && b[0] == 0x24) {
        dev.isp = 0;
        dev.spiLen = dev.spiReadPos = 0;
        return 0;
    }
    if (n == 1 && b[0] == 0x12) {
        spi_end();
        return 0;
    }
    if (b[0] != 0x10 || dev.spiLen + n - 1 > SPI_MAX)
        return 1;
    memcpy(dev.spi + dev.spiLen, b + 1, n - 1);
    dev.spiLen += n - 1;
    return 0;
}

static uint32_t isp_read(const uint8_t *cmd, int cmdLen, uint8_t *buf, int len)
{
    if (!dev.isp || cmdLen != 1 || cmd[0] != 0x11 || dev.spiLen == 0)
        return 1;
    spi_read(buf, len);
    return 0;
}

/* ---- DDC peer: frames written to 0x6E, replies read from 0x6F ---- */

static uint32_t ddc_write(const uint8_t *b, int n)
{
    uint8_t sum = 0x6E;
    int i;

    if (n < 3 || n - 3 > (int)sizeof dev.ddc)
        return 1;
    for (i = 0; i < n - 1; i++)
        sum ^= b[i];
    if (sum != b[n - 1])
        return 1;
    dev.ddcLen = n - 3;
    memcpy(dev.ddc, b + 2, dev.ddcLen);
    return 0;
}

static uint32_t ddc_read(uint8_t *buf, int len)
{
    uint8_t frame[3 + sizeof dev.ddc];
    uint8_t sum = 0x50;
    int n = 0, i;

    frame[n++] = 0x6E;
    frame[n++] = (uint8_t)(0x80 | dev.ddcLen);
    memcpy(frame + n, dev.ddc, dev.ddcLen);
    n += dev.ddcLen;
    for (i = 0; i < n; i++)
        sum ^= frame[i];
    frame[n++] = sum;
    for (i = 0; i < len; i++)
        buf[i] = i < n ? frame[i] : 0;
    return 0;
}

/* ---- the hub's exports ---- */

int ConfigLog(int bEnableLog, int32_t level)
{
    return 1;
}

int ListAllDev(Device_Info **ppDevListInfo, uint32_t *dwCount)
{
    Device_Info *list = calloc(2, sizeof *list);

    list[0].dwInst = HUB_INST;
    list[0].DevType = DEV_USB3HUB;
    list[1].dwInst = HID_INST;
    list[1].DevType = DEV_HID;
    *ppDevListInfo = list;
    *dwCount = 2;
    return 1;
}

void FreeDevList(Device_Info *pDevListInfo)
{
    free(pDevListInfo);
}

void *OpenDev(uint32_t dwInst)
{
    return dwInst == HID_INST ? (void *)&dev : NULL;
}

void CloseDev(uint32_t dwInst)
{
}

uint32_t I2CConfig(void *pDev, uint8_t slaveAddr, uint8_t memLen, uint8_t speed)
{
    dev.slave = slaveAddr;
    dev.memLen = memLen > 4 ? 4 : memLen;
    return 0;
}

uint32_t I2CWrite(void *pDev, uint32_t dwAddr, uint8_t *pBuf, uint16_t wlen)
{
    switch (dev.slave) {
    case 0xB2: return debug_write(pBuf, wlen);
    case 0x92: return isp_write(pBuf, wlen);
    case 0x6E: return ddc_write(pBuf, wlen);
    default: return 1;
    }
}

uint32_t I2CRead(void *pDev, uint32_t dwAddr, uint8_t *pBuf, uint16_t wlen)
{
    uint8_t cmd[4];
    int i;

    for (i = 0; i < dev.memLen; i++)
        cmd[i] = (uint8_t)(dwAddr >> 8 * (dev.memLen - 1 - i));
    switch (dev.slave) {
    case 0xB2: return debug_read(cmd, dev.memLen, pBuf, wlen);
    case 0x92: return isp_read(cmd, dev.memLen, pBuf, wlen);
    case 0x6F: return ddc_read(pBuf, wlen);
    default: return 1;
    }
}

uint32_t RH_HidI2CBlockEraseFlash(void *pDev)
{
    memset(dev.stage, 0xFF, sizeof dev.stage);
    return 0;
}

uint32_t RH_HidI2CBlockWriteFlash(void *pDev, uint32_t dwAddr, uint8_t *pBuffer, uint16_t wLength)
{
    if (dwAddr + wLength > STAGE_SIZE)
        return 1;
    memcpy(dev.stage + dwAddr, pBuffer, wLength);
    return 0;
}

/* Programs option x 4 KB of the staging buffer, from dwStartAddr, into the flash at dwAddrOffset. */
uint32_t RH_MST_HidI2CBlock(void *pDev, uint8_t bySlaveAddr, uint8_t bySpeed, uint8_t byOption,
                            uint32_t dwAddrOffset, uint32_t dwStartAddr, uint8_t *pVdCmdPool, uint8_t byVdCmdPoolLen)
{
    uint32_t i, len = byOption * 0x1000u;

    if (dwStartAddr + len > STAGE_SIZE)
        return 1;
    for (i = 0; i < len; i++)
        dev.flash[(dwAddrOffset + i) % FLASH_SIZE] &= dev.stage[dwStartAddr + i];
    return 0;
}

uint32_t RH_HidI2CBlockStatus(void *pDev, uint8_t *pI2CStatus)
{
    *pI2CStatus = 0;
    return 0;
}
