using System;
using Microsoft.Win32;

namespace megasync.Client;

internal static class HardwareFingerprint
{
    // The machine's MachineGuid, else its name: the seed that ties identity.json to this machine.
    public static string GetSeed()
    {
        try
        {
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            if (key?.GetValue("MachineGuid") is string machineGuid && machineGuid.Length > 0)
            {
                return machineGuid;
            }
        }
        catch
        {
        }
        return Environment.MachineName;
    }
}
