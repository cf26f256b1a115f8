using System.Windows;
using System.Windows.Controls;
using SelriRix.Radio.Models;
using SelriRix.Radio.Services;

namespace SelriRix.Radio;

/// <summary>
/// First-run dialog that asks for the prayer location. The radio does not start without one,
/// so the caller exits when this dialog is cancelled.
/// </summary>
public partial class PrayerLocationSetupWindow : Window
{
    private readonly LocationDirectoryService _locationDirectory;
    private readonly DeviceSettings _settings;
    private bool _isLoadingLocations;
    /// <summary>
    /// Only the district load holding the latest number may set the district list.
    /// </summary>
    private int _districtLoadVersion;

    public PrayerLocationSetupWindow(LocationDirectoryService locationDirectory, DeviceSettings settings)
    {
        InitializeComponent();
        _locationDirectory = locationDirectory;
        _settings = settings;
        ProvinceComboBox.Text = settings.PrayerProvince;
        DistrictComboBox.Text = settings.PrayerDistrict;
        Loaded += async (_, _) => await LoadLocationsAsync();
    }

    public DeviceSettings? UpdatedSettings { get; private set; }

    private async Task LoadLocationsAsync()
    {
        // Suppresses the province handlers while the list is set from code; otherwise they would
        // clear the district.
        _isLoadingLocations = true;
        try
        {
            var provinces = await _locationDirectory.GetProvincesAsync();
            // Read after the await, so text typed during the load is kept.
            var province = ProvinceComboBox.Text;
            ProvinceComboBox.ItemsSource = provinces;
            ProvinceComboBox.Text = province;
            await LoadDistrictsAsync(province);
        }
        catch (Exception ex)
        {
            // The boxes stay editable, so the user can still type both names.
            MessageTextBlock.Text = "Konum listesi alınamadı: " + ex.Message;
        }
        finally { _isLoadingLocations = false; }
    }

    private async void ProvinceComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isLoadingLocations) return;
        // SelectedItem is only a string when a list entry is picked. Typed text is handled by
        // DropDownClosed.
        if (ProvinceComboBox.SelectedItem is string province)
        {
            // The old district belongs to the previous province.
            DistrictComboBox.Text = "";
            await TryLoadDistrictsAsync(province);
        }
    }

    private async void ProvinceComboBox_DropDownClosed(object? sender, EventArgs e)
    {
        if (_isLoadingLocations) return;
        await TryLoadDistrictsAsync(ProvinceComboBox.Text);
    }

    private async Task TryLoadDistrictsAsync(string province)
    {
        // Handlers are async void, and an escaped exception would end startup through the
        // application's UI error handler.
        try { await LoadDistrictsAsync(province); }
        catch (Exception ex) { MessageTextBlock.Text = "Konum listesi alınamadı: " + ex.Message; }
    }

    private async Task LoadDistrictsAsync(string province)
    {
        // Taken before the blank check, so a slower earlier load cannot refill a cleared list.
        var loadVersion = ++_districtLoadVersion;
        if (string.IsNullOrWhiteSpace(province))
        {
            DistrictComboBox.ItemsSource = null;
            return;
        }
        var districts = await _locationDirectory.GetDistrictsAsync(province);
        if (loadVersion != _districtLoadVersion) return;
        // Replacing the list may reset the editable text, so what the user typed is put back.
        var district = DistrictComboBox.Text;
        DistrictComboBox.ItemsSource = districts;
        DistrictComboBox.Text = district;
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        var province = ProvinceComboBox.Text.Trim();
        var district = DistrictComboBox.Text.Trim();
        if (province.Length == 0 || district.Length == 0)
        {
            MessageTextBlock.Text = "İl ve ilçe seçin";
            return;
        }
        UpdatedSettings = _settings with
        {
            PrayerProvince = province,
            PrayerDistrict = district,
            PrayerSilenceEnabled = true,
        };
        DialogResult = true;
    }
}
