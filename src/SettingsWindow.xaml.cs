/*
 * A modal settings dialog. It loads an AppSettings into checkboxes and a folder box, and the
 * caller reads the chosen values back from its public properties. Save copies the checkbox states
 * into those properties and closes the window with a true result. The receive folder property
 * changes as soon as a folder is picked, not on Save. The update link runs a callback supplied by
 * the caller and then closes the window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using megasync.Shared;

namespace megasync.Client;

public partial class SettingsWindow : Window
{
    private readonly string _dataDirectory;

    public bool MinimizeToTrayOnClose { get; private set; }
    public bool StartWithWindows { get; private set; }
    public bool NotificationSoundsEnabled { get; private set; }
    public string DefaultReceiveFolder { get; private set; }
    public Action OnCheckForUpdatesRequested { get; set; }

    public SettingsWindow(AppSettings settings, string dataDirectory, string currentVersion)
    {
        InitializeComponent();
        _dataDirectory = dataDirectory;
        MinimizeToTrayCheckBox.IsChecked = settings.MinimizeToTrayOnClose;
        StartWithWindowsCheckBox.IsChecked = settings.StartWithWindows;
        NotificationSoundsCheckBox.IsChecked = settings.NotificationSoundsEnabled;
        DefaultReceiveFolder = settings.DefaultReceiveFolder;
        // If no folder is stored, the box shows a "Received" folder under AppDataDirectory.Root.
        // DefaultReceiveFolder itself stays null until the user picks a folder.
        DefaultFolderBox.Text = DefaultReceiveFolder ?? Path.Combine(AppDataDirectory.Root, "Received");
        VersionText.Text = "v" + currentVersion;
    }

    private void ChooseFolder_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new FolderBrowserDialog();
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            DefaultReceiveFolder = dialog.SelectedPath;
            DefaultFolderBox.Text = DefaultReceiveFolder;
        }
    }

    private void OpenDataFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            AppDataDirectory.Ensure();
            Process.Start(new ProcessStartInfo(_dataDirectory) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    private void CheckForUpdatesLink_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        OnCheckForUpdatesRequested?.Invoke();
        Close();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // IsChecked is a nullable bool, so an indeterminate (null) checkbox is saved as false.
        MinimizeToTrayOnClose = MinimizeToTrayCheckBox.IsChecked == true;
        StartWithWindows = StartWithWindowsCheckBox.IsChecked == true;
        NotificationSoundsEnabled = NotificationSoundsCheckBox.IsChecked == true;
        // Setting DialogResult closes a window opened with ShowDialog, and ShowDialog then returns
        // this value.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
