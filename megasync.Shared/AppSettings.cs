namespace megasync.Shared;

public sealed class AppSettings
{
    public string Language { get; init; } = "en";
    public string RelayServerUrl { get; init; } = "ws://localhost:5080/";
    public bool MinimizeToTrayOnClose { get; init; }
    public bool StartWithWindows { get; init; }
    public bool NotificationSoundsEnabled { get; init; } = true;
    /// <summary>
    /// No default, so this stays null unless the settings file sets it.
    /// </summary>
    public string DefaultReceiveFolder { get; init; }
}

public static class AppSettingsStore
{
    private const string FileName = "settings.json";

    public static AppSettings Load(string dataDirectory)
    {
        // A null from JsonFile.Read gives every default shown above, e.g. Language "en".
        return JsonFile.Read<AppSettings>(dataDirectory, FileName) ?? new AppSettings();
    }

    public static void Save(string dataDirectory, AppSettings settings)
    {
        JsonFile.Write(dataDirectory, FileName, settings);
    }
}
