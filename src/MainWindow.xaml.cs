/*
 * Runs the main window of a device-to-device file sync client. It loads this device's identity,
 * settings and paired-device list from the app data folder, then starts a SyncSession whose events
 * are marshalled onto the UI thread. Pairing goes through a relay lookup and a request; incoming
 * requests are answered through a dialog. Each paired device gets a card built in code for
 * renaming, removal, auto-accept, picked-file and drag-and-drop sending. Transfers are tracked by
 * transfer id across several dictionaries from offer or send until completion clears them. The
 * window also checks for updates, switches UI language, and can hide to a tray icon instead of
 * closing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Input;
using megasync.Shared;
using Microsoft.Win32;
using System.Net.Http;
using System.Diagnostics;
using WinForms = System.Windows.Forms;

namespace megasync.Client
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Root folder passed to every store call, so identity, settings and paired devices all
        /// live side by side.
        /// </summary>
        private readonly string _dataDirectory;
        private readonly DeviceIdentity _identity;
        private readonly SyncSession _syncSession;
        /// <summary>
        /// Per-device status label, keyed by device id; filled by BuildDeviceRow and emptied on
        /// every RefreshPairedDevicesUi, so updates for a device without a row are silently
        /// dropped.
        /// </summary>
        private readonly Dictionary<string, TextBlock> _deviceStatusTexts = new();
        /// <summary>
        /// Per-device "open file" link, rebuilt the same way as the status labels; rebuilt links
        /// start collapsed even if a received path is still remembered.
        /// </summary>
        private readonly Dictionary<string, TextBlock> _deviceOpenLinks = new();
        /// <summary>
        /// Display name for each transfer id, shown in progress and completion text; removed in
        /// OnFileTransferCompleted.
        /// </summary>
        private readonly Dictionary<string, string> _transferFileNames = new();
        /// <summary>
        /// Local save path for each incoming transfer that was accepted, used to remember the last
        /// received file on success.
        /// </summary>
        private readonly Dictionary<string, string> _transferSavePaths = new();
        /// <summary>
        /// Transfer ids that are downloads; completion uses membership to choose between "received"
        /// and "sent" wording.
        /// </summary>
        private readonly HashSet<string> _incomingTransferIds = new();
        /// <summary>
        /// Incoming pair dialogs keyed by sender id; each entry removes itself when its window
        /// closes.
        /// </summary>
        private readonly Dictionary<string, Window> _openIncomingPairWindows = new();
        /// <summary>
        /// Last successfully received file per device, kept across row rebuilds so the open link
        /// can reveal it in Explorer.
        /// </summary>
        private readonly Dictionary<string, string> _deviceLastReceivedPaths = new();
        /// <summary>
        /// Offers received but not yet accepted or rejected; AcceptOffer removes the entry before
        /// acting, so a second accept for the same id does nothing.
        /// </summary>
        private readonly Dictionary<string, (string FromId, string FileName, long FileSize)> _pendingOffers = new();
        /// <summary>
        /// Brushes for the final success and failure status text; the in-progress text uses the
        /// AccentBrush resource instead.
        /// </summary>
        private static readonly SolidColorBrush SuccessBrush = new(Color.FromRgb(0x16, 0xA3, 0x4A));
        private static readonly SolidColorBrush FailureBrush = new(Color.FromRgb(0xDC, 0x26, 0x26));
        private AppSettings _settings;
        private List<PairedDevice> _pairedDevices;
        /// <summary>
        /// Non-null while an outgoing pair request is outstanding; Pair_Click treats that state as
        /// a request to cancel.
        /// </summary>
        private string? _pendingPairTargetId;
        private WinForms.NotifyIcon? _trayIcon;
        private WinForms.ToolStripMenuItem? _trayOpenMenuItem;
        private WinForms.ToolStripMenuItem? _trayExitMenuItem;
        /// <summary>
        /// Set when the window should really close (tray Exit or installer launch), so OnClosing
        /// skips the hide-to-tray branch.
        /// </summary>
        private bool _isExiting;
        /// <summary>
        /// Endpoint queried by both the automatic and the manual update check.
        /// </summary>
        private const string UpdateVersionCheckUrl = "https://updates.example/downloads/versionsync.json";
        /// <summary>
        /// Download address from the newest update check that found a higher version;
        /// UpdateButton_Click does nothing while it is null.
        /// </summary>
        private string? _pendingUpdateUrl;
        public MainWindow()
        {
            // Must run first, because the following lines write to named XAML elements.
            InitializeComponent();
            _dataDirectory = AppDataDirectory.Root;
            var hmacSeed = HardwareFingerprint.GetSeed();
            _identity = DeviceIdentityStore.LoadOrCreate(_dataDirectory, hmacSeed);
            MyIdText.Text = _identity.IdFormatted;
            // Settings are loaded before the language is applied and before the session is built,
            // since both read from them.
            _settings = AppSettingsStore.Load(_dataDirectory);
            Loc.Instance.SetLanguage(_settings.Language);
            UpdateLanguageButtonsVisualState();
            UpdateFooterText();
            SetRelayStatus(connected: false);
            _pairedDevices = PairedDevicesStore.Load(_dataDirectory);
            RefreshPairedDevicesUi();
            // Every session callback below wraps its work in Dispatcher.Invoke so UI elements are
            // only touched on the UI thread; handlers are attached before StartInBackground so
            // events raised once the session runs reach them.
            _syncSession = new SyncSession(_identity, _settings.RelayServerUrl);
            _syncSession.ConnectionStateChanged += (connected, _) => Dispatcher.Invoke(() => SetRelayStatus(connected));
            _syncSession.IncomingPairRequest += (fromId, fromName) => Dispatcher.Invoke(() => ShowIncomingPairRequest(fromId, fromName));
            _syncSession.IncomingFileOffer += (fromId, transferId, fileName, fileSize, totalChunks) => Dispatcher.Invoke(() => OnIncomingFileOffer(fromId, transferId, fileName, fileSize, totalChunks));
            // Progress text uses the sending or receiving template with the stored file name;
            // TransferFileName yields an empty name while no entry exists for the id.
            _syncSession.FileTransferProgress += (deviceId, transferId, percent, sending) => Dispatcher.Invoke(() => UpdateDeviceStatus(deviceId, string.Format(Loc.Instance[sending ? "FileTransferSendingTemplate" : "FileTransferReceivingTemplate"], TransferFileName(transferId), percent)));
            _syncSession.FileTransferCompleted += (deviceId, transferId, success) => Dispatcher.Invoke(() => OnFileTransferCompleted(deviceId, transferId, success));
            _syncSession.StartInBackground();
            SetupTrayIcon();
            // Fire-and-forget: the window opens without waiting for the update check.
            _ = CheckForUpdateAsync();
        }
        private static string CurrentVersionString => UpdateChecker.Normalize(Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0)).ToString(3);
        /// <summary>
        /// Silent background check: a failed lookup or a version that is not newer leaves the UI
        /// untouched, and only a newer version reveals the banner.
        /// </summary>
        private async System.Threading.Tasks.Task CheckForUpdateAsync()
        {
            var info = await UpdateChecker.CheckAsync(UpdateVersionCheckUrl, System.Threading.CancellationToken.None);
            if (info == null) return;
            var current = Assembly.GetExecutingAssembly().GetName().Version;
            // Both sides are normalized before comparing, so versions that differ only in how many
            // components they carry compare consistently.
            if (current == null || UpdateChecker.Normalize(info.Version) <= UpdateChecker.Normalize(current)) return;
            _pendingUpdateUrl = info.DownloadUrl;
            Dispatcher.Invoke(() =>
            {
                UpdateBannerText.Text = string.Format(Loc.Instance["UpdateAvailableTemplate"], info.Version);
                UpdateBanner.Visibility = Visibility.Visible;
            });
        }
        /// <summary>
        /// User-triggered check from the settings window; unlike the startup check it always
        /// reports something, a warning on failure or an up-to-date message.
        /// </summary>
        private async System.Threading.Tasks.Task CheckForUpdatesManuallyAsync()
        {
            // When the banner is already visible an update is known, so the check is skipped
            // without showing any message.
            if (UpdateBanner.Visibility == Visibility.Visible) return;
            
            var info = await UpdateChecker.CheckAsync(UpdateVersionCheckUrl, System.Threading.CancellationToken.None);
            if (info == null) { MessageBox.Show(this, Loc.Instance["UpdateFailedMessage"], Loc.Instance["AppTitle"], MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            var current = Assembly.GetExecutingAssembly().GetName().Version;
            
            if (current != null && UpdateChecker.Normalize(info.Version) > UpdateChecker.Normalize(current))
            {
                _pendingUpdateUrl = info.DownloadUrl;
                UpdateBannerText.Text = string.Format(Loc.Instance["UpdateAvailableTemplate"], info.Version);
                UpdateBanner.Visibility = Visibility.Visible;
            }
            else
            {
                MessageBox.Show(this, string.Format(Loc.Instance["UpToDateMessage"], CurrentVersionString), Loc.Instance["AppTitle"], MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        /// <summary>
        /// Downloads the installer to the temp folder, checks its size, launches it elevated with
        /// silent-install switches, then shuts the app down. Any failure along the way, including
        /// an HTTP error, a short file or a declined elevation prompt, lands in the catch block,
        /// which restores the button and warns the user.
        /// </summary>
        private async void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            var url = _pendingUpdateUrl;
            if (url == null) return;
            // Set before the download so the shutdown that follows is not turned into a
            // hide-to-tray by OnClosing; reset in the catch block.
            _isExiting = true;
            UpdateButton.IsEnabled = false;
            UpdateButton.Content = Loc.Instance["UpdateDownloadingButton"];
            try
            {
                var installerPath = Path.Combine(Path.GetTempPath(), "MegaSyncSetup.exe");
                using (var http = new HttpClient())
                using (var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    await using var stream = await response.Content.ReadAsStreamAsync();
                    await using var file = File.Create(installerPath);
                    await stream.CopyToAsync(file);
                }
                var fileInfo = new FileInfo(installerPath);
                // Expected size sanity check
                if (fileInfo.Length < 20_000_000)
                {
                    File.Delete(installerPath);
                    throw new InvalidOperationException("İndirilen dosya beklenenden küçük.");
                }
                // UseShellExecute is required for the "runas" verb, which asks Windows for
                // elevation before starting the installer.
                Process.Start(new ProcessStartInfo(installerPath, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS")
                {
                    UseShellExecute = true,
                    Verb = "runas"
                });
                Application.Current.Shutdown();
            }
            catch
            {
                _isExiting = false;
                UpdateButton.IsEnabled = true;
                UpdateButton.Content = Loc.Instance["UpdateNowButton"];
                MessageBox.Show(this, Loc.Instance["UpdateFailedMessage"], Loc.Instance["AppTitle"], MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        /// <summary>
        /// Copies the raw, unspaced id and briefly shows a "copied" label, restoring the previous
        /// button content after 1.2 seconds.
        /// </summary>
        private void CopyId_Click(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(_identity.Id);
            var original = CopyButton.Content;
            CopyButton.Content = Loc.Instance["CopiedFeedback"];
            // A new timer is created per click and stops itself after its first tick, so it only
            // fires once.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.2) };
            timer.Tick += (_, _) => {
                CopyButton.Content = original;
                timer.Stop();
            };
            timer.Start();
        }
        /// <summary>
        /// One button does both jobs: with a request outstanding a click cancels it; otherwise it
        /// validates the typed id, checks that the target is online through the relay, then waits
        /// for the pair response.
        /// </summary>
        private async void Pair_Click(object sender, RoutedEventArgs e)
        {
            if (_pendingPairTargetId != null) { _syncSession.CancelPairRequest(_pendingPairTargetId); _pendingPairTargetId = null;
                PairButton.IsEnabled = true; PairButton.Content = Loc.Instance["PairButton"]; return; }
            var targetId = PairIdBox.Text.Trim();
            // Empty input and this device's own id are ignored without any message.
            if (string.IsNullOrEmpty(targetId) || targetId == _identity.Id) return;
            if (_pairedDevices.Any(d => d.Id == targetId)) { MessageBox.Show(this, Loc.Instance["PairAlreadyPairedMessage"], Loc.Instance["AppTitle"], MessageBoxButton.OK, MessageBoxImage.Information); return; }
            // Lookup has three outcomes: null means the relay could not answer within 3 seconds,
            // false means the target is offline, and true continues to the pair request.
            var lookup = await _syncSession.LookupAsync(targetId, TimeSpan.FromSeconds(3));
            if (lookup == null) { MessageBox.Show(this, Loc.Instance["RelayUnavailableMessage"], Loc.Instance["AppTitle"], MessageBoxButton.OK, MessageBoxImage.Information); return; }
            if (lookup == false) { MessageBox.Show(this, string.Format(Loc.Instance["TargetOfflineMessage"], targetId), Loc.Instance["AppTitle"], MessageBoxButton.OK, MessageBoxImage.Information); return; }
            _pendingPairTargetId = targetId;
            PairButton.Content = Loc.Instance["CancelConnectingButton"];
            // While this awaits, a second click reaches the cancel branch above; either way the
            // button is reset once the request finishes.
            var (success, targetName) = await _syncSession.RequestPairAsync(targetId);
            _pendingPairTargetId = null;
            PairButton.IsEnabled = true; PairButton.Content = Loc.Instance["PairButton"];
            // The store's Add returns the updated list, which replaces the in-memory copy before
            // the rows are rebuilt.
            if (success) { _pairedDevices = PairedDevicesStore.Add(_dataDirectory, targetId, targetName); RefreshPairedDevicesUi(); PairIdBox.Clear(); }
            else { MessageBox.Show(this, string.Format(Loc.Instance["PairRequestRejectedMessage"], targetId), Loc.Instance["AppTitle"], MessageBoxButton.OK, MessageBoxImage.Information); }
        }
        /// <summary>
        /// A request from a device that is already paired is accepted straight away without a
        /// dialog. Otherwise a modal dialog decides; because it runs inside Dispatcher.Invoke, the
        /// thread that raised the event waits until the user answers.
        /// </summary>
        private void ShowIncomingPairRequest(string fromId, string fromName)
        {
            if (_pairedDevices.Any(d => d.Id == fromId)) { _ = _syncSession.RespondPairAsync(fromId, accepted: true); return; }
            var window = new IncomingPairRequestWindow(fromId, fromName) { Owner = this };
            _openIncomingPairWindows[fromId] = window;
            window.Closed += (_, _) => _openIncomingPairWindows.Remove(fromId);
            if (window.ShowDialog() == true) 
            {
                _ = _syncSession.RespondPairAsync(fromId, accepted: true);
                _pairedDevices = PairedDevicesStore.Add(_dataDirectory, fromId, fromName);
                RefreshPairedDevicesUi();
            }
            else
            {
                _ = _syncSession.RespondPairAsync(fromId, accepted: false);
            }
        }
        /// <summary>
        /// Rebuilds every device card from _pairedDevices; status labels and open links are
        /// recreated empty, so any status text on screen is lost on each rebuild.
        /// </summary>
        private void RefreshPairedDevicesUi()
        {
            NoPairedDevicesText.Visibility = _pairedDevices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            PairedDevicesPanel.Children.Clear();
            _deviceStatusTexts.Clear(); _deviceOpenLinks.Clear();
            foreach (var device in _pairedDevices) PairedDevicesPanel.Children.Add(BuildDeviceRow(device));
        }
        /// <summary>
        /// Builds one device card: name with inline rename, optional machine-name subtitle, spaced
        /// id, status label, open-file link, send and remove buttons, and an auto-accept checkbox.
        /// The card also accepts dropped files. Its handlers capture the device object, so edits
        /// change the entry inside _pairedDevices and then save the whole list.
        /// </summary>
        private Border BuildDeviceRow(PairedDevice device)
        {
            var container = new StackPanel();
            var topRow = new Grid { Margin = new Thickness(0, 0, 0, 0) };
            topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var idInfo = new StackPanel();
            
            var nameDisplayRow = new StackPanel { Orientation = Orientation.Horizontal };
            var nameText = new TextBlock { Text = device.EffectiveName, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("TextPrimaryBrush") };
            var renameIcon = new TextBlock { Text = "✎", FontSize = 11, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand, Foreground = (Brush)FindResource("TextSecondaryBrush"), ToolTip = Loc.Instance["RenameDeviceTooltip"] };
            nameDisplayRow.Children.Add(nameText);
            nameDisplayRow.Children.Add(renameIcon);
            
            var nameEditBox = new TextBox { Text = device.EffectiveName, FontSize = 13, Padding = new Thickness(4, 2, 4, 2), Visibility = Visibility.Collapsed };
            
            var machineSubtitle = new TextBlock { FontSize = 10.5, Foreground = (Brush)FindResource("TextSecondaryBrush"), Margin = new Thickness(0, 1, 0, 0) };
            // The machine-name subtitle only appears when a custom name exists alongside a machine
            // name, so the row never shows the same text twice.
            void RefreshNameUi()
            {
                nameText.Text = device.EffectiveName;
                var hasCustomName = !string.IsNullOrWhiteSpace(device.DisplayName) && !string.IsNullOrWhiteSpace(device.MachineName);
                machineSubtitle.Text = hasCustomName ? device.MachineName : "";
                machineSubtitle.Visibility = hasCustomName ? Visibility.Visible : Visibility.Collapsed;
            }
            
            // Saves the edited name. A blank entry, or one equal to the machine name or the id,
            // clears DisplayName instead of storing a duplicate; for example typing the machine
            // name itself resets the device to its default name.
            void CommitEdit()
            {
                var newName = nameEditBox.Text.Trim();
                device.DisplayName = string.IsNullOrEmpty(newName) || newName == device.MachineName || newName == device.Id ? null : newName;
                PairedDevicesStore.Save(_dataDirectory, _pairedDevices);
                RefreshNameUi();
                nameEditBox.Visibility = Visibility.Collapsed;
                nameDisplayRow.Visibility = Visibility.Visible;
            }
            
            // The edit box is refilled from the current name each time, so an earlier cancelled
            // edit does not leak into the next one.
            renameIcon.MouseLeftButtonUp += (_, _) => { nameEditBox.Text = device.EffectiveName; nameDisplayRow.Visibility = Visibility.Collapsed; nameEditBox.Visibility = Visibility.Visible; nameEditBox.Focus(); nameEditBox.SelectAll(); };
            nameEditBox.LostFocus += (_, _) => CommitEdit();
            // Enter commits and Escape hides the box without writing the name; leaving the box
            // also commits through LostFocus.
            nameEditBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) CommitEdit(); else if (e.Key == Key.Escape) { nameEditBox.Visibility = Visibility.Collapsed; nameDisplayRow.Visibility = Visibility.Visible; } };
            RefreshNameUi();
            
            idInfo.Children.Add(nameDisplayRow);
            idInfo.Children.Add(nameEditBox);
            idInfo.Children.Add(machineSubtitle);
            idInfo.Children.Add(new TextBlock { Text = FormatId(device.Id), FontSize = 11, FontFamily = new FontFamily("Consolas"), Foreground = (Brush)FindResource("TextSecondaryBrush") });
            var statusText = new TextBlock { FontSize = 11, Foreground = (Brush)FindResource("AccentBrush"), Visibility = Visibility.Collapsed, Margin = new Thickness(0, 2, 0, 0) };
            idInfo.Children.Add(statusText);
            // Registered by device id so session callbacks can find this card's label through
            // UpdateDeviceStatus.
            _deviceStatusTexts[device.Id] = statusText;
            var openLink = new TextBlock { Text = Loc.Instance["OpenFileLink"], FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("AccentBrush"), Cursor = Cursors.Hand, TextDecorations = TextDecorations.Underline, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 2, 0, 0) };
            openLink.MouseLeftButtonUp += (_, _) => OpenLastReceivedFile(device.Id);
            idInfo.Children.Add(openLink);
            _deviceOpenLinks[device.Id] = openLink;
            Grid.SetColumn(idInfo, 0);
            topRow.Children.Add(idInfo);
            var sendButton = new System.Windows.Controls.Button { Content = Loc.Instance["SendFileButton"], FontSize = 12, Padding = new Thickness(10, 4, 10, 4), VerticalAlignment = VerticalAlignment.Center };
            sendButton.Click += (_, _) => SendFileTo(device.Id);
            Grid.SetColumn(sendButton, 1);
            topRow.Children.Add(sendButton);
            var remove = new TextBlock { Text = "✕", FontSize = 13, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand, Foreground = (Brush)FindResource("TextSecondaryBrush"), ToolTip = Loc.Instance["RemoveDeviceButton"] };
            // Removal persists at once and rebuilds every row, which also discards this card's
            // handlers and labels.
            remove.MouseLeftButtonUp += (_, _) => { _pairedDevices = PairedDevicesStore.Remove(_dataDirectory, device.Id); RefreshPairedDevicesUi(); };
            Grid.SetColumn(remove, 2);
            topRow.Children.Add(remove);
            var autoAccept = new CheckBox { Content = Loc.Instance["AutoAcceptCheckbox"], FontSize = 11, Margin = new Thickness(0, 8, 0, 0), Foreground = (Brush)FindResource("TextSecondaryBrush"), IsChecked = device.AutoAccept };
            // Checked and Unchecked both write straight to the device and save the full list, so
            // the setting survives restarts.
            autoAccept.Checked += (_, _) => { device.AutoAccept = true; PairedDevicesStore.Save(_dataDirectory, _pairedDevices); };
            autoAccept.Unchecked += (_, _) => { device.AutoAccept = false; PairedDevicesStore.Save(_dataDirectory, _pairedDevices); };
            container.Children.Add(topRow);
            container.Children.Add(autoAccept);
            
            var card = new Border {
                Background = new SolidColorBrush(Color.FromRgb(0xF6, 0xF5, 0xFB)),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 0, 0, 8),
                AllowDrop = true,
                Child = container
            };
            
            // Only the first path of a multi-file drop is sent; drops that carry no file list are
            // ignored.
            card.Drop += (s, e) => {
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    var files = e.Data.GetData(DataFormats.FileDrop) as string[];
                    if (files != null && files.Length > 0)
                        SendFile(device.Id, files[0]);
                }
            };
            
            return card;
        }
        /// <summary>
        /// Groups the id into threes for display, for example "123456789" becomes "123 456 789" and
        /// "12345" becomes "123 45".
        /// </summary>
        internal static string FormatId(string id) => string.Join(" ", id.Chunk(3).Select(c => new string(c)));
        /// <summary>
        /// Without a colour the accent brush is used, which is the in-progress look; completion
        /// passes the success or failure brush.
        /// </summary>
        private void UpdateDeviceStatus(string deviceId, string text, Brush? color = null)
        {
            if (!_deviceStatusTexts.TryGetValue(deviceId, out var label)) return;
            label.Text = text;
            label.Foreground = color ?? (Brush)FindResource("AccentBrush");
            label.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Does nothing when no file was received from the device or the file has since been moved
        /// or deleted; otherwise Explorer opens with the file selected, and launch errors are
        /// swallowed.
        /// </summary>
        private void OpenLastReceivedFile(string deviceId)
        {
            if (!_deviceLastReceivedPaths.TryGetValue(deviceId, out var path) || !File.Exists(path)) return;
            try { Process.Start("explorer.exe", "/select,\"" + path + "\""); } catch { }
        }
        private void SendFileTo(string deviceId)
        {
            var dialog = new OpenFileDialog();
            if (dialog.ShowDialog() == true) SendFile(deviceId, dialog.FileName);
        }
        /// <summary>
        /// Shows 0% and plays a sound before the send begins; the file name is stored under the
        /// transfer id only once SendFileAsync has returned that id.
        /// </summary>
        private async void SendFile(string deviceId, string filePath)
        {
            var fileName = Path.GetFileName(filePath);
            UpdateDeviceStatus(deviceId, string.Format(Loc.Instance["FileTransferSendingTemplate"], fileName, 0));
            PlayNotificationSound();
            var transferId = await _syncSession.SendFileAsync(deviceId, filePath);
            _transferFileNames[transferId] = fileName;
        }
        /// <summary>
        /// Records the offer, then picks a save folder by falling back from the device's own folder
        /// to the default setting and then to a "Received" folder under app data. Auto-accept
        /// devices skip the dialog and the sound; for others the user can accept into a chosen
        /// folder or reject.
        /// </summary>
        private void OnIncomingFileOffer(string fromId, string transferId, string fileName, long fileSize, int totalChunks)
        {
            _pendingOffers[transferId] = (fromId, fileName, fileSize);
            var device = _pairedDevices.FirstOrDefault(d => d.Id == fromId);
            var saveFolder = device?.ReceiveFolder ?? _settings.DefaultReceiveFolder ?? Path.Combine(AppDataDirectory.Root, "Received");
            if (device != null && device.AutoAccept)
            {
                AcceptOffer(transferId, saveFolder);
                return;
            }
            PlayNotificationSound();
            var window = new IncomingFileOfferWindow(device?.EffectiveName ?? fromId, fileName, fileSize, saveFolder) { Owner = this };
            if (window.ShowDialog() == true) AcceptOffer(transferId, window.SelectedFolder);
            else _ = _syncSession.RejectFileOfferAsync(transferId);
        }
        /// <summary>
        /// Consumes a pending offer and starts the download into a unique path inside the chosen
        /// folder.
        /// </summary>
        private async void AcceptOffer(string transferId, string folder)
        {
            if (!_pendingOffers.TryGetValue(transferId, out var offer)) return;
            _pendingOffers.Remove(transferId);
            // Only the last path segment of the sender's name is used, so "sub/dir/a.txt" is saved
            // as "a.txt"; empty, "." and ".." results are rejected instead.
            var fileName = Path.GetFileName(offer.FileName);
            if (string.IsNullOrWhiteSpace(fileName) || fileName == "." || fileName == "..")
            {
                _ = _syncSession.RejectFileOfferAsync(transferId);
                return;
            }
            Directory.CreateDirectory(folder);
            var savePath = ResolveUniquePath(Path.Combine(folder, fileName));
            // The sender's original name is kept for display, while the save path holds the
            // reduced name.
            _transferFileNames[transferId] = offer.FileName;
            _transferSavePaths[transferId] = savePath;
            // Marked as incoming so completion uses the "received" wording and records the save
            // path.
            _incomingTransferIds.Add(transferId);
            UpdateDeviceStatus(offer.FromId, string.Format(Loc.Instance["FileTransferReceivingTemplate"], offer.FileName, 0));
            await _syncSession.AcceptFileOfferAsync(transferId, savePath);
        }
        /// <summary>
        /// Returns the path unchanged if it is free; otherwise tries "name (1).ext", "name (2).ext"
        /// and so on, for example "report.pdf" becomes "report (1).pdf" and then "report (2).pdf".
        /// </summary>
        private static string ResolveUniquePath(string path)
        {
            if (!File.Exists(path)) return path;
            var directory = Path.GetDirectoryName(path)!;
            var baseName = Path.GetFileNameWithoutExtension(path);
            var extension = Path.GetExtension(path);
            var i = 1;
            string candidate;
            do { candidate = Path.Combine(directory, $"{baseName} ({i}){extension}"); i++; } while (File.Exists(candidate));
            return candidate;
        }
        /// <summary>
        /// Shows the final status with the success or failure colour, and on a successful download
        /// remembers the file and reveals the device's open link. All bookkeeping for the id is
        /// then removed whatever the outcome.
        /// </summary>
        private void OnFileTransferCompleted(string deviceId, string transferId, bool success)
        {
            var fileName = TransferFileName(transferId);
            var isIncoming = _incomingTransferIds.Contains(transferId);
            var key = success ? (isIncoming ? "FileTransferReceivedTemplate" : "FileTransferSentTemplate") : "FileTransferFailedTemplate";
            UpdateDeviceStatus(deviceId, string.Format(Loc.Instance[key], fileName), success ? SuccessBrush : FailureBrush);
            if (success && isIncoming && _transferSavePaths.TryGetValue(transferId, out var savePath))
            {
                _deviceLastReceivedPaths[deviceId] = savePath;
                if (_deviceOpenLinks.TryGetValue(deviceId, out var link)) link.Visibility = Visibility.Visible;
            }
            _transferFileNames.Remove(transferId); _transferSavePaths.Remove(transferId); _incomingTransferIds.Remove(transferId);
            PlayNotificationSound();
        }
        private string TransferFileName(string transferId) => _transferFileNames.TryGetValue(transferId, out var name) ? name : "";
        private void SetRelayStatus(bool connected)
        {
            RelayStatusText.Text = Loc.Instance[connected ? "RelayConnectedStatus" : "RelayDisconnectedStatus"];
            // The dot colour is created fresh on each call, one colour for connected and another
            // for disconnected.
            RelayStatusDot.Fill = new SolidColorBrush(connected ? Color.FromRgb(0x22, 0xC5, 0x5E) : Color.FromRgb(0xD1, 0xD5, 0xDB));
        }
        private void UpdateFooterText() { FooterText.Text = Loc.Instance["FooterText"]; }
        private void LangEn_Click(object sender, RoutedEventArgs e) => SwitchLanguage("en");
        private void LangTr_Click(object sender, RoutedEventArgs e) => SwitchLanguage("tr");
        private void LangDe_Click(object sender, RoutedEventArgs e) => SwitchLanguage("de");
        private void LangFr_Click(object sender, RoutedEventArgs e) => SwitchLanguage("fr");
        private void LangEs_Click(object sender, RoutedEventArgs e) => SwitchLanguage("es");
        private void LangRu_Click(object sender, RoutedEventArgs e) => SwitchLanguage("ru");
        private void LangAr_Click(object sender, RoutedEventArgs e) => SwitchLanguage("ar");
        /// <summary>
        /// Applies the language, saves it, and rebuilds all text that is set in code (flag, footer,
        /// device cards, tray menu). The settings object is rebuilt field by field, so any
        /// AppSettings property not copied here takes its default value.
        /// </summary>
        private void SwitchLanguage(string cultureCode)
        {
            Loc.Instance.SetLanguage(cultureCode);
            _settings = new AppSettings { Language = cultureCode, RelayServerUrl = _settings.RelayServerUrl, MinimizeToTrayOnClose = _settings.MinimizeToTrayOnClose, StartWithWindows = _settings.StartWithWindows, NotificationSoundsEnabled = _settings.NotificationSoundsEnabled, DefaultReceiveFolder = _settings.DefaultReceiveFolder };
            AppSettingsStore.Save(_dataDirectory, _settings);
            UpdateLanguageButtonsVisualState(); UpdateFooterText(); RefreshPairedDevicesUi(); RefreshTrayMenuText();
            // Unchecks the language toggle once a language has been picked.
            LangToggle.IsChecked = false;
        }
        /// <summary>
        /// Maps the current language code to a flag template; any code not listed, "en" included,
        /// uses UkFlagTemplate.
        /// </summary>
        private void UpdateLanguageButtonsVisualState() => CurrentFlagPresenter.ContentTemplate = (System.Windows.DataTemplate)FindResource(Loc.Instance.CurrentLanguageCode switch { "tr" => "TrFlagTemplate", "de" => "DeFlagTemplate", "fr" => "FrFlagTemplate", "es" => "EsFlagTemplate", "ru" => "RuFlagTemplate", "ar" => "AeFlagTemplate", _ => "UkFlagTemplate" });
        /// <summary>
        /// Honours the sound setting and swallows playback errors so a sound failure never breaks a
        /// transfer flow.
        /// </summary>
        private void PlayNotificationSound()
        {
            if (!_settings.NotificationSoundsEnabled) return;
            try { System.Media.SystemSounds.Asterisk.Play(); } catch { }
        }
        /// <summary>
        /// Opens settings modally; only a true dialog result saves. Language and relay URL are kept
        /// from the current settings while the remaining fields come from the dialog, and startup
        /// registration is applied after saving.
        /// </summary>
        private void SettingsGearButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var window = new SettingsWindow(_settings, _dataDirectory, CurrentVersionString) { Owner = this };
            // Passed as a callback so the settings dialog can trigger the manual check, which
            // still reports through this window.
            window.OnCheckForUpdatesRequested = () => { _ = CheckForUpdatesManuallyAsync(); };
            if (window.ShowDialog() == true)
            {
                _settings = new AppSettings { Language = _settings.Language, RelayServerUrl = _settings.RelayServerUrl, MinimizeToTrayOnClose = window.MinimizeToTrayOnClose, StartWithWindows = window.StartWithWindows, NotificationSoundsEnabled = window.NotificationSoundsEnabled, DefaultReceiveFolder = window.DefaultReceiveFolder };
                AppSettingsStore.Save(_dataDirectory, _settings); StartupRegistration.SetEnabled(_settings.StartWithWindows);
            }
        }
        /// <summary>
        /// Creates the tray icon hidden, using the executable's own icon when it can be read and
        /// the generic application icon otherwise. It only becomes visible when OnClosing hides the
        /// window.
        /// </summary>
        private void SetupTrayIcon()
        {
            System.Drawing.Icon? icon = null;
            try { var path = Environment.ProcessPath; if (!string.IsNullOrEmpty(path)) icon = System.Drawing.Icon.ExtractAssociatedIcon(path); } catch { }
            _trayOpenMenuItem = new WinForms.ToolStripMenuItem(Loc.Instance["TrayOpenMenuItem"]);
            _trayOpenMenuItem.Click += (_, _) => RestoreFromTray();
            _trayExitMenuItem = new WinForms.ToolStripMenuItem(Loc.Instance["TrayExitMenuItem"]);
            // Exit sets _isExiting first so the Close that follows really closes instead of hiding
            // to the tray.
            _trayExitMenuItem.Click += (_, _) => { _isExiting = true; Close(); };
            var menu = new WinForms.ContextMenuStrip();
            menu.Items.Add(_trayOpenMenuItem); menu.Items.Add(new WinForms.ToolStripSeparator()); menu.Items.Add(_trayExitMenuItem);
            _trayIcon = new WinForms.NotifyIcon { Icon = icon ?? System.Drawing.SystemIcons.Application, Text = "MegaSync", Visible = false, ContextMenuStrip = menu };
            _trayIcon.DoubleClick += (_, _) => RestoreFromTray();
        }
        /// <summary>
        /// Called after a language switch, because the tray menu is WinForms and does not pick up
        /// the new strings by itself.
        /// </summary>
        private void RefreshTrayMenuText()
        {
            if (_trayOpenMenuItem != null) _trayOpenMenuItem.Text = Loc.Instance["TrayOpenMenuItem"];
            if (_trayExitMenuItem != null) _trayExitMenuItem.Text = Loc.Instance["TrayExitMenuItem"];
        }
        /// <summary>
        /// Hides the tray icon again, then shows and activates the window in normal state.
        /// </summary>
        private void RestoreFromTray()
        {
            if (_trayIcon != null) _trayIcon.Visible = false;
            Show(); WindowState = WindowState.Normal; Activate();
        }
        /// <summary>
        /// With MinimizeToTrayOnClose on and no exit requested, the close is cancelled and the
        /// window hides to the tray; every other case closes normally.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (!_isExiting && _settings.MinimizeToTrayOnClose)
            {
                e.Cancel = true; Hide(); if (_trayIcon != null) _trayIcon.Visible = true; return;
            }
            base.OnClosing(e);
        }
        /// <summary>
        /// The window handle exists only from this point, so the message hook is installed here
        /// instead of in the constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            ((HwndSource)PresentationSource.FromVisual(this)).AddHook(WndProc);
        }
        /// <summary>
        /// Restores the window when App.RestoreFromTrayMessage arrives; handled is left false, so
        /// every message still reaches normal processing.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == (int)App.RestoreFromTrayMessage) RestoreFromTray();
            return IntPtr.Zero;
        }
        /// <summary>
        /// Disposing the NotifyIcon removes it from the notification area once the window has
        /// really closed.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _trayIcon?.Dispose();
            base.OnClosed(e);
        }
    }
}
