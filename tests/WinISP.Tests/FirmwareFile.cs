using System;
using System.IO;
using System.Text;
using Xunit;

// ISPCtrl and MTKI2CCmds hold static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WinISP.Tests
{
    /// <summary>
    /// Makes firmware files in a temp folder: an image, optionally followed by a 256-byte header
    /// masked with "mstar" as the firmware files carry it.
    /// </summary>
    static class FirmwareFile
    {
        public static byte[] Header(string scalerGroup, byte config, byte[] protect1 = null, uint bootCodeSize = 0)
        {
            byte[] h = new byte[256];
            Encoding.ASCII.GetBytes("MTK_RSA_HEADER").CopyTo(h, 0);
            Encoding.ASCII.GetBytes("MODEL-27").CopyTo(h, 16);
            Encoding.ASCII.GetBytes(scalerGroup).CopyTo(h, 40);
            new byte[] { 1, 0, 2, 5 }.CopyTo(h, 104);
            h[128] = config;
            (protect1 ?? new byte[3]).CopyTo(h, 142);
            BitConverter.GetBytes(bootCodeSize).CopyTo(h, 148);

            for (int k = 0; k < h.Length; k++)
                h[k] ^= (byte)"mstar"[k % 5];
            return h;
        }

        public static string Write(byte[] image, byte[] header = null)
        {
            string path = Path.Combine(Path.GetTempPath(), "winisp-" + Guid.NewGuid().ToString("N") + ".bin");
            using (FileStream fs = File.Create(path))
            {
                fs.Write(image, 0, image.Length);
                if (header != null)
                    fs.Write(header, 0, header.Length);
            }
            return path;
        }
    }
}
