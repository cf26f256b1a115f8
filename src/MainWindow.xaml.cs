/*
 * Code-behind for the radio agent's main window and its system-tray icon. The window forwards user
 * actions (connection settings, sync, prayer-time silence, playback and volume) to the RadioAgent
 * and reflects the agent's StatusChanged events back into the controls. A local copy of
 * DeviceSettings in _settings is kept in step with both the agent's status and successful user
 * edits, so later record copies start from current values. Several flags and counters keep
 * programmatic control updates from being treated as user input: _isUpdatingVolumeControls,
 * _isLoadingPrayerLocations and _districtLoadVersion. Closing the window hides it to the tray, and
 * only ExitApplication really closes it.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using System.Drawing;

namespace SelriRix.Radio {
    public partial class MainWindow : Window {
        private readonly Services.RadioAgent _agent;
        private readonly Services.SettingsStore _settingsStore;
        private readonly Services.LocationDirectoryService _locationDirectory;
        private readonly Icon _trayIconImage;
        private readonly NotifyIcon _trayIcon;
        /// <summary>
        /// Last known settings, replaced as a whole through record `with` copies rather than
        /// mutated.
        /// </summary>
        private Models.DeviceSettings _settings;
        /// <summary>
        /// Set only by ExitApplication, and OnClosing reads it to choose between hiding to the tray
        /// and real shutdown.
        /// </summary>
        private bool _allowClose;
        /// <summary>
        /// True while LoadPrayerLocationsAsync fills the province and district boxes, so the
        /// combo-box event handlers ignore the changes it makes.
        /// </summary>
        private bool _isLoadingPrayerLocations;
        /// <summary>
        /// Increases with each district fetch, so a slower, older fetch cannot overwrite the list
        /// from a newer one.
        /// </summary>
        private int _districtLoadVersion;
        /// <summary>
        /// Token source for the pending debounced volume save, which is cancelled and replaced on
        /// every slider change.
        /// </summary>
        private CancellationTokenSource? _volumeSaveCancellation;
        /// <summary>
        /// Starts true so slider values set in the constructor do not raise a save. It is cleared
        /// once initial values are in place.
        /// </summary>
        private bool _isUpdatingVolumeControls = true;

        public MainWindow(
            Services.RadioAgent agent,
            Services.SettingsStore settingsStore,
            Services.LocationDirectoryService locationDirectory,
            Models.DeviceSettings settings)
        {
            InitializeComponent();
            _agent = agent; _settingsStore = settingsStore; _locationDirectory = locationDirectory; _settings = settings;
            ApiBaseUrlTextBox.Text = settings.ApiBaseUrl; DeviceNameTextBox.Text = settings.DeviceName;
            VersionTextBlock.Text = $"Sürüm {GetDisplayVersion()}";
            // A null DeviceId means the device has not registered yet, so placeholder text is
            // shown instead.
            DeviceIdTextBlock.Text = settings.DeviceId?.ToString() ?? "İlk bağlantıda oluşturulacak";
            MusicVolumeSlider.Value = settings.MusicVolume * 100;
            AnnouncementVolumeSlider.Value = settings.AnnouncementVolume * 100;
            PrayerEnabledCheckBox.IsChecked = settings.PrayerSilenceEnabled;
            PrayerProvinceComboBox.Text = settings.PrayerProvince;
            PrayerDistrictComboBox.Text = settings.PrayerDistrict;
            PrayerSummaryTextBlock.Text = settings.PrayerSilenceEnabled
                ? $"{settings.PrayerDistrict} / {settings.PrayerProvince} · hazırlanıyor"
                : "Kapalı";
            _isUpdatingVolumeControls = false;
            // Playback buttons stay disabled until a status with a non-blank NowPlaying arrives
            // and UpdatePlayer enables them.
            PlayPauseButton.IsEnabled = false;
            NextButton.IsEnabled = false;

            // Province and district lists are fetched after the window has loaded, not in the
            // constructor.
            Loaded += async (_, _) => await LoadPrayerLocationsAsync();

            var menu = new ContextMenuStrip();
            menu.Items.Add("Pencereyi aç", null, (_, _) => RestoreWindow());
            menu.Items.Add("Çıkış", null, (_, _) => ExitApplication());
            _trayIconImage = LoadTrayIcon();
            _trayIcon = new NotifyIcon { Text = "SelriRix Radyo", Icon = _trayIconImage, ContextMenuStrip = menu, Visible = true };
            _trayIcon.MouseClick += (_, args) => { if (args.Button == MouseButtons.Left) RestoreWindow(); };
            _trayIcon.DoubleClick += (_, _) => RestoreWindow();
            // Dispatcher.Invoke runs the handler on the window's UI thread, so it works whichever
            // thread raises the event.
            _agent.StatusChanged += status => Dispatcher.Invoke(() =>
            {
                StatusTextBlock.Text = status.Message;
                HeaderStatusTextBlock.Text = status.IsPrayerSilenced
                    ? "Ezan vakti · Sessiz"
                    : status.IsPaused
                        ? "Yayın duraklatıldı"
                        : string.IsNullOrWhiteSpace(status.NowPlaying)
                            ? "Yayın hazırlanıyor"
                            : "Yayın açık";
                // The dot has three colours: one for silenced or paused, one for nothing playing
                // yet, and one for active playback.
                HeaderStatusDot.Fill = new SolidColorBrush(
                    status.IsPrayerSilenced || status.IsPaused
                        ? System.Windows.Media.Color.FromRgb(245, 166, 35)
                        : string.IsNullOrWhiteSpace(status.NowPlaying)
                            ? System.Windows.Media.Color.FromRgb(127, 139, 163)
                            : System.Windows.Media.Color.FromRgb(53, 223, 136));
                PrayerSummaryTextBlock.Text = status.PrayerSilenceMessage;
                LastSyncTextBlock.Text = status.LastSuccessfulSync is null
                    ? "Henüz başarılı eşitleme yok"
                    : $"Son eşitleme: {status.LastSuccessfulSync:dd.MM.yyyy HH:mm:ss}";
                UpdatePlayer(status);
                UpdatePlaylists(status);
                // The agent's status is authoritative for volumes and prayer settings, so the
                // local copy follows it.
                _settings = _settings with
                {
                    MusicVolume = status.MusicVolume,
                    AnnouncementVolume = status.AnnouncementVolume,
                    PrayerSilenceEnabled = status.PrayerSilenceEnabled,
                    PrayerProvince = status.PrayerProvince,
                    PrayerDistrict = status.PrayerDistrict,
                };
                // Prayer fields are left untouched while the user has keyboard focus inside the
                // expander, so a status update cannot overwrite text being typed.
                if (!PrayerSettingsExpander.IsKeyboardFocusWithin)
                {
                    PrayerEnabledCheckBox.IsChecked = status.PrayerSilenceEnabled;
                    PrayerProvinceComboBox.Text = status.PrayerProvince;
                    PrayerDistrictComboBox.Text = status.PrayerDistrict;
                }
                // Setting the flag stops VolumeSlider_ValueChanged from echoing these assignments
                // back to the agent as a new save. A slider the user is dragging keeps its value.
                _isUpdatingVolumeControls = true;
                if (!MusicVolumeSlider.IsMouseCaptureWithin)
                    MusicVolumeSlider.Value = status.MusicVolume * 100;
                if (!AnnouncementVolumeSlider.IsMouseCaptureWithin)
                    AnnouncementVolumeSlider.Value = status.AnnouncementVolume * 100;
                _isUpdatingVolumeControls = false;
                // The `is > 0` pattern rejects both null and non-positive ids. Those fall through
                // to the message check.
                if (status.DeviceId is > 0)
                    DeviceIdTextBlock.Text = status.DeviceId.Value.ToString();
                else if (status.Message.Contains("yeni kurulum kodu", StringComparison.OrdinalIgnoreCase))
                    DeviceIdTextBlock.Text = "Yeni kod hazırlanıyor…";
                // A status message containing this phrase brings the window back from the tray so
                // the operator sees it.
                if (status.Message.Contains("merkez onayı bekleniyor", StringComparison.OrdinalIgnoreCase))
                    RestoreWindow();
            });
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Without _allowClose, the close is cancelled and the window is hidden, so playback
            // continues in the background.
            if (!_allowClose)
            {
                e.Cancel = true;
                Hide();
                _trayIcon.ShowBalloonTip(1500, "SelriRix Radyo", "Yayın arka planda çalışmaya devam ediyor.", ToolTipIcon.Info);
                return;
            }
            // Real shutdown: the tray icon is hidden first so it disappears from the notification
            // area. Then the pending volume save, the menu, the icon and its image are released.
            _trayIcon.Visible = false;
            _volumeSaveCancellation?.Cancel();
            _volumeSaveCancellation?.Dispose();
            _trayIcon.ContextMenuStrip?.Dispose();
            _trayIcon.Dispose();
            _trayIconImage.Dispose();
            base.OnClosing(e);
        }

        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Whitespace and every trailing slash are removed, so " host/api// " becomes
            // "host/api".
            var url = ApiBaseUrlTextBox.Text.Trim().TrimEnd('/');
            try
            {
                _settings = await _agent.UpdateConnectionSettingsAsync(url, DeviceNameTextBox.Text);
                // The agent returns the saved settings. A null DeviceId after the change means the
                // device will register again.
                DeviceIdTextBlock.Text = _settings.DeviceId?.ToString() ?? "Yeniden kaydedilecek";
            }
            catch (Exception ex)
            {
                StatusTextBlock.Text = $"Ayarlar kaydedilemedi: {ex.Message}";
            }
        }

        private async void SyncButton_Click(object sender, RoutedEventArgs e)
        {
            // The button stays disabled while the sync runs, which prevents overlapping syncs. The
            // finally block re-enables it even if the sync throws.
            SyncButton.IsEnabled = false;
            try { await _agent.SyncNowAsync(); }
            finally { SyncButton.IsEnabled = true; }
        }

        private async Task LoadPrayerLocationsAsync()
        {
            // Setting ItemsSource and Text below raises selection events. The flag makes the
            // handlers ignore them, so they do not clear the district or start duplicate fetches.
            _isLoadingPrayerLocations = true;
            try
            {
                // The saved province is read before the await, so the value restored is the one
                // present when loading began.
                var savedProvince = _settings.PrayerProvince;
                var provinces = await _locationDirectory.GetProvincesAsync();
                PrayerProvinceComboBox.ItemsSource = provinces;
                PrayerProvinceComboBox.Text = savedProvince;
                await LoadPrayerDistrictsAsync(savedProvince);
                // The district is restored only after its list has loaded, because replacing
                // ItemsSource could otherwise reset the text.
                PrayerDistrictComboBox.Text = _settings.PrayerDistrict;
            }
            catch (Exception ex)
            {
                PrayerSummaryTextBlock.Text = "Konum listesi alınamadı: " + ex.Message;
            }
            finally { _isLoadingPrayerLocations = false; }
        }

        private async void PrayerProvinceComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isLoadingPrayerLocations) return;
            if (PrayerProvinceComboBox.SelectedItem is string province)
            {
                // A new province makes the old district invalid, so it is cleared before the new
                // list arrives.
                PrayerDistrictComboBox.Text = "";
                await LoadPrayerDistrictsAsync(province);
            }
        }

        /// <summary>
        /// Reloading on drop-down close covers province text that was typed instead of selected.
        /// The version counter in LoadPrayerDistrictsAsync means that when both handlers fire, the
        /// fetch started last wins.
        /// </summary>
        private async void PrayerProvinceComboBox_DropDownClosed(object? sender, EventArgs e)
        {
            if (_isLoadingPrayerLocations) return;
            await LoadPrayerDistrictsAsync(PrayerProvinceComboBox.Text);
        }

        private async Task LoadPrayerDistrictsAsync(string province)
        {
            // A blank province clears the district list without a fetch.
            if (string.IsNullOrWhiteSpace(province))
            {
                PrayerDistrictComboBox.ItemsSource = null;
                return;
            }
            // Example: a fetch for province A takes version 1 and one for B takes version 2. If A
            // finishes last, 1 ≠ 2 and its result is discarded.
            var loadVersion = ++_districtLoadVersion;
            var districts = await _locationDirectory.GetDistrictsAsync(province);
            if (loadVersion == _districtLoadVersion)
                PrayerDistrictComboBox.ItemsSource = districts;
        }

        private async void PrayerSaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Because enabled is set to true here, saving always requires both a province and a
            // district.
            var enabled = true;
            var province = PrayerProvinceComboBox.Text.Trim();
            var district = PrayerDistrictComboBox.Text.Trim();
            if (enabled && (string.IsNullOrWhiteSpace(province) || string.IsNullOrWhiteSpace(district)))
            {
                PrayerSummaryTextBlock.Text = "Aktifleştirmek için il ve ilçe seçin";
                return;
            }
            PrayerSaveButton.IsEnabled = false;
            try
            {
                await _agent.UpdatePrayerSettingsAsync(enabled, province, district);
                // The local copy changes only after the agent accepts the update. A failure leaves
                // _settings as it was and shows the error.
                _settings = _settings with { PrayerSilenceEnabled = enabled, PrayerProvince = province, PrayerDistrict = district };
            }
            catch (Exception ex)
            {
                PrayerSummaryTextBlock.Text = "Ayar kaydedilemedi: " + ex.Message;
            }
            finally { PrayerSaveButton.IsEnabled = true; }
        }

        private async void PrayerTestButton_Click(object sender, RoutedEventArgs e)
        {
            PrayerTestButton.IsEnabled = false;
            try { await _agent.TestPrayerSilenceAsync(); }
            finally { PrayerTestButton.IsEnabled = true; }
        }

        private void PlayPauseButton_Click(object sender, RoutedEventArgs e)
        {
            _agent.TogglePlayback();
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            _agent.SkipCurrentItem();
        }

        /// <summary>
        /// Fires for both sliders. Each change reads both values, so a save always carries the full
        /// pair.
        /// </summary>
        private void VolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isUpdatingVolumeControls) return;
            // Slider positions are divided by 100, reversing the ×100 used when loading, so 75
            // becomes 0.75.
            var music = MusicVolumeSlider.Value / 100;
            var announcement = AnnouncementVolumeSlider.Value / 100;
            // The new volume is applied to playback at once for immediate feedback. Persisting it
            // is debounced below.
            _agent.ApplyVolumesImmediately(music, announcement);
            _settings = _settings with { MusicVolume = music, AnnouncementVolume = announcement };
            // Any earlier pending save is cancelled, so during a drag only the final pair within
            // 400 ms reaches UpdateVolumesAsync.
            _volumeSaveCancellation?.Cancel();
            _volumeSaveCancellation?.Dispose();
            _volumeSaveCancellation = new CancellationTokenSource();
            // The task is deliberately not awaited. SaveVolumesAfterDelayAsync catches its own
            // exceptions.
            _ = SaveVolumesAfterDelayAsync(music, announcement, _volumeSaveCancellation.Token);
        }

        private async Task SaveVolumesAfterDelayAsync(
            double musicVolume,
            double announcementVolume,
            CancellationToken cancellationToken)
        {
            try
            {
                await Task.Delay(TimeSpan.FromMilliseconds(400), cancellationToken);
                await _agent.UpdateVolumesAsync(musicVolume, announcementVolume);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // The volume is already audible at this point, so only the save failure is
                // reported.
                StatusTextBlock.Text = $"Ses yayına uygulandı ancak ayar kaydedilemedi: {ex.Message}";
            }
        }

        private void UpdatePlayer(Models.AgentStatus status)
        {
            // A blank NowPlaying counts as nothing playing, and both playback buttons are
            // disabled.
            var hasPlayback = !string.IsNullOrWhiteSpace(status.NowPlaying);
            NowPlayingTextBlock.Text = hasPlayback ? status.NowPlaying : "Yayın hazırlanıyor…";
            PlayPauseButton.IsEnabled = hasPlayback;
            NextButton.IsEnabled = hasPlayback;
            PlayPauseButton.Content = status.IsPaused ? "Devam Et" : "Duraklat";
            // Any category other than "announcement" or "music", including null, shows the
            // preparing label.
            PlaybackTypeTextBlock.Text = status.NowPlayingCategory switch
            {
                "announcement" => "ANONS",
                "music" => "MÜZİK",
                _ => "YAYIN HAZIRLANIYOR"
            };
            PlaybackRuleTextBlock.Text = status.NowPlayingCategory switch
            {
                "announcement" => "Anonsun ardından müzik yayını otomatik devam edecek.",
                _ when status.AnnouncementItems is not { Count: > 0 } => "Anons listesi boş. Müzikler kesintisiz sırayla çalıyor.",
                _ when status.SongsUntilAnnouncement == 0 => "Bu şarkıdan sonra sıradaki anons çalacak.",
                _ => $"{status.SongsUntilAnnouncement} şarkı sonra sıradaki anons çalacak."
            };
        }

        private void UpdatePlaylists(Models.AgentStatus status)
        {
            // Null lists become empty collections, so ItemsSource and the Count labels never see
            // null.
            var music = status.MusicItems ?? [];
            var announcements = status.AnnouncementItems ?? [];
            MusicListBox.ItemsSource = music;
            AnnouncementListBox.ItemsSource = announcements;
            MusicCountTextBlock.Text = $"Müzikler ({music.Count})";
            AnnouncementCountTextBlock.Text = $"Anonslar ({announcements.Count})";
            // Selection matches NowPlaying against the list items. If no item equals it,
            // SelectedItem remains null, which is why the scroll below checks for null.
            MusicListBox.SelectedItem = status.NowPlayingCategory == "music" ? status.NowPlaying : null;
            AnnouncementListBox.SelectedItem = status.NowPlayingCategory == "announcement" ? status.NowPlaying : null;
            if (status.NowPlayingCategory == "music" && MusicListBox.SelectedItem is not null)
                MusicListBox.ScrollIntoView(MusicListBox.SelectedItem);
            else if (status.NowPlayingCategory == "announcement" && AnnouncementListBox.SelectedItem is not null)
                AnnouncementListBox.ScrollIntoView(AnnouncementListBox.SelectedItem);
        }

        private void RestoreWindow()
        {
            Show();
            WindowState = WindowState.Normal;
            Activate();
            // Turning Topmost on and then off raises the window above others without leaving it
            // pinned on top.
            Topmost = true;
            Topmost = false;
            Focus();
        }

        public void RestoreFromExternalLaunch()
        {
            RestoreWindow();
        }

        private static string GetDisplayVersion()
        {
            var version = Assembly.GetEntryAssembly()?.GetName().Version;
            if (version is null)
                return "bilinmiyor";
            return version.Build > 0
                ? $"{version.Major}.{version.Minor}.{version.Build}"
                : $"{version.Major}.{version.Minor}";
        }

        private void ExitApplication()
        {
            Services.RecoverySupervisor.RequestStop();
            // The flag must be set before Close(), so OnClosing disposes the tray resources
            // instead of cancelling and hiding.
            _allowClose = true;
            Close();
            System.Windows.Application.Current.Shutdown();
        }

        private static Icon LoadTrayIcon()
        {
            try
            {
                var resource = System.Windows.Application.GetResourceStream(
                    new Uri("Assets/SelriRix.ico", UriKind.Relative));
                if (resource is null)
                    throw new InvalidOperationException("Uygulama ikonu bulunamadı.");
                // The stream and the icon built from it are disposed when this block ends, so a
                // clone is returned that does not depend on them.
                using var stream = resource.Stream;
                using var icon = new Icon(stream);
                return (Icon)icon.Clone();
            }
            catch
            {
                // Any failure, including a missing resource, falls back to a copy of the standard
                // application icon, so the tray icon always has an image.
                return (Icon)SystemIcons.Application.Clone();
            }
        }
    }
}
