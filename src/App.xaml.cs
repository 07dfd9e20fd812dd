using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace megasync.Client;

public partial class App : Application
{
    private static readonly IntPtr HwndBroadcast = new(0xFFFF);
    private static Mutex _singleInstanceMutex;

    // Posted by a second start of the program; MainWindow comes back from the tray when it gets it.
    public static readonly uint RestoreFromTrayMessage = RegisterWindowMessage("MegaSync.RestoreFromTray");

    protected override void OnStartup(StartupEventArgs e)
    {
        // Kept in a static field so the mutex lives and stays owned for the whole run of the first
        // instance.
        _singleInstanceMutex = new Mutex(true, "MegaSync.SingleInstance", out bool createdNew);
        if (!createdNew)
        {
            // Broadcast because this process has no handle to the first one's window. Exit comes
            // before base.OnStartup, so no window opens here.
            PostMessage(HwndBroadcast, RestoreFromTrayMessage, IntPtr.Zero, IntPtr.Zero);
            Environment.Exit(0);
        }
        base.OnStartup(e);
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string lpString);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
}
