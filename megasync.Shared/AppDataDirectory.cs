using System;
using System.IO;

namespace megasync.Shared;

public static class AppDataDirectory
{
    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MegaSync");

    public static void Ensure()
    {
        // Does nothing if the folder already exists, and also creates missing parent folders.
        Directory.CreateDirectory(Root);
    }
}
