using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace megasync.Shared;

public sealed class PairedDevice
{
    public string Id { get; set; }
    public string MachineName { get; set; }
    public string DisplayName { get; set; }
    public bool AutoAccept { get; set; }
    public string ReceiveFolder { get; set; }

    /// <summary>
    /// Not written to the file because it is derived. A blank or whitespace DisplayName falls back
    /// to MachineName, and a blank MachineName falls back to Id.
    /// </summary>
    [JsonIgnore]
    public string EffectiveName =>
        !string.IsNullOrWhiteSpace(DisplayName) ? DisplayName :
        !string.IsNullOrWhiteSpace(MachineName) ? MachineName : Id;
}

public static class PairedDevicesStore
{
    private const string FileName = "paired-devices.json";

    public static List<PairedDevice> Load(string dataDirectory)
    {
        return JsonFile.Read<List<PairedDevice>>(dataDirectory, FileName) ?? new List<PairedDevice>();
    }

    public static void Save(string dataDirectory, List<PairedDevice> devices)
    {
        JsonFile.Write(dataDirectory, FileName, devices);
    }

    /// <summary>
    /// Loads and rewrites the whole file on each call. An id already present only gets the new
    /// MachineName and keeps its DisplayName, AutoAccept and ReceiveFolder, so ids never repeat.
    /// </summary>
    public static List<PairedDevice> Add(string dataDirectory, string id, string machineName)
    {
        var devices = Load(dataDirectory);
        var existing = devices.Find(d => d.Id == id);
        if (existing != null)
        {
            existing.MachineName = machineName;
        }
        else
        {
            devices.Add(new PairedDevice { Id = id, MachineName = machineName });
        }
        Save(dataDirectory, devices);
        return devices;
    }

    public static List<PairedDevice> Remove(string dataDirectory, string id)
    {
        var devices = Load(dataDirectory);
        // Removes every entry with that id. An unknown id still rewrites the file, unchanged.
        devices.RemoveAll(d => d.Id == id);
        Save(dataDirectory, devices);
        return devices;
    }
}
