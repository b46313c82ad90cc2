/*
 * Puts media, volume and earbud toggles on one page of tiles and calls the media, audio and buds
 * services directly. More controls asks the host MainWindow for pane 10. The volume slider follows
 * the same user-driven rule as the now-playing pane.
 */
using System.Windows;
using System.Windows.Controls;

namespace WinIsland.Panes;

/// <summary>
/// 总览面板：把媒体、音频与耳机状态摆成磁贴，可跳转到更多控制页。
/// </summary>
public partial class OverviewView : UserControl
{
    private bool _ready;

    public OverviewView()
    {
        InitializeComponent();
        Loaded += (_, _) => _ready = true;
        Unloaded += (_, _) => _ready = false;
    }

    private async void PlayPause_Click(object sender, RoutedEventArgs e) => await App.Services.Media.TogglePlayPauseAsync();
    private async void Previous_Click(object sender, RoutedEventArgs e) => await App.Services.Media.PreviousAsync();
    private async void Next_Click(object sender, RoutedEventArgs e) => await App.Services.Media.NextAsync();
    private void Mute_Click(object sender, RoutedEventArgs e) => App.Services.Audio.ToggleMute();

    private void NoiseCancellation_Click(object sender, RoutedEventArgs e)
    {
        var buds = App.Services.Buds;
        // If noise cancellation is active, the click turns noise control off; from any other mode,
        // ambient included, it selects cancellation.
        buds.SetNoiseControl(buds.IsNoiseCancellation ? EncoDeck.Core.State.NoiseControlMode.Off : EncoDeck.Core.State.NoiseControlMode.NoiseCancellation);
    }

    private void Transparency_Click(object sender, RoutedEventArgs e)
    {
        var buds = App.Services.Buds;
        // The same toggle for ambient: from ambient it goes to off, and from any other mode to
        // ambient.
        buds.SetNoiseControl(buds.IsNoiseTransparency ? EncoDeck.Core.State.NoiseControlMode.Off : EncoDeck.Core.State.NoiseControlMode.Transparency);
    }

    private void GameMode_Click(object sender, RoutedEventArgs e)
    {
        var buds = App.Services.Buds;
        // Ignored while the buds report that the feature is unavailable.
        if (buds.CanGameMode) buds.GameMode = !buds.GameMode;
    }

    private void DualDevice_Click(object sender, RoutedEventArgs e)
    {
        var buds = App.Services.Buds;
        if (buds.CanDualDevice) buds.DualDevice = !buds.DualDevice;
    }

    private void MoreControls_Click(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is MainWindow window)
        {
            window.NavigateToPane(10);
        }
    }

    private void Volume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Only user interaction after Loaded reaches SetVolume, meaning keyboard focus or mouse or
        // stylus capture on the slider; changes made from code return here.
        if (!_ready || sender is not Slider { IsKeyboardFocusWithin: true } and not Slider { IsMouseCaptureWithin: true } and not Slider { IsStylusCaptureWithin: true })
        {
            return;
        }

        var audio = App.Services.Audio;
        double target = e.NewValue / 100.0;
        // Changes within 0.01 of the current volume are not sent, for example slider 50 against a
        // volume of 0.505.
        if (Math.Abs(target - audio.Volume) > 0.01) audio.SetVolume(target);
    }
}
