/*
 * Code-behind for the system pane: volume and brightness sliders, an output-device menu, and
 * earbud controls. Slider handlers forward values only while the view is loaded and the user is
 * editing that slider, so values pushed in by bindings are not written back to the services. Menus
 * toggle their visibility, and the chevron text follows the output menu's state. Earbud buttons
 * read an enum name or row id from Tag, or a choice from DataContext, and pass it to the buds
 * service.
 */
using System.Windows;
using System.Windows.Controls;
using WinIsland.Models;

namespace WinIsland.Panes;

public partial class SystemView : UserControl
{
    /// <summary>
    /// True only between Loaded and Unloaded; slider changes during initial binding are ignored.
    /// </summary>
    bool _ready;

    public SystemView()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            _ready = true;
            (DataContext as MainViewModel)?.RefreshOutputDevices();
        };
        Unloaded += (_, _) => _ready = false;
    }

    void Volume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_ready || sender is not Slider slider || !IsUserEditing(slider)) return;
        var audio = App.Services.Audio;
        // Maps the 0–100 slider onto 0–1; for example, a slider at 50 gives 0.50, and against a
        // current 0.495 the 0.005 difference is under the 0.01 step, so no call is made.
        var value = e.NewValue / 100.0;
        if (Math.Abs(value - audio.Volume) > 0.01) audio.SetVolume(value);
    }

    void Brightness_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_ready || sender is not Slider slider || !IsUserEditing(slider)) return;
        var brightness = App.Services.Brightness;
        // No-op when the brightness service reports itself unavailable.
        if (!brightness.IsAvailable) return;
        // Rounded to whole percent, so 62.6 becomes 63, and it is sent only if it differs from the
        // current percent by at least 1.
        int value = (int)Math.Round(e.NewValue);
        if (Math.Abs(value - brightness.Percent) >= 1) brightness.SetPercent(value);
    }

    void OutputDeviceButton_Click(object sender, RoutedEventArgs e)
    {
        if (OutputDeviceMenu.Visibility == Visibility.Visible)
        {
            OutputDeviceMenu.Visibility = Visibility.Collapsed;
            OutputDeviceChevron.Text = "\uE70D";
            return;
        }

        (DataContext as MainViewModel)?.RefreshOutputDevices();
        OutputDeviceMenu.Visibility = Visibility.Visible;
        OutputDeviceChevron.Text = "\uE70E";
    }

    void OutputDevice_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: AudioOutputDevice device }) return;
        OutputDeviceMenu.Visibility = Visibility.Collapsed;
        OutputDeviceChevron.Text = "\uE70D";
        // The menu is closed before switching the default output.
        App.Services.Audio.SetDefaultDevice(device.Id);
    }

    async void BudsConnection_Click(object sender, RoutedEventArgs e)
    {
        await App.Services.Buds.ToggleConnectionAsync();
    }

    void BudsPreferred_Click(object sender, RoutedEventArgs e)
    {
        App.Services.Buds.SetPreferredDevice();
    }

    void BudsDeviceButton_Click(object sender, RoutedEventArgs e)
    {
        BudsDeviceMenu.Visibility = BudsDeviceMenu.Visibility == Visibility.Visible
            ? Visibility.Collapsed : Visibility.Visible;
    }

    async void BudsDevice_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: BudsDeviceOption option }) return;
        BudsDeviceMenu.Visibility = Visibility.Collapsed;
        await App.Services.Buds.SelectDeviceAsync(option);
    }

    void BudsNoise_Click(object sender, RoutedEventArgs e)
    {
        // A missing Tag or a tag that isn't a mode name does nothing.
        if (sender is not FrameworkElement { Tag: string tag }
            || !Enum.TryParse(tag, out EncoDeck.Core.State.NoiseControlMode mode)) return;
        App.Services.Buds.SetNoiseControl(mode);
    }

    void BudsEq_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string tag })
            App.Services.Buds.SetEqualizer(tag);
    }

    void BudsSpatial_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string tag }
            && Enum.TryParse(tag, out EncoDeck.Core.State.SpatialAudioMode mode))
            App.Services.Buds.SetSpatialAudio(mode);
    }

    /// <summary>
    /// Without per-row group names, choices from every row would share one radio group.
    /// </summary>
    void BudsOptionChoice_Loaded(object sender, RoutedEventArgs e)
    {
        // 按选项行指定 GroupName，使同一行内的选项互斥。
        if (sender is RadioButton radio && radio.DataContext is BudsOptionChoice choice)
            radio.GroupName = "BudsOption_" + choice.RowId;
    }

    void BudsOptionChoice_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: BudsOptionChoice choice })
            App.Services.Buds.SetOption(choice.RowId, choice.Value);
    }

    void BudsFind_Click(object sender, RoutedEventArgs e) => App.Services.Buds.ToggleFindEarbuds();

    void BudsFitTest_Click(object sender, RoutedEventArgs e) => App.Services.Buds.RunFitTest();

    void BudsOption_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Tag carries the option row id; the value is rounded to an integer before it is sent.
        if (!_ready || sender is not Slider { Tag: string rowId } slider || !IsUserEditing(slider)) return;
        App.Services.Buds.SetOption(rowId, (int)Math.Round(e.NewValue));
    }

    /// <summary>
    /// True only while the slider has keyboard focus or mouse or stylus capture, which value
    /// changes made in code don't produce.
    /// </summary>
    static bool IsUserEditing(Slider slider)
    {
        return slider.IsKeyboardFocusWithin || slider.IsMouseCaptureWithin || slider.IsStylusCaptureWithin;
    }
}
