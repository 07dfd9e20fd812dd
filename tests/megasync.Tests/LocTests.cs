/*
 * Checks the shared `Loc.Instance` singleton. It switches through seven language codes and checks
 * that each key MainWindow reads resolves to real, per-language text. It also checks how unknown
 * language codes and keys fall back. Because the singleton is shared state, each test sets the
 * language first and does not rely on what an earlier test left.
 */
using megasync.Shared;
using Xunit;

namespace megasync.Tests;

public sealed class LocTests
{
    // Every key that MainWindow reads.
    private static readonly string[] Keys =
    {
        "AppTitle", "FooterText", "CopiedFeedback", "PairButton", "CancelConnectingButton", "PairAlreadyPairedMessage",
        "RelayUnavailableMessage", "TargetOfflineMessage", "PairRequestRejectedMessage", "RelayConnectedStatus",
        "RelayDisconnectedStatus", "RenameDeviceTooltip", "OpenFileLink", "SendFileButton", "RemoveDeviceButton",
        "AutoAcceptCheckbox", "FileTransferSendingTemplate", "FileTransferReceivingTemplate", "FileTransferSentTemplate",
        "FileTransferReceivedTemplate", "FileTransferFailedTemplate", "UpdateAvailableTemplate", "UpToDateMessage",
        "UpdateNowButton", "UpdateDownloadingButton", "UpdateFailedMessage", "TrayOpenMenuItem", "TrayExitMenuItem"
    };

    [Fact]
    public void EachLanguageHasItsOwnTextForEveryKey()
    {
        // English values are read once so that each other language can be compared with them, key
        // by key.
        Loc.Instance.SetLanguage("en");
        var english = System.Array.ConvertAll(Keys, key => Loc.Instance[key]);

        foreach (var code in new[] { "en", "tr", "de", "fr", "es", "ru", "ar" })
        {
            Loc.Instance.SetLanguage(code);
            Assert.Equal(code, Loc.Instance.CurrentLanguageCode);
            for (int i = 0; i < Keys.Length; i++)
            {
                // A value equal to its key would mean the lookup returned the key itself, as it
                // does for the unknown key in the second test, so this catches missing entries.
                Assert.NotEqual(Keys[i], Loc.Instance[Keys[i]]);
                // AppTitle is the only key allowed to read the same as English; every other
                // translation must differ from the English text.
                if (code != "en" && Keys[i] != "AppTitle")
                {
                    Assert.NotEqual(english[i], Loc.Instance[Keys[i]]);
                }
            }
        }
    }

    [Fact]
    public void UnknownLanguageFallsBackToEnglish()
    {
        Loc.Instance.SetLanguage("xx");

        // The unrecognised code "xx" leaves the current code at "en", and lookups return English
        // text such as "Pair".
        Assert.Equal(("en", "Pair"), (Loc.Instance.CurrentLanguageCode, Loc.Instance["PairButton"]));
        Assert.Equal("NoSuchKey", Loc.Instance["NoSuchKey"]);
    }
}
