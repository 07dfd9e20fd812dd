/*
 * Helpers for the network tests: one picks a loopback TCP port the OS reports as free, and the
 * other polls a condition until it holds or a deadline passes.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace megasync.Tests;

internal static class Loopback
{
    public static int FreePort()
    {
        // Port 0 asks the OS for any free port; the listener is stopped at once so the caller can
        // bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static async Task WaitUntil(Func<bool> condition)
    {
        // The condition is polled every 50 ms; after 20 seconds a TimeoutException fails the test
        // instead of letting it hang.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException();
            }
            await Task.Delay(50);
        }
    }
}
