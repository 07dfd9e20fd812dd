using System.Text.Json;
using System.Text.Json.Serialization;

namespace megasync.Shared.Protocol;

// One WebSocket text message carries one SyncMessage as JSON; "type" tells which.
[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(RegisterMessage), "register")]
[JsonDerivedType(typeof(RegisteredMessage), "registered")]
[JsonDerivedType(typeof(LookupRequestMessage), "lookupRequest")]
[JsonDerivedType(typeof(LookupResponseMessage), "lookupResponse")]
[JsonDerivedType(typeof(PairRequestMessage), "pairRequest")]
[JsonDerivedType(typeof(PairResponseMessage), "pairResponse")]
[JsonDerivedType(typeof(FileOfferMessage), "fileOffer")]
[JsonDerivedType(typeof(FileResponseMessage), "fileResponse")]
[JsonDerivedType(typeof(FileChunkMessage), "fileChunk")]
[JsonDerivedType(typeof(FileCompleteMessage), "fileComplete")]
public abstract class SyncMessage
{
    /// <summary>
    /// Here this has the static type SyncMessage, so the polymorphic contract applies and "type" is
    /// written. The names in the attributes above are the wire names, so renaming one breaks any
    /// peer that still sends the old one.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this);

    // Null when the text is not a message of this protocol.
    public static SyncMessage FromJson(string json)
    {
        try
        {
            // Malformed JSON throws JsonException and so gives null. The text "null" also gives
            // null, so callers must check for it.
            return JsonSerializer.Deserialize<SyncMessage>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

// A message that the relay forwards from one device to another.
public abstract class RelayedMessage : SyncMessage
{
    public string FromId { get; set; }
    public string ToId { get; set; }
}

public sealed class RegisterMessage : SyncMessage
{
    public string Id { get; set; }
    public string SecretHash { get; set; }
}

public sealed class RegisteredMessage : SyncMessage
{
    public bool Success { get; set; }
    public string Reason { get; set; }
}

public sealed class LookupRequestMessage : SyncMessage
{
    public string TargetId { get; set; }
}

public sealed class LookupResponseMessage : SyncMessage
{
    public string TargetId { get; set; }
    public bool Online { get; set; }
}

public sealed class PairRequestMessage : RelayedMessage
{
    public string FromName { get; set; }
}

public sealed class PairResponseMessage : RelayedMessage
{
    public bool Accepted { get; set; }
    public string FromName { get; set; }
}

public sealed class FileOfferMessage : RelayedMessage
{
    public string TransferId { get; set; }
    public string FileName { get; set; }
    public long FileSize { get; set; }
    public int TotalChunks { get; set; }
}

public sealed class FileResponseMessage : RelayedMessage
{
    public string TransferId { get; set; }
    public bool Accepted { get; set; }
}

public sealed class FileChunkMessage : RelayedMessage
{
    public string TransferId { get; set; }
    public int ChunkIndex { get; set; }
    /// <summary>
    /// Chunk bytes travel as Base64 inside the JSON text, and every 3 bytes become 4 characters, so
    /// 48 KB of data takes 64 KB.
    /// </summary>
    public string DataBase64 { get; set; }
}

public sealed class FileCompleteMessage : RelayedMessage
{
    public string TransferId { get; set; }
    public bool Success { get; set; }
}
