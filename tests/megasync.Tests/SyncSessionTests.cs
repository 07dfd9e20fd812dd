/*
 * Runs real SyncSession clients against an in-process RelayServer on a free loopback port and
 * drives them only through their events and public calls. The helpers start the relay and the
 * devices. Tests record event results in thread-safe collections and poll them with
 * `Loopback.WaitUntil`. The tests cover reconnecting after the relay is lost, lookup and pairing,
 * multi-chunk and empty transfers, rejected offers, and how an unfinished incoming file is
 * released on failure. Each instance owns a temporary directory and port, and Dispose stops the
 * relay and removes the directory.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using megasync.Client;
using megasync.Relay;
using megasync.Shared;
using megasync.Shared.Protocol;
using Xunit;

namespace megasync.Tests;

// Two devices with their own identities, each a SyncSession as MainWindow drives it, through the relay stand-in.
public sealed class SyncSessionTests : IDisposable
{
    /// <summary>
    /// This bounds single awaited calls such as lookups and pair requests, separately from the
    /// 20-second polling deadline.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    private readonly string _dir = Directory.CreateTempSubdirectory("megasync-tests-").FullName;
    private readonly int _port = Loopback.FreePort();
    /// <summary>
    /// This stays null until StartRelay runs, and each restart replaces it with a new server on the
    /// same port; Dispose only disposes the latest one.
    /// </summary>
    private RelayServer _relay;

    private sealed class Device
    {
        public DeviceIdentity Identity;
        public SyncSession Session;
        /// <summary>
        /// The field is volatile because ConnectionStateChanged can fire on another thread while
        /// the test polls it; it reads "none" until the first event.
        /// </summary>
        public volatile string State = "none";
    }

    public void Dispose()
    {
        _relay?.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    private void StartRelay()
    {
        _relay = new RelayServer($"http://localhost:{_port}/");
        _relay.Start();
    }

    private Device StartDevice(string name)
    {
        // Each device keeps its identity in its own subdirectory so the two devices get distinct
        // ids; the name doubles as the machine name.
        var identity = DeviceIdentityStore.LoadOrCreate(Path.Combine(_dir, name), name);
        var device = new Device { Identity = identity, Session = new SyncSession(identity, $"ws://localhost:{_port}/") };
        // The handler is attached before StartInBackground so the first state change is not
        // missed.
        device.Session.ConnectionStateChanged += (connected, _) => device.State = connected ? "connected" : "disconnected";
        device.Session.StartInBackground();
        return device;
    }

    private async Task<(Device A, Device B)> StartTwoDevicesAsync()
    {
        StartRelay();
        var a = StartDevice("a");
        var b = StartDevice("b");
        // Pairing and sending need both sessions registered with the relay, so this waits for both
        // to report connected.
        await Loopback.WaitUntil(() => a.State == "connected" && b.State == "connected");
        return (a, b);
    }

    private string WriteFile(string name, int size)
    {
        var data = new byte[size];
        // The generator is seeded with the size, so the content is the same for a given size, and
        // size 0 writes an empty file.
        new Random(size).NextBytes(data);
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, data);
        return path;
    }

    [Fact]
    public async Task Connects_LosesTheRelay_AndReconnectsWhenItComesBack()
    {
        // No relay is running yet, so the session first reports disconnected; it must keep
        // retrying to reach connected once the relay starts.
        var device = StartDevice("a");
        await Loopback.WaitUntil(() => device.State == "disconnected");

        StartRelay();
        await Loopback.WaitUntil(() => device.State == "connected");

        // Disposing the relay mid-session must produce disconnected, and a new relay on the same
        // port must be picked up again.
        _relay.Dispose();
        await Loopback.WaitUntil(() => device.State == "disconnected");

        StartRelay();
        await Loopback.WaitUntil(() => device.State == "connected");
    }

    [Fact]
    public async Task Pairing_LooksUpAndIsAcceptedOrRejected()
    {
        var notStarted = new SyncSession(DeviceIdentityStore.LoadOrCreate(_dir, "c"), $"ws://localhost:{_port}/");
        // A session that was never started answers null, unlike the true (found) and false (not
        // found) answers below.
        Assert.Null(await notStarted.LookupAsync("123456789", Timeout));

        var (a, b) = await StartTwoDevicesAsync();
        Assert.True(await a.Session.LookupAsync(b.Identity.Id, Timeout));
        Assert.False(await a.Session.LookupAsync("000000000", Timeout));

        var requests = new ConcurrentQueue<(string FromId, string FromName)>();
        bool accept = true;
        // The handler answers inside the event and reads the captured `accept` at each request, so
        // the second request gets a rejection.
        b.Session.IncomingPairRequest += (fromId, fromName) =>
        {
            requests.Enqueue((fromId, fromName));
            _ = b.Session.RespondPairAsync(fromId, accept);
        };

        // The accepted reply carries the responder's machine name, which is this process's machine
        // name because both devices run here.
        Assert.Equal((true, Environment.MachineName), await a.Session.RequestPairAsync(b.Identity.Id).WaitAsync(Timeout));
        accept = false;
        Assert.False((await a.Session.RequestPairAsync(b.Identity.Id).WaitAsync(Timeout)).Accepted);
        // Both requests reached B carrying A's id and machine name, in order.
        Assert.Equal(new[] { (a.Identity.Id, Environment.MachineName), (a.Identity.Id, Environment.MachineName) }, requests.ToArray());
    }

    [Fact]
    public async Task SendsAFileOfSeveralChunks_AndAnEmptyFile()
    {
        var (a, b) = await StartTwoDevicesAsync();
        var receivedFolder = Path.Combine(_dir, "received");
        var offers = new ConcurrentQueue<(string FromId, string FileName, long FileSize, int TotalChunks)>();
        var progress = new ConcurrentQueue<(int Percent, bool Sending)>();
        var completed = new ConcurrentDictionary<string, bool>();
        // B accepts every offer into the received folder under the offered name.
        b.Session.IncomingFileOffer += (fromId, transferId, fileName, fileSize, totalChunks) =>
        {
            offers.Enqueue((fromId, fileName, fileSize, totalChunks));
            _ = b.Session.AcceptFileOfferAsync(transferId, Path.Combine(receivedFolder, fileName));
        };
        a.Session.FileTransferProgress += (_, _, percent, sending) => progress.Enqueue((percent, sending));
        b.Session.FileTransferProgress += (_, _, percent, sending) => progress.Enqueue((percent, sending));
        a.Session.FileTransferCompleted += (deviceId, transferId, success) => completed["sender " + deviceId + transferId] = success;
        b.Session.FileTransferCompleted += (deviceId, transferId, success) => completed["receiver " + deviceId + transferId] = success;

        // A 150 KiB file is expected to be offered as 4 chunks, and an empty file still as 1
        // chunk.
        foreach (var (name, size, chunks) in new[] { ("photo.bin", 150 * 1024, 4), ("empty.txt", 0, 1) })
        {
            var source = WriteFile(name, size);
            var transferId = await a.Session.SendFileAsync(b.Identity.Id, source);
            // The keys join the side, the peer id and the transfer id, and the test waits until
            // both the sender and the receiver have reported.
            await Loopback.WaitUntil(() => completed.ContainsKey("sender " + b.Identity.Id + transferId) && completed.ContainsKey("receiver " + a.Identity.Id + transferId));

            Assert.True(completed["sender " + b.Identity.Id + transferId]);
            Assert.True(completed["receiver " + a.Identity.Id + transferId]);
            Assert.Contains((a.Identity.Id, name, (long)size, chunks), offers);
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(Path.Combine(receivedFolder, name)));
        }
        // The sender reaches 100%, and the receiver's 75% matches 3 of the 4 chunks of the large
        // file.
        Assert.Contains((100, true), progress);
        Assert.Contains((75, false), progress);
    }

    [Fact]
    public async Task RejectedOffer_FailsOnTheSenderSide()
    {
        var (a, b) = await StartTwoDevicesAsync();
        b.Session.IncomingFileOffer += (_, transferId, _, _, _) => _ = b.Session.RejectFileOfferAsync(transferId);
        var result = new TaskCompletionSource<(string DeviceId, string TransferId, bool Success)>();
        // TrySetResult keeps only the first completion, which is the one this test checks.
        a.Session.FileTransferCompleted += (deviceId, transferId, success) => result.TrySetResult((deviceId, transferId, success));

        var sentId = await a.Session.SendFileAsync(b.Identity.Id, WriteFile("report.pdf", 1000));

        // The sender reports failure, with the receiver's id and the same transfer id that
        // SendFileAsync returned.
        Assert.Equal((b.Identity.Id, sentId, false), await result.Task.WaitAsync(Timeout));
    }

    [Fact]
    public async Task UnfinishedIncomingFile_IsReleasedAndFails_WhenTheSenderFailsOrTheRelayDrops()
    {
        var (a, b) = await StartTwoDevicesAsync();
        var savePath = Path.Combine(_dir, "received.bin");
        var failed = new ConcurrentQueue<(string DeviceId, string TransferId)>();
        b.Session.FileTransferCompleted += (deviceId, transferId, success) => { if (!success) failed.Enqueue((deviceId, transferId)); };

        // The file to send is gone by the time its offer is accepted.
        var source = WriteFile("moved.bin", 1000);
        // The source is deleted inside the offer handler, before the acceptance goes out, so the
        // sender cannot read the file once B accepts.
        b.Session.IncomingFileOffer += (_, transferId, _, _, _) => { File.Delete(source); _ = b.Session.AcceptFileOfferAsync(transferId, savePath); };
        var sentId = await a.Session.SendFileAsync(b.Identity.Id, source);
        await Loopback.WaitUntil(() => failed.Contains((a.Identity.Id, sentId)));
        // FileMode.Open requires that the partial file exists, and FileShare.None succeeds only if
        // the receiver holds no handle on it.
        using (new FileStream(savePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }

        // The relay goes away after the offer is accepted, before any chunk arrives.
        var peer = new SignalingClient();
        var accepted = new TaskCompletionSource();
        // The relay is only dropped after B's acceptance, so B has already set up the save file.
        peer.MessageReceived += message => { if (message is FileResponseMessage { Accepted: true }) accepted.TrySetResult(); };
        await peer.ConnectAsync(new Uri($"ws://localhost:{_port}/"));
        await peer.SendAsync(new RegisterMessage { Id = "111222333", SecretHash = "peer" });
        // The offer declares two chunks, but none is ever sent.
        await peer.SendAsync(new FileOfferMessage { FromId = "111222333", ToId = b.Identity.Id, TransferId = "t2", FileName = "big.bin", FileSize = 60000, TotalChunks = 2 });
        await accepted.Task.WaitAsync(Timeout);
        _relay.Dispose();
        // The relay drop alone must make B fail the transfer and, as checked next, release the
        // file.
        await Loopback.WaitUntil(() => failed.Contains(("111222333", "t2")));
        using (new FileStream(savePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
    }
}
