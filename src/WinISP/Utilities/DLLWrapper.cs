/*
 * Loads a native library by path and finds its exports through kernel32, and tells the folder of
 * this library's own assembly, where FlashList.xml and the hub's native library lie.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace WinISP.Utilities
{
    public static class DLLWrapper
    {
        [DllImport("kernel32.dll")]
        public static extern IntPtr LoadLibrary(string dllToLoad);

        [DllImport("kernel32.dll")]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

        [DllImport("kernel32.dll")]
        public static extern bool FreeLibrary(IntPtr hModule);

        public static string GetCurrDllFolder()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }
    }
}
