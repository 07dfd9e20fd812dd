using System;
using System.Security.Cryptography;
using System.Text;

namespace megasync.Shared;

public static class DeviceIdentityStore
{
    private const string FileName = "identity.json";

    private sealed class StoredIdentity
    {
        public string Id { get; set; }
        public string Secret { get; set; }
        public string Hmac { get; set; }
    }

    // The HMAC ties the file to this machine: a copied or edited file is replaced by a new identity.
    public static DeviceIdentity LoadOrCreate(string dataDirectory, string hmacSeed)
    {
        var stored = JsonFile.Read<StoredIdentity>(dataDirectory, FileName);
        // Any null field, or an HMAC that does not match, falls through to a new identity that
        // overwrites the file.
        if (stored?.Id != null && stored.Secret != null && stored.Hmac == ComputeHmac(stored.Id, stored.Secret, hmacSeed))
        {
            return new DeviceIdentity { Id = stored.Id, Secret = stored.Secret };
        }

        // GetInt32 excludes its upper bound, so the id always has nine digits, 100000000 to
        // 999999999.
        var identity = new DeviceIdentity
        {
            Id = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString(),
            Secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
        };
        JsonFile.Write(dataDirectory, FileName, new StoredIdentity
        {
            Id = identity.Id,
            Secret = identity.Secret,
            Hmac = ComputeHmac(identity.Id, identity.Secret, hmacSeed)
        });
        return identity;
    }

    private static string ComputeHmac(string id, string secret, string hmacSeed)
    {
        // The seed is the HMAC key. The text hashed is id and secret joined by ':'.
        byte[] hash = HMACSHA256.HashData(Encoding.UTF8.GetBytes(hmacSeed), Encoding.UTF8.GetBytes(id + ":" + secret));
        return Convert.ToBase64String(hash);
    }
}
