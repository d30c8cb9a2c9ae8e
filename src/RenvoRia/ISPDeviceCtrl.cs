using System;
using System.IO;
using WinISP.Utilities;

namespace RenvoRia
{
    public static class ISPDeviceCtrl
    {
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
