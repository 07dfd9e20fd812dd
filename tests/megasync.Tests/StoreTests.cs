/*
 * Exercises the identity, settings and paired-devices stores against a fresh temporary directory.
 * An identity is kept across loads on the same machine and replaced when the machine name differs,
 * the stored id was edited, or the file cannot be parsed. Settings round-trip, and a missing or
 * unreadable file gives the defaults. Paired devices are checked through add, rename, auto-accept
 * and remove, with each state reloaded from disk.
 */
using System.IO;
using megasync.Shared;
using Xunit;

namespace megasync.Tests;

public sealed class StoreTests : System.IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own directory, and Dispose
    /// deletes it afterwards.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("megasync-tests-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void Identity_IsKeptAcrossStartsOnTheSameMachine()
    {
        var first = DeviceIdentityStore.LoadOrCreate(_dir, "machine-a");
        var again = DeviceIdentityStore.LoadOrCreate(_dir, "machine-a");

        // The id is nine digits with no leading zero, and IdFormatted groups it 3-3-3, so
        // "123456789" becomes "123 456 789".
        Assert.Matches("^[1-9][0-9]{8}$", first.Id);
        Assert.Equal($"{first.Id[..3]} {first.Id[3..6]} {first.Id[6..]}", first.IdFormatted);
        Assert.Equal((first.Id, first.Secret), (again.Id, again.Secret));
    }

    [Fact]
    public void Identity_CopiedEditedOrBrokenFileIsReplaced()
    {
        var path = Path.Combine(_dir, "identity.json");
        var first = DeviceIdentityStore.LoadOrCreate(_dir, "machine-a");

        // The same directory loaded under another machine name gives a new secret, so a file
        // copied to another machine is not reused.
        var copied = DeviceIdentityStore.LoadOrCreate(_dir, "machine-b");
        Assert.NotEqual(first.Secret, copied.Secret);

        // The stored id is swapped for a different nine-digit id, which must make the store issue
        // a new secret.
        File.WriteAllText(path, File.ReadAllText(path).Replace(copied.Id, "123456789"));
        var edited = DeviceIdentityStore.LoadOrCreate(_dir, "machine-b");
        Assert.NotEqual(copied.Secret, edited.Secret);
        // A second load after the edit returns the same secret, so the replacement identity was
        // written back to disk.
        Assert.Equal(edited.Secret, DeviceIdentityStore.LoadOrCreate(_dir, "machine-b").Secret);

        // Unparseable JSON is also replaced with a freshly made identity.
        File.WriteAllText(path, "{ not json");
        Assert.NotEqual(edited.Secret, DeviceIdentityStore.LoadOrCreate(_dir, "machine-b").Secret);
    }

    [Fact]
    public void Settings_SurviveARestart()
    {
        var saved = new AppSettings
        {
            Language = "de",
            RelayServerUrl = "ws://localhost:6000/",
            MinimizeToTrayOnClose = true,
            StartWithWindows = true,
            NotificationSoundsEnabled = false,
            DefaultReceiveFolder = Path.Combine(_dir, "in")
        };
        AppSettingsStore.Save(_dir, saved);

        var loaded = AppSettingsStore.Load(_dir);

        Assert.Equal(
            (saved.Language, saved.RelayServerUrl, saved.MinimizeToTrayOnClose, saved.StartWithWindows, saved.NotificationSoundsEnabled, saved.DefaultReceiveFolder),
            (loaded.Language, loaded.RelayServerUrl, loaded.MinimizeToTrayOnClose, loaded.StartWithWindows, loaded.NotificationSoundsEnabled, loaded.DefaultReceiveFolder));
    }

    [Fact]
    public void Settings_MissingOrBrokenFileGivesTheDefaults()
    {
        // The null case writes no file, so the first pass runs before settings.json exists; "null"
        // is valid JSON that deserialises to no object.
        foreach (var content in new[] { null, "{ broken", "null" })
        {
            if (content != null)
            {
                File.WriteAllText(Path.Combine(_dir, "settings.json"), content);
            }

            var settings = AppSettingsStore.Load(_dir);

            Assert.Equal(("en", "ws://localhost:5080/", false, false, true, null),
                (settings.Language, settings.RelayServerUrl, settings.MinimizeToTrayOnClose, settings.StartWithWindows, settings.NotificationSoundsEnabled, settings.DefaultReceiveFolder));
        }
    }

    [Fact]
    public void PairedDevices_AddRenameAutoAcceptAndRemoveSurviveARestart()
    {
        // Add returns the whole list after adding, in insertion order, which is why the indexes 0
        // and 1 below refer to these two devices.
        PairedDevicesStore.Add(_dir, "111111111", "OFFICE-PC");
        var devices = PairedDevicesStore.Add(_dir, "222222222", "");
        devices[0].DisplayName = "Work";
        devices[1].AutoAccept = true;
        PairedDevicesStore.Save(_dir, devices);

        // Adding an id that is already stored updates its machine name while keeping its display
        // name and AutoAccept flag.
        devices = PairedDevicesStore.Add(_dir, "111111111", "OFFICE-PC2");
        Assert.Equal(("Work", "OFFICE-PC2"), (devices[0].EffectiveName, devices[0].MachineName));
        // With an empty machine name and no display name, EffectiveName falls back to the id.
        Assert.Equal(("222222222", true), (devices[1].EffectiveName, devices[1].AutoAccept));

        // A whitespace-only display name counts as none, so EffectiveName falls back to the
        // machine name.
        devices[0].DisplayName = " ";
        PairedDevicesStore.Save(_dir, devices);
        Assert.Equal("OFFICE-PC2", PairedDevicesStore.Load(_dir)[0].EffectiveName);

        PairedDevicesStore.Remove(_dir, "111111111");
        var left = Assert.Single(PairedDevicesStore.Load(_dir));
        Assert.Equal(("222222222", true), (left.Id, left.AutoAccept));
    }

    [Fact]
    public void PairedDevices_MissingOrBrokenFileIsAnEmptyList()
    {
        // Both a missing file and truncated JSON load as an empty list.
        Assert.Empty(PairedDevicesStore.Load(_dir));
        File.WriteAllText(Path.Combine(_dir, "paired-devices.json"), "[{");
        Assert.Empty(PairedDevicesStore.Load(_dir));
    }
}
