/*
 * Keeps a reconnecting relay connection through SignalingClient. It registers with the device id
 * and a SHA-256 hash of the secret, and turns incoming messages into events. Lookups and pair
 * requests park a TaskCompletionSource keyed by peer id, and Dispatch completes it when the reply
 * arrives. For a file transfer, the sender offers the file and the receiver accepts or rejects it.
 * After an acceptance, the sender streams base64 chunks, and the receiver writes each one at its
 * index offset in a pre-sized file. When the connection drops, every incoming transfer is failed
 * and a reconnect is tried three seconds later.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using megasync.Shared;
using megasync.Shared.Protocol;

namespace megasync.Client;

public sealed class SyncSession
{
    /// <summary>
    /// This is 48 KiB. Both sides compute chunks as ceil(length / 49152), with a minimum of 1. For
    /// example, a 100,000-byte file gives 3 chunks: 49,152 + 49,152 + 1,696 bytes.
    /// </summary>
    private const int ChunkSizeBytes = 49152;

    private readonly DeviceIdentity _identity;
    private readonly string _relayUrl;
    private SignalingClient _client;

    public event Action<bool, string> ConnectionStateChanged;
    public event Action<string, string> IncomingPairRequest;
    public event Action<string, string> PairRequestFailed;
    public event Action<string, string, string, long, int> IncomingFileOffer;
    public event Action<string, string, int, bool> FileTransferProgress;
    public event Action<string, string, bool> FileTransferCompleted;

    /// <summary>
    /// Lookups waiting for a LookupResponse, keyed by target id, so there is one entry per id.
    /// </summary>
    private readonly Dictionary<string, TaskCompletionSource<bool?>> _pendingLookups = new();
    /// <summary>
    /// Pair requests waiting for a reply, keyed by target id. A PairResponse completes the entry
    /// whose key matches its FromId.
    /// </summary>
    private readonly Dictionary<string, TaskCompletionSource<(bool Accepted, string Name)>> _pendingPairRequests = new();
    /// <summary>
    /// Offers received but not yet accepted or rejected, keyed by transfer id.
    /// </summary>
    private readonly ConcurrentDictionary<string, (long FileSize, int TotalChunks, string FromId)> _pendingIncomingOffers = new();
    /// <summary>
    /// Accepted incoming transfers being written. ChunksReceived is a set, so a chunk that arrives
    /// twice is counted once.
    /// </summary>
    private readonly ConcurrentDictionary<string, (FileStream Stream, HashSet<int> ChunksReceived, int Total, string FromId)> _activeIncomingTransfers = new();
    /// <summary>
    /// Maps each outgoing transfer id to its local file path, from the offer until the peer's
    /// response or the end of sending.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _outgoingFilePaths = new();

    public SyncSession(DeviceIdentity identity, string relayUrl)
    {
        _identity = identity;
        _relayUrl = relayUrl;
    }

    /// <summary>
    /// Fire-and-forget: RunForeverAsync loops indefinitely and never returns.
    /// </summary>
    public void StartInBackground()
    {
        _ = RunForeverAsync();
    }

    /// <summary>
    /// Each pass builds a fresh client, connects, registers, and then checks IsConnected once a
    /// second until the connection drops. Any exception skips straight to the cleanup below.
    /// </summary>
    private async Task RunForeverAsync()
    {
        while (true)
        {
            try
            {
                var client = new SignalingClient();
                client.MessageReceived += Dispatch;
                client.Disconnected += () => ConnectionStateChanged?.Invoke(false, null);

                await client.ConnectAsync(new Uri(_relayUrl));
                // _client is set only after the connection succeeds, so SendAsync and LookupAsync
                // see null while connecting.
                _client = client;

                // Only a base64 SHA-256 hash of the secret is sent to the relay.
                string secretHash = Convert.ToBase64String(
                    System.Security.Cryptography.SHA256.HashData(
                        System.Text.Encoding.UTF8.GetBytes(_identity.Secret)));
                await client.SendAsync(new RegisterMessage { Id = _identity.Id, SecretHash = secretHash });

                while (client.IsConnected)
                {
                    await Task.Delay(1000);
                }
            }
            catch
            {
                ConnectionStateChanged?.Invoke(false, null);
            }

            _client = null;
            // TryRemove ensures that each transfer is disposed and reported exactly once, even if
            // a chunk handler removes it at the same moment.
            foreach (var (transferId, transfer) in _activeIncomingTransfers)
            {
                if (_activeIncomingTransfers.TryRemove(transferId, out _))
                {
                    transfer.Stream.Dispose();
                    FileTransferCompleted?.Invoke(transfer.FromId, transferId, false);
                }
            }
            await Task.Delay(3000);
        }
    }

    /// <summary>
    /// Routes a message by its runtime type. Message types not listed here are ignored.
    /// </summary>
    private void Dispatch(SyncMessage message)
    {
        switch (message)
        {
            case RegisteredMessage registered:
                ConnectionStateChanged?.Invoke(registered.Success, registered.Reason);
                break;

            case LookupResponseMessage lookup:
                lock (_pendingLookups)
                {
                    if (_pendingLookups.Remove(lookup.TargetId, out var pending))
                    {
                        pending.TrySetResult(lookup.Online);
                    }
                }
                break;

            case PairRequestMessage request:
                IncomingPairRequest?.Invoke(request.FromId, request.FromName);
                break;

            case PairResponseMessage response:
                lock (_pendingPairRequests)
                {
                    if (_pendingPairRequests.Remove(response.FromId, out var pending))
                    {
                        pending.TrySetResult((response.Accepted, response.FromName));
                    }
                }
                // A rejection raises PairRequestFailed even when no request is pending, for
                // example after CancelPairRequest.
                if (!response.Accepted)
                {
                    PairRequestFailed?.Invoke(response.FromId, "rejected");
                }
                break;

            case FileOfferMessage offer:
                // The indexer overwrites any earlier offer with the same transfer id.
                _pendingIncomingOffers[offer.TransferId] = (offer.FileSize, offer.TotalChunks, offer.FromId);
                IncomingFileOffer?.Invoke(offer.FromId, offer.TransferId, offer.FileName, offer.FileSize, offer.TotalChunks);
                break;

            case FileResponseMessage response:
                OnFileResponseReceived(response);
                break;

            case FileChunkMessage chunk:
                OnFileChunkReceived(chunk);
                break;

            case FileCompleteMessage complete:
                // The stream is closed if this side was still receiving. The completion event
                // fires whether or not the transfer id is known.
                if (_activeIncomingTransfers.TryRemove(complete.TransferId, out var incoming))
                {
                    incoming.Stream.Dispose();
                }
                FileTransferCompleted?.Invoke(complete.FromId, complete.TransferId, complete.Success);
                break;
        }
    }

    /// <summary>
    /// Returns null if there is no connection or no reply arrives within the timeout. Otherwise it
    /// returns the relay's online flag.
    /// </summary>
    public async Task<bool?> LookupAsync(string targetId, TimeSpan timeout)
    {
        var client = _client;
        if (client == null || !client.IsConnected)
        {
            return null;
        }

        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside
        // Dispatch, where the lock is held.
        var tcs = new TaskCompletionSource<bool?>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_pendingLookups)
        {
            _pendingLookups[targetId] = tcs;
        }

        await client.SendAsync(new LookupRequestMessage { TargetId = targetId });

        var completed = await Task.WhenAny(tcs.Task, Task.Delay(timeout));
        if (completed != tcs.Task)
        {
            lock (_pendingLookups)
            {
                _pendingLookups.Remove(targetId);
            }
            return null;
        }

        return await tcs.Task;
    }

    /// <summary>
    /// The task completes only when a PairResponse arrives; there is no timeout here. If there is
    /// no connection, the request is silently not sent. The caller ends the wait with
    /// CancelPairRequest.
    /// </summary>
    public Task<(bool Accepted, string Name)> RequestPairAsync(string targetId)
    {
        var tcs = new TaskCompletionSource<(bool, string)>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_pendingPairRequests)
        {
            _pendingPairRequests[targetId] = tcs;
        }

        _ = SendAsync(new PairRequestMessage
        {
            FromId = _identity.Id,
            ToId = targetId,
            FromName = Environment.MachineName
        });
        return tcs.Task;
    }

    /// <summary>
    /// After removal, a late response no longer completes any task.
    /// </summary>
    public void CancelPairRequest(string targetId)
    {
        lock (_pendingPairRequests)
        {
            _pendingPairRequests.Remove(targetId);
        }
    }

    public Task RespondPairAsync(string requesterId, bool accepted)
    {
        return SendAsync(new PairResponseMessage
        {
            FromId = _identity.Id,
            ToId = requesterId,
            Accepted = accepted,
            FromName = Environment.MachineName
        });
    }

    /// <summary>
    /// Returns the transfer id once the offer is sent. Chunks start only when an accepting
    /// FileResponse reaches OnFileResponseReceived.
    /// </summary>
    public async Task<string> SendFileAsync(string targetId, string filePath)
    {
        var info = new FileInfo(filePath);
        // The "N" format gives 32 hex digits with no hyphens.
        string transferId = Guid.NewGuid().ToString("N");
        int totalChunks = (int)Math.Max(1, Math.Ceiling(info.Length / (double)ChunkSizeBytes));

        _outgoingFilePaths[transferId] = filePath;

        await SendAsync(new FileOfferMessage
        {
            FromId = _identity.Id,
            ToId = targetId,
            TransferId = transferId,
            FileName = info.Name,
            FileSize = info.Length,
            TotalChunks = totalChunks
        });

        return transferId;
    }

    private void OnFileResponseReceived(FileResponseMessage response)
    {
        // Responses for unknown or finished transfer ids are ignored.
        if (!_outgoingFilePaths.TryGetValue(response.TransferId, out string filePath))
        {
            return;
        }

        if (!response.Accepted)
        {
            _outgoingFilePaths.TryRemove(response.TransferId, out _);
            FileTransferCompleted?.Invoke(response.FromId, response.TransferId, false);
            return;
        }

        _ = RunOutgoingTransferAsync(response.FromId, response.TransferId, filePath);
    }

    private async Task RunOutgoingTransferAsync(string targetId, string transferId, string filePath)
    {
        try
        {
            await using var fs = File.OpenRead(filePath);
            // The chunk count is recomputed from the file as it is opened now, so it can differ
            // from the offered count if the file changed.
            int totalChunks = (int)Math.Max(1, Math.Ceiling(fs.Length / (double)ChunkSizeBytes));
            var buffer = new byte[ChunkSizeBytes];

            for (int i = 0; i < totalChunks; i++)
            {
                // Each chunk is one ReadAsync of up to 48 KiB. Only the final chunk is expected to
                // be short.
                int read = await fs.ReadAsync(buffer.AsMemory(0, ChunkSizeBytes));
                // A full chunk is sent from the shared buffer. This works because the buffer is
                // base64-encoded before the next read overwrites it.
                byte[] payload = read == buffer.Length ? buffer : buffer[..read];

                await SendAsync(new FileChunkMessage
                {
                    FromId = _identity.Id,
                    ToId = targetId,
                    TransferId = transferId,
                    ChunkIndex = i,
                    DataBase64 = Convert.ToBase64String(payload)
                }, isBulk: true);

                // With 3 chunks, progress reports 33, 66 and then 100.
                int percent = (int)(((i + 1) * 100.0) / totalChunks);
                FileTransferProgress?.Invoke(targetId, transferId, percent, true);
            }

            // On success the sender sends no FileComplete; the receiver sends it once every chunk
            // has arrived.
            _outgoingFilePaths.TryRemove(transferId, out _);
        }
        catch
        {
            // On any failure, the peer is told the transfer failed and the local failure event is
            // raised.
            _outgoingFilePaths.TryRemove(transferId, out _);
            _ = SendAsync(new FileCompleteMessage { FromId = _identity.Id, ToId = targetId, TransferId = transferId, Success = false });
            FileTransferCompleted?.Invoke(targetId, transferId, false);
        }
    }

    public async Task AcceptFileOfferAsync(string transferId, string savePath)
    {
        // Unknown transfer ids, including ones already answered, are ignored.
        if (!_pendingIncomingOffers.TryGetValue(transferId, out var offer))
        {
            return;
        }

        _pendingIncomingOffers.TryRemove(transferId, out _);

        FileStream stream;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(savePath));
            stream = new FileStream(savePath, FileMode.Create, FileAccess.Write);
            // Pre-sizing the file lets OnFileChunkReceived reject any chunk that would write past
            // the offered size.
            stream.SetLength(offer.FileSize);
        }
        catch
        {
            // If the file cannot be created, the offer is declined instead of accepted.
            await SendAsync(new FileResponseMessage { FromId = _identity.Id, ToId = offer.FromId, TransferId = transferId, Accepted = false });
            return;
        }

        // The transfer is registered before the acceptance is sent, so the first chunk finds its
        // state.
        _activeIncomingTransfers[transferId] = (stream, new HashSet<int>(), offer.TotalChunks, offer.FromId);

        await SendAsync(new FileResponseMessage { FromId = _identity.Id, ToId = offer.FromId, TransferId = transferId, Accepted = true });
    }

    /// <summary>
    /// Declines a pending offer. Unknown ids return a completed task without sending anything.
    /// </summary>
    public Task RejectFileOfferAsync(string transferId)
    {
        if (!_pendingIncomingOffers.TryGetValue(transferId, out var offer))
        {
            return Task.CompletedTask;
        }

        _pendingIncomingOffers.TryRemove(transferId, out _);
        return SendAsync(new FileResponseMessage { FromId = _identity.Id, ToId = offer.FromId, TransferId = transferId, Accepted = false });
    }

    private void OnFileChunkReceived(FileChunkMessage chunk)
    {
        if (!_activeIncomingTransfers.TryGetValue(chunk.TransferId, out var state))
        {
            return;
        }

        byte[] data = Convert.FromBase64String(chunk.DataBase64);

        // The long cast avoids int overflow. For example, index 50,000 × 49,152 = 2,457,600,000.
        long offset = (long)chunk.ChunkIndex * ChunkSizeBytes;
        // Chunks with an index out of range, too much data, or data ending past the pre-sized
        // length are dropped without notice.
        if (chunk.ChunkIndex < 0 || chunk.ChunkIndex >= state.Total ||
            data.Length > ChunkSizeBytes || offset + data.Length > state.Stream.Length)
        {
            return;
        }

        try
        {
            state.Stream.Seek(offset, SeekOrigin.Begin);
            state.Stream.Write(data, 0, data.Length);
        }
        catch
        {
            // A write error closes the file, ends the transfer and reports failure locally,
            // without telling the sender.
            state.Stream.Dispose();
            _activeIncomingTransfers.TryRemove(chunk.TransferId, out _);
            FileTransferCompleted?.Invoke(chunk.FromId, chunk.TransferId, false);
            return;
        }

        state.ChunksReceived.Add(chunk.ChunkIndex);

        // Completion depends on the number of distinct indices received, not on the order in which
        // chunks arrive.
        if (state.ChunksReceived.Count >= state.Total)
        {
            state.Stream.Dispose();
            _activeIncomingTransfers.TryRemove(chunk.TransferId, out _);

            _ = SendAsync(new FileCompleteMessage
            {
                FromId = _identity.Id,
                ToId = chunk.FromId,
                TransferId = chunk.TransferId,
                Success = true
            });

            FileTransferCompleted?.Invoke(chunk.FromId, chunk.TransferId, true);
        }
        else
        {
            // For example, with 3 chunks the receiver reports 33 and then 66. The third chunk
            // takes the completion branch instead.
            int percent = (int)((state.ChunksReceived.Count * 100.0) / state.Total);
            FileTransferProgress?.Invoke(chunk.FromId, chunk.TransferId, percent, false);
        }
    }

    /// <summary>
    /// When not connected, the message is dropped and a completed task is returned. isBulk is
    /// passed straight to SignalingClient.SendAsync.
    /// </summary>
    private Task SendAsync(SyncMessage message, bool isBulk = false)
    {
        var client = _client;
        if (client == null || !client.IsConnected)
        {
            return Task.CompletedTask;
        }
        return client.SendAsync(message, isBulk);
    }
}
