using System.Windows;
using System.Windows.Forms;

namespace megasync.Client;

public partial class IncomingFileOfferWindow : Window
{
    public string SelectedFolder { get; private set; }

    public IncomingFileOfferWindow(string senderName, string fileName, long fileSize, string saveFolder)
    {
        InitializeComponent();
        SenderText.Text = senderName + " wants to send you a file:";
        FileNameText.Text = fileName;
        FileSizeText.Text = FormatSize(fileSize);
        SelectedFolder = saveFolder;
        SaveFolderBox.Text = saveFolder;
    }

    private static string FormatSize(long bytes)
    {
        string[] units = { "bytes", "KB", "MB", "GB", "TB" };
        double size = bytes;
        int unit = 0;
        // Divides by 1024 until the size is under 1024 or has reached TB. For example, 1536 gives
        // "1.5 KB" and 1023 stays "1023 bytes".
        while (size >= 1024 && unit < units.Length - 1)
        {
            size /= 1024;
            unit++;
        }
        return $"{size:0.#} {units[unit]}";
    }

    private void ChooseFolder_Click(object sender, RoutedEventArgs e)
    {
        // Opens at the current choice. Cancel leaves SelectedFolder and the box unchanged.
        using var dialog = new FolderBrowserDialog { SelectedPath = SelectedFolder };
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            SelectedFolder = dialog.SelectedPath;
            SaveFolderBox.Text = SelectedFolder;
        }
    }

    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes a window shown with ShowDialog, which then returns this
        // value.
        DialogResult = true;
    }

    private void Reject_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
