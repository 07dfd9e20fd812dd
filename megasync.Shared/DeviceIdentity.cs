using System.Linq;

namespace megasync.Shared;

public sealed class DeviceIdentity
{
    public string Id { get; init; }
    public string Secret { get; init; }

    /// <summary>
    /// Groups the id in threes, so "123456789" shows as "123 456 789".
    /// </summary>
    public string IdFormatted => string.Join(" ", Id.Chunk(3).Select(c => new string(c)));
}
