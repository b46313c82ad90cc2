/*
 * Forwards the playback and mute buttons to the media and audio services and runs a drag-to-seek
 * gesture over SeekHit. Pressing starts the drag and sets IsSeeking on the view model, and moving
 * only updates SeekBar locally. Only the release calls the window's SeekMediaAsync, and a seek
 * that fails shows a short hint. Volume slider changes reach the system only while the user is
 * operating the slider.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace WinIsland.Panes;

/// <summary>
/// 正在播放面板：媒体信息、进度条（可拖动跳转）、播放控制与系统音量。
/// </summary>
public partial class NowPlayingView : UserControl
{
    private bool _seeking;
    private bool _ready;
    private DispatcherTimer? _hintTimer;

    public NowPlayingView()
    {
        InitializeComponent();
        Loaded += (_, _) => _ready = true;
        Unloaded += (_, _) => _ready = false;
    }

    private MainViewModel? ViewModel => DataContext as MainViewModel;

    private async void PlayPause_Click(object sender, RoutedEventArgs e) => await App.Services.Media.TogglePlayPauseAsync();
    private async void Previous_Click(object sender, RoutedEventArgs e) => await App.Services.Media.PreviousAsync();
    private async void Next_Click(object sender, RoutedEventArgs e) => await App.Services.Media.NextAsync();
    private async void Refresh_Click(object sender, RoutedEventArgs e) => await App.Services.Media.RefreshAsync();
    private void Mute_Click(object sender, RoutedEventArgs e) => App.Services.Audio.ToggleMute();

    // —— 进度条拖动跳转 ——

    private void Seek_Down(object sender, MouseButtonEventArgs e)
    {
        var vm = ViewModel;
        if (vm == null || !vm.CanSeek) return;
        _seeking = true;
        vm.IsSeeking = true;
        // Capturing the mouse keeps move and up events coming when the pointer leaves the bar.
        SeekHit.CaptureMouse();
        UpdateSeek(e.GetPosition(SeekHit).X);
        e.Handled = true;
    }

    private void Seek_Move(object sender, MouseEventArgs e)
    {
        if (!_seeking) return;
        // If the button was released without an Up reaching this handler, the drag ends without
        // seeking.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            EndSeek();
            SeekHit.ReleaseMouseCapture();
            return;
        }
        UpdateSeek(e.GetPosition(SeekHit).X);
        e.Handled = true;
    }

    private async void Seek_Up(object sender, MouseButtonEventArgs e)
    {
        if (!_seeking) return;
        e.Handled = true;
        UpdateSeek(e.GetPosition(SeekHit).X);
        // Cleared before capture is released, so Seek_Lost, if it fires, finds no drag to end.
        _seeking = false;
        SeekHit.ReleaseMouseCapture();

        var vm = ViewModel;
        // 跳转按尽力执行：没生效就提示一句而不是静默放弃。
        var window = Window.GetWindow(this) as MainWindow;
        // Starts as true, so no hint is shown when there is no view model or window.
        bool performed = true;
        if (vm != null && window != null)
        {
            performed = await window.SeekMediaAsync(TimeSpan.FromSeconds(SeekBar.Value));
        }
        if (vm != null) vm.IsSeeking = false;
        if (!performed) ShowSeekHint();
    }

    private void Seek_Lost(object sender, MouseEventArgs e)
    {
        if (_seeking) EndSeek();
    }

    private void EndSeek()
    {
        _seeking = false;
        if (ViewModel != null) ViewModel.IsSeeking = false;
    }

    private void UpdateSeek(double x)
    {
        double width = SeekHit.ActualWidth;
        if (width <= 0 || ViewModel == null) return;
        // Clamped to the bar: width 200 and x 50 give 0.25, which with a 240-second duration sets
        // SeekBar to 60; pointer positions past either edge pin to 0 or the full duration.
        double fraction = Math.Clamp(x / width, 0d, 1d);
        SeekBar.SetCurrentValue(Slider.ValueProperty, fraction * ViewModel.MediaDuration);
    }

    private void ShowSeekHint()
    {
        SeekHint.Visibility = Visibility.Visible;
        // Stopping the earlier timer restarts the 2.5-second window on repeated failures, so an
        // older tick can't hide the new hint early.
        _hintTimer?.Stop();
        _hintTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
        _hintTimer.Tick += (_, _) =>
        {
            _hintTimer?.Stop();
            SeekHint.Visibility = Visibility.Collapsed;
        };
        _hintTimer.Start();
    }

    private void Volume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Returns unless the slider has keyboard focus or mouse or stylus capture, so values set
        // from code aren't written back as volume changes.
        if (!_ready || sender is not Slider { IsKeyboardFocusWithin: true } and not Slider { IsMouseCaptureWithin: true } and not Slider { IsStylusCaptureWithin: true })
        {
            return;
        }

        var audio = App.Services.Audio;
        double target = e.NewValue / 100.0;
        // Scales 0–100 to 0–1 and skips anything within 0.01 of the current volume: slider 50
        // against a volume of 0.505 is left alone.
        if (Math.Abs(target - audio.Volume) > 0.01) audio.SetVolume(target);
    }
}
