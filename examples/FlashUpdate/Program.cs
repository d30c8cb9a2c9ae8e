// Writes the firmware file named by the first argument into the scaler's flash, printing progress.
using System;
using MTK;
using RenvoRia;

ISPCtrl.Install((total, done, msg) => Console.WriteLine("{0,8}/{1}  {2}", done, total, msg));

if (!ISPDeviceCtrl.Open(100))
{
    Console.WriteLine("No device found.");
    return 1;
}

bool passed = ISPDeviceCtrl.UpdateFirmware(new HWInfo { BinaryFileName = args[0] });
Console.WriteLine(passed ? "Update passed." : "Update failed.");
ISPDeviceCtrl.Close();

return passed ? 0 : 1;
