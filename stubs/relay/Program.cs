// Stand-in for the MegaSync relay server, which can't be had: registers devices, answers lookups
// and forwards messages between them, for tries and tests on one machine.
using System;
using System.Threading;
using megasync.Relay;

string prefix = args.Length > 0 ? args[0] : "http://localhost:5080/";
using var relay = new RelayServer(prefix);
relay.Start();
Console.WriteLine($"Relay stand-in listening on {prefix}");
Thread.Sleep(Timeout.Infinite);
