/*
 * Turns launch at sign-in on or off for the current user only. It writes or deletes a quoted path
 * to this executable under the per-user Run registry key.
 */
using System;
using Microsoft.Win32;

namespace megasync.Client;

internal static class StartupRegistration
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "MegaSync";

    public static void SetEnabled(bool enabled)
    {
        using RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        // If the Run key cannot be opened, nothing changes and no error is raised.
        if (key == null)
        {
            return;
        }

        if (enabled)
        {
            string executablePath = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(executablePath))
            {
                // The path is quoted so that a path with spaces is read as one command.
                key.SetValue(ValueName, $"\"{executablePath}\"");
            }
        }
        else
        {
            // Because throwOnMissingValue is false, turning off an entry that does not exist does
            // nothing.
            key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
    }
}
