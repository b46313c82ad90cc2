/*
 * Exposes the state of a pair of wireless earbuds to WPF bindings and sends the user's commands to
 * them through a device manager. State changes, changes to the known-device list and link-up
 * events all go to QueueRefresh. QueueRefresh runs RefreshCore on the dispatcher thread, which
 * rebuilds or updates the bindable collections, fires low-battery and connection events, and then
 * raises a blanket PropertyChanged. Commands are fire-and-forget calls on the manager, gated on a
 * connected control channel. Connection actions go through one busy-guarded wrapper that also
 * records a failure message. The preferred device and the user-disconnected set are kept in the
 * shared settings and saved on every change.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.ComponentModel;
using EncoDeck.Core.Capabilities;
using EncoDeck.Core.Commands;
using EncoDeck.Core.Devices;
using EncoDeck.Core.State;
using EncoDeck.Bluetooth;
using EncoDeck.Bluetooth.Rfcomm;
using EncoDeck.Protocol.Brands;
using EncoDeck.Protocol.Transport;
using System.Globalization;
using WinIsland.Models;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Logging;

namespace WinIsland.Services;

public sealed class BudsService : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Maps label and description keys from device options to display text; keys missing from this
    /// table are shown as the raw key by LocalizeOptionText, and the {0} entries are filled by
    /// LocalizeChoice.
    /// </summary>
    private static readonly Dictionary<string, string> OptionText = new(StringComparer.Ordinal)
    {
        ["AutoOff_Title"] = "自动关机",
        ["AutoOff_Off"] = "关闭",
        ["AutoOff_WhenRemoved"] = "摘下时关闭",
        ["AutoOff_Minutes"] = "{0} 分钟后",
        ["AutoOff_IdleDescription"] = "耳机闲置达到所选时长后自动关机",
        ["PowerOff_Timer"] = "定时关机",
        ["PowerOff_Timer_Description"] = "到达所选时间后自动关闭耳机",
        ["SonyOption_AmbientLevel"] = "环境声级别",
        ["SonyOption_Unknown"] = "未知（0x{0}）",
        ["SonyKey_Left"] = "左耳触控",
        ["SonyKey_Right"] = "右耳触控",
        ["SonyKey_Custom"] = "自定义按键",
        ["SonyKey_NcAmbient"] = "降噪 / 环境声按键",
        ["SonyKey_Other"] = "可分配按键",
        ["SonyPreset_00"] = "环境声控制",
        ["SonyPreset_10"] = "音量控制",
        ["SonyPreset_20"] = "播放控制",
        ["SonyPreset_21"] = "曲目控制",
        ["SonyPreset_30"] = "语音助手",
        ["SonyPreset_31"] = "Google 助理",
        ["SonyPreset_32"] = "Amazon Alexa",
        ["SonyPreset_35"] = "环境声控制 / 快速访问",
        ["SonyPreset_36"] = "快速访问",
        ["SonyPreset_45"] = "环境声控制（麦克风）",
        ["SonyPreset_46"] = "聆听模式 / 快速访问",
        ["SonyPreset_47"] = "环境声控制 / 聆听模式",
        ["SonyPreset_FF"] = "无功能",
    };

    /// <summary>
    /// Keeps the device manager's user-disconnected set in settings so it survives restarts; the
    /// manager may call it off the UI thread, so every access to the settings list takes the same
    /// lock.
    /// </summary>
    private sealed class PersistedDisconnectedDevices : IUserDisconnectedDevices
    {
        private readonly SettingsService _settings;
        private readonly object _gate = new();

        public PersistedDisconnectedDevices(SettingsService settings) => _settings = settings;

        public bool Contains(string deviceId)
        {
            // A null list counts as empty, so the method returns false before anything has been
            // stored.
            lock (_gate) return _settings.Current.BudsDisconnectedDeviceIds?.Any(id => string.Equals(id, deviceId, StringComparison.Ordinal)) == true;
        }

        public void Set(string deviceId, bool disconnected)
        {
            lock (_gate)
            {
                // Creates the list on first use, so Contains and later calls see the same
                // instance.
                var list = _settings.Current.BudsDisconnectedDeviceIds ??= [];
                int index = list.FindIndex(id => string.Equals(id, deviceId, StringComparison.Ordinal));
                // Saves only when membership actually changes, so repeated Set calls with the same
                // value cost no disk writes.
                if (disconnected)
                {
                    if (index < 0)
                    {
                        list.Add(deviceId);
                        _settings.Save();
                    }
                }
                else if (index >= 0)
                {
                    list.RemoveAt(index);
                    _settings.Save();
                }
            }
        }
    }

    /// <summary>
    /// Captured in the constructor and used by CheckAccess to decide whether a refresh can run
    /// inline, so the service must be built on the UI thread.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    private readonly SettingsService _settings;
    private readonly DeviceStateStore _store = new();
    private readonly DeviceManager _manager;
    /// <summary>
    /// The three handlers are kept in fields so that Dispose can unsubscribe the exact delegate
    /// instances it subscribed.
    /// </summary>
    private readonly EventHandler<DeviceStateChangedEventArgs> _stateChangedHandler;
    private readonly EventHandler _knownDevicesChangedHandler;
    private readonly EventHandler<DeviceIdentity> _linkConnectedHandler;
    private readonly CancellationTokenSource _lifetime = new();
    private bool _started;
    private bool _disposed;
    /// <summary>
    /// Coalesces refreshes requested from background threads: while one dispatch is pending,
    /// further requests are dropped, because that dispatch will read the latest state anyway.
    /// </summary>
    private bool _refreshQueued;
    /// <summary>
    /// Per-side latches so a low-battery warning fires once per drop, not on every refresh.
    /// </summary>
    private bool _leftLowAlerted;
    private bool _rightLowAlerted;
    /// <summary>
    /// Null until the first refresh, so the starting connection state sets a baseline instead of
    /// raising ConnectionChanged.
    /// </summary>
    private bool? _lastLinkUp;
    /// <summary>
    /// Set while RunConnectionActionAsync is running; it blocks overlapping connect, disconnect and
    /// select operations and disables the connection button.
    /// </summary>
    private bool _connectionBusy;
    private string? _connectionMessage;

    public ObservableCollection<BudsEqualizerOption> EqualizerOptions { get; } = [];
    public ObservableCollection<BudsDeviceOption> Devices { get; } = [];
    public ObservableCollection<BudsOptionRow> Options { get; } = [];

    public BudsService(SettingsService settings)
    {
        _settings = settings;
        _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        EncoDeck.Bluetooth.LeAudio.LeAudioOnlyDevices.Configure(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WinIsland", "le-audio-devices.json"));
        var registry = new EncoDeck.Core.Profiles.DeviceProfileRegistry(BuiltInProfiles.Create());
        // The preferred-device lambda reads settings on each call, so a preference saved later
        // takes effect without rebuilding the manager.
        _manager = new DeviceManager(
            registry,
            _store,
            new RfcommChannelConnector(registry),
            () => _settings.Current.PreferredBudsDeviceId,
            () => false,
            NullLoggerFactory.Instance,
            disconnected: new PersistedDisconnectedDevices(settings));
        // All three sources just schedule a refresh; RefreshCore re-reads the whole state, so the
        // event arguments are not needed.
        _stateChangedHandler = (_, _) => QueueRefresh();
        _knownDevicesChangedHandler = (_, _) => QueueRefresh();
        _linkConnectedHandler = (_, _) => QueueRefresh();
        _store.StateChanged += _stateChangedHandler;
        _manager.KnownDevicesChanged += _knownDevicesChangedHandler;
        _manager.ActiveDeviceLinkConnected += _linkConnectedHandler;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action<bool, string>? ConnectionChanged;
    public event Action<string, int>? LowBattery;

    /// <summary>
    /// Idempotent and does nothing after Dispose; the auto-connect task is not awaited, so Start
    /// returns at once while enumeration is polled in the background.
    /// </summary>
    public void Start()
    {
        if (_started || _disposed)
            return;
        _started = true;
        _manager.Start();
        _ = AutoConnectPreferredAsync();
    }
    private DeviceState State => _store.Current;
    private EncoDeck.Core.Profiles.IDeviceProfile? Profile => State.Profile;
    /// <summary>
    /// True when there is an active device or any known paired device, even if none is connected.
    /// </summary>
    public bool HasDevice => State.Device != null || _manager.KnownDevices.Count > 0;
    public bool IsConnected => State.Connection == DeviceConnectionState.ControlReady;
    public bool IsLinkUp => State.Connection.IsLinkUp();
    public bool SupportsConnectionActions => State.Device is { Transport: DeviceTransport.Bluetooth };
    /// <summary>
    /// The button is disabled while this service is busy or while the manager is already moving
    /// through a connecting state, so a second request cannot race the first.
    /// </summary>
    public bool CanUseConnectionActions => SupportsConnectionActions
                                           && !_connectionBusy
                                           && State.Connection is not (DeviceConnectionState.AudioConnected
                                               or DeviceConnectionState.ControlConnecting
                                               or DeviceConnectionState.Reconnecting);
    public bool IsConnectionBusy => _connectionBusy;
    /// <summary>
    /// Chooses the label that matches what ToggleConnectionAsync will do in the current state;
    /// states not listed fall back to the raw link status.
    /// </summary>
    public string ConnectionActionText
    {
        get
        {
            if (_connectionBusy)
                return "处理中…";
            return State.Connection switch
            {
                DeviceConnectionState.ControlReady => "断开连接",
                DeviceConnectionState.ControlUnavailable => "重新连接",
                DeviceConnectionState.AudioConnected or DeviceConnectionState.ControlConnecting
                    or DeviceConnectionState.Reconnecting => "连接中…",
                DeviceConnectionState.PairedNotConnected or DeviceConnectionState.Disconnected or DeviceConnectionState.DisconnectedByUser
                    => "连接耳机",
                _ => IsLinkUp ? "断开连接" : "连接耳机",
            };
        }
    }
    /// <summary>
    /// Only classic Bluetooth devices can be preferred, because auto-connect and the connection
    /// actions handle only that transport.
    /// </summary>
    public bool IsPreferredDevice => State.Device is { Transport: DeviceTransport.Bluetooth }
        && string.Equals(_settings.Current.PreferredBudsDeviceId, State.Device.DeviceId, StringComparison.Ordinal);
    public bool CanSetPreferredDevice => State.Device is { Transport: DeviceTransport.Bluetooth } && !IsPreferredDevice;
    public string PreferredButtonText => IsPreferredDevice ? "已设为首选" : "设为首选";
    public string DeviceName
    {
        get
        {
            // Falls back from the reported name to the profile's display name and then to a
            // generic label, so the header is never blank.
            string? name = State.Device?.Name;
            if (string.IsNullOrWhiteSpace(name))
                name = Profile?.DisplayName;
            return string.IsNullOrWhiteSpace(name) ? "耳机" : name;
        }
    }
    /// <summary>
    /// X6 pads the product id to six hex digits, e.g. 4660 shows as 001234; without an id it shows
    /// the profile name or an unrecognised-model label.
    /// </summary>
    public string ProductIdText => State.ProductId is { } pid ? $"产品 ID {pid:X6}" : Profile?.DisplayName ?? "未识别型号";
    public string StatusText
    {
        get
        {
            // Maps each connection state to a status line; Connected and the USB earbuds state
            // also show the battery summary.
            string status = !HasDevice ? "未找到已配对的耳机" : State.Connection switch
            {
                DeviceConnectionState.PairedNotConnected => "已配对，等待连接",
                DeviceConnectionState.AudioConnected => "已连接，正在打开控制通道…",
                DeviceConnectionState.ControlConnecting => "正在连接控制通道…",
                DeviceConnectionState.ControlReady => "已连接 · " + DetailText,
                DeviceConnectionState.ControlUnavailable => "控制通道不可用",
                DeviceConnectionState.Reconnecting => "连接丢失，正在重连…",
                DeviceConnectionState.Disconnected => "已断开",
                DeviceConnectionState.DisconnectedByUser => "已在应用中断开",
                DeviceConnectionState.UsbReceiverConnected => "USB 接收器已连接",
                DeviceConnectionState.UsbHeadsetConnected => "USB 耳机已连接 · " + DetailText,
                _ => "等待系统蓝牙连接",
            };
            // Any failure text from the last connection action is appended until the next action
            // clears it.
            if (!string.IsNullOrWhiteSpace(_connectionMessage))
                status += " · " + _connectionMessage;
            return status;
        }
    }

    /// <summary>
    /// Each side is nullable: a missing reading shows as "--" through FormatBattery and is skipped
    /// by CompactText.
    /// </summary>
    public int? LeftBattery => State.Battery.Left?.Value.Level;
    public int? RightBattery => State.Battery.Right?.Value.Level;
    public int? CaseBattery => State.Battery.Case?.Value.Level;
    public bool LeftCharging => State.Battery.Left?.Value.IsCharging == true;
    public bool RightCharging => State.Battery.Right?.Value.IsCharging == true;
    public bool CaseCharging => State.Battery.Case?.Value.IsCharging == true;
    /// <summary>Whether a connected headset reports an earbud battery level.</summary>
    public bool HasBattery => IsConnected && (LeftBattery.HasValue || RightBattery.HasValue);
    public string LeftBatteryText => FormatBattery(LeftBattery);
    public string RightBatteryText => FormatBattery(RightBattery);
    public string CaseBatteryText => FormatBattery(CaseBattery);
    /// <summary>
    /// Shows the lower of the two earbud levels, e.g. left 80 and right 35 give "35%"; with only
    /// one side reported it uses that side; with neither it shows "--". The case is never included.
    /// </summary>
    public string CompactText => new[] { LeftBattery, RightBattery }.Where(v => v.HasValue).ToArray() is { Length: > 0 } values
        ? $"{values.Min()!.Value}%"
        : "--";
    public string DetailText => IsConnected || State.Connection == DeviceConnectionState.UsbHeadsetConnected ? $"左 {LeftBatteryText} · 右 {RightBatteryText} · 盒 {CaseBatteryText}" : "未连接";

    /// <summary>
    /// With no noise-control state reported, the mode reads as Off, so the Off button is the one
    /// selected.
    /// </summary>
    public NoiseControlMode NoiseMode => State.NoiseControl?.Value.Mode ?? NoiseControlMode.Off;
    public bool IsNoiseOff => NoiseMode == NoiseControlMode.Off;
    public bool IsNoiseCancellation => NoiseMode == NoiseControlMode.NoiseCancellation;
    public bool IsNoiseTransparency => NoiseMode == NoiseControlMode.Transparency;
    public bool IsNoiseAdaptive => NoiseMode == NoiseControlMode.Adaptive;
    public bool CanNoiseControl => HasCapability(DeviceCapability.NoiseCancellation);
    /// <summary>
    /// A mode is offered when the profile lists it with any support other than Unsupported; this
    /// checks the profile only, not whether the device is connected.
    /// </summary>
    public bool CanNoiseCancellation => Profile?.NoiseControlOptions.Any(o => o.Mode == NoiseControlMode.NoiseCancellation && o.Support != CapabilitySupport.Unsupported) == true;
    public bool CanNoiseTransparency => Profile?.NoiseControlOptions.Any(o => o.Mode == NoiseControlMode.Transparency && o.Support != CapabilitySupport.Unsupported) == true;
    public bool CanNoiseAdaptive => Profile?.NoiseControlOptions.Any(o => o.Mode == NoiseControlMode.Adaptive && o.Support != CapabilitySupport.Unsupported) == true;
    public bool HasMultipleDevices => Devices.Count > 1;
    /// <summary>
    /// Both counts are also cleared by their refresh methods when disconnected; the IsConnected
    /// check hides the sections before that refresh has run.
    /// </summary>
    public bool HasOptions => IsConnected && Options.Count > 0;
    public bool HasEqualizer => IsConnected && EqualizerOptions.Count > 0;
    public bool CanGameMode => HasCapability(DeviceCapability.GamingMode);
    public bool CanWearDetection => HasCapability(DeviceCapability.InEarDetection);
    public bool CanDualDevice => HasCapability(DeviceCapability.DualDeviceConnection);
    public bool CanFindEarbuds => HasCapability(DeviceCapability.FindMyEarbuds);
    public bool CanFitTest => HasCapability(DeviceCapability.FitTest);
    public bool CanSpatialAudioModes => HasCapability(DeviceCapability.SpatialAudio);
    /// <summary>
    /// Hidden when the device has full spatial audio modes, so only one spatial control is shown.
    /// </summary>
    public bool CanSpatialSound => HasCapability(DeviceCapability.SpatialAudio) && !CanSpatialAudioModes;
    /// <summary>
    /// Toggle-backed properties read false when the device has not reported the toggle, because the
    /// lookup then returns null.
    /// </summary>
    public bool SpatialSound { get => Toggle(DeviceToggle.SpatialAudio) == true; set => SetToggle(DeviceToggle.SpatialAudio, value); }
    public SpatialAudioMode SpatialAudioMode => State.Spatial?.Value ?? SpatialAudioMode.Off;
    public bool IsSpatialAudioOff => SpatialAudioMode == SpatialAudioMode.Off;
    public bool IsSpatialAudioFixed => SpatialAudioMode == SpatialAudioMode.Fixed;
    public bool IsSpatialAudioHeadTracking => SpatialAudioMode == SpatialAudioMode.HeadTracking;
    public bool GameMode { get => Toggle(DeviceToggle.GamingMode) == true; set => SetToggle(DeviceToggle.GamingMode, value); }
    public bool WearDetection { get => Toggle(DeviceToggle.InEarDetection) == true; set => SetToggle(DeviceToggle.InEarDetection, value); }
    public bool DualDevice { get => Toggle(DeviceToggle.DualDeviceConnection) == true; set => SetToggle(DeviceToggle.DualDeviceConnection, value); }
    public bool IsFindingEarbuds => State.IsFindingEarbuds;
    public string FindEarbudsText => IsFindingEarbuds ? "停止响铃" : "查找耳机";
    public bool IsFitTestRunning => State.IsFitTestRunning;
    public string FitTestButtonText => IsFitTestRunning ? "检测中…" : "贴合度检测";
    public bool HasFitTestResult => State.FitTest is not null;

    /// <summary>
    /// Empty until a fit test has produced a result; each ear's quality is shown separately.
    /// </summary>
    public string FitTestSummary
    {
        get
        {
            var result = State.FitTest;
            return result is null
                ? string.Empty
                : "贴合度：左耳 " + FitText(result.Left) + " · 右耳 " + FitText(result.Right);
        }
    }

    /// <summary>
    /// Each setter sends the command without awaiting it and queues a refresh; the shown value
    /// changes when the device's state update reaches the store.
    /// </summary>
    public void SetNoiseControl(NoiseControlMode mode)
    {
        if (!IsConnected)
            return;
        _ = _manager.SetNoiseControlAsync(new NoiseControlState(mode));
        QueueRefresh();
    }

    public void SetEqualizer(string presetId)
    {
        if (!IsConnected || string.IsNullOrWhiteSpace(presetId))
            return;
        _ = _manager.SetEqualizerPresetAsync(presetId);
        QueueRefresh();
    }

    public void SetSpatialAudio(SpatialAudioMode mode)
    {
        if (!IsConnected)
            return;
        _ = _manager.SetSpatialAudioAsync(mode);
        QueueRefresh();
    }

    /// <summary>
    /// Returns without doing anything unless connected and the id is non-blank; the value is passed
    /// to the manager unchecked against the option's range or choices.
    /// </summary>
    public void SetOption(string id, int value)
    {
        if (!IsConnected || string.IsNullOrWhiteSpace(id))
            return;
        _ = _manager.SetOptionAsync(id, value);
    }

    /// <summary>
    /// Sends the opposite of the current finding state, so the same button starts and stops the
    /// sound.
    /// </summary>
    public void ToggleFindEarbuds()
    {
        if (!IsConnected)
            return;
        _ = _manager.FindEarbudsAsync(!State.IsFindingEarbuds);
    }

    /// <summary>
    /// Returns while a test is already running, so repeated clicks start only one test.
    /// </summary>
    public void RunFitTest()
    {
        if (!IsConnected || State.IsFitTestRunning)
            return;
        _ = _manager.RunFitTestAsync();
    }

    /// <summary>
    /// Saves the device as preferred before acting, so a manual connect also becomes the
    /// auto-connect target; the action depends on the state when the lambda runs: disconnect when
    /// connected, retry when only the control channel failed, otherwise connect.
    /// </summary>
    public async Task ToggleConnectionAsync()
    {
        if (_connectionBusy || State.Device is not { Transport: DeviceTransport.Bluetooth } device)
            return;
        RememberPreferredDevice(device.DeviceId);
        // ConfigureAwait(true) resumes on the captured context, so later state changes stay on the
        // UI thread.
        await RunConnectionActionAsync(async () => State.Connection switch
        {
            DeviceConnectionState.ControlReady => await _manager.DisconnectDeviceAsync(device.DeviceId),
            DeviceConnectionState.ControlUnavailable => await RetryOrConnectAsync(device.DeviceId),
            _ => await _manager.ConnectDeviceAsync(device.DeviceId),
        }).ConfigureAwait(true);
    }

    public void SetPreferredDevice()
    {
        if (State.Device is not { Transport: DeviceTransport.Bluetooth } device)
            return;
        RememberPreferredDevice(device.DeviceId);
        QueueRefresh();
        // The device is already the current one, so there is no need to wait for enumeration
        // before trying to connect.
        if (_settings.Current.AutoConnectBuds && !State.Connection.IsLinkUp())
            _ = AutoConnectPreferredAsync(waitForEnumeration: false);
    }

    /// <summary>
    /// Selects the device first; it connects only if the option was not connected when the list was
    /// built, and otherwise reports success at once.
    /// </summary>
    public async Task SelectDeviceAsync(BudsDeviceOption option)
    {
        RememberPreferredDevice(option.Id);
        await RunConnectionActionAsync(async () =>
        {
            await _manager.SelectDeviceAsync(option.Id);
            return option.IsConnected ? CommandResult.Ok : await _manager.ConnectDeviceAsync(option.Id);
        }).ConfigureAwait(true);
    }

    /// <summary>
    /// Connects to the saved preferred classic Bluetooth device when auto-connect is on. It returns
    /// early if the feature is off, no device is saved, the service is disposed, or another
    /// connection action is running.
    /// </summary>
    public async Task AutoConnectPreferredAsync(bool waitForEnumeration = true)
    {
        if (!_settings.Current.AutoConnectBuds || _disposed || _connectionBusy)
            return;
        string? deviceId = _settings.Current.PreferredBudsDeviceId;
        if (string.IsNullOrWhiteSpace(deviceId))
            return;

        if (waitForEnumeration)
        {
            // Polls up to 12 times at 500 ms, about six seconds, for the device to show up in
            // enumeration; Dispose cancels the delay and ends the attempt.
            for (int attempt = 0; attempt < 12 && !_disposed; attempt++)
            {
                if (_manager.KnownDevices.Any(d => string.Equals(d.Identity.DeviceId, deviceId, StringComparison.Ordinal)))
                    break;
                try { await Task.Delay(500, _lifetime.Token).ConfigureAwait(true); }
                catch (OperationCanceledException) { return; }
            }
        }

        // Checks again after the wait, because settings or the connection may have changed during
        // it. It stops if the preferred device is already the active one with its link up.
        if (_disposed || !_settings.Current.AutoConnectBuds || !string.Equals(_settings.Current.PreferredBudsDeviceId, deviceId, StringComparison.Ordinal) ||
            string.Equals(State.Device?.DeviceId, deviceId, StringComparison.Ordinal) && State.Connection.IsLinkUp())
            return;
        var known = _manager.KnownDevices.FirstOrDefault(d => string.Equals(d.Identity.DeviceId, deviceId, StringComparison.Ordinal));
        // Respects a disconnect the user asked for in the app and skips transports that the
        // connection actions do not handle.
        if (known is null || known.IsDisconnectedByUser || known.Identity.Transport != DeviceTransport.Bluetooth)
            return;

        await RunConnectionActionAsync(async () =>
        {
            // A device already linked at the system level only needs selecting; only an unlinked
            // device gets a full connect.
            if (known.IsConnected)
            {
                await _manager.SelectDeviceAsync(deviceId);
                return CommandResult.Ok;
            }
            return await _manager.ConnectDeviceAsync(deviceId);
        }).ConfigureAwait(true);
    }

    /// <summary>
    /// Tries to reconnect the active device first; only NotConnected falls back to a fresh connect,
    /// and any other result, failures included, is returned as it is.
    /// </summary>
    private async Task<CommandResult> RetryOrConnectAsync(string deviceId)
    {
        var retry = await _manager.ReconnectAsync();
        return retry.Status == CommandStatus.NotConnected ? await _manager.ConnectDeviceAsync(deviceId) : retry;
    }

    /// <summary>
    /// Runs one connection action at a time. It clears the old message, refreshes so the busy label
    /// shows, turns a failed result or any exception into a status message, and always clears the
    /// busy flag at the end.
    /// </summary>
    private async Task RunConnectionActionAsync(Func<Task<CommandResult>> action)
    {
        if (_connectionBusy)
            return;
        _connectionBusy = true;
        _connectionMessage = null;
        QueueRefresh();
        try
        {
            var result = await action();
            _connectionMessage = result.IsSuccess ? null : DescribeConnectionFailure(result);
        }
        catch
        {
            _connectionMessage = "操作失败，请确认耳机已配对且在附近";
        }
        finally
        {
            _connectionBusy = false;
            QueueRefresh();
        }
    }

    /// <summary>
    /// Writes settings only when the id changes, so repeated clicks do not save again.
    /// </summary>
    private void RememberPreferredDevice(string deviceId)
    {
        if (string.Equals(_settings.Current.PreferredBudsDeviceId, deviceId, StringComparison.Ordinal))
            return;
        _settings.Current.PreferredBudsDeviceId = deviceId;
        _settings.Save();
    }

    /// <summary>
    /// Turns a failed command status into the text appended to StatusText; statuses not listed get
    /// a generic retry message.
    /// </summary>
    private static string DescribeConnectionFailure(CommandResult result) => result.Status switch
    {
        CommandStatus.Timeout => "连接超时，请重试",
        CommandStatus.TransportError => "蓝牙连接失败，请重试",
        CommandStatus.NotConnected => "未找到可连接的耳机",
        CommandStatus.Unsupported => "当前耳机不支持此操作",
        _ => "操作失败，请重试",
    };

    /// <summary>
    /// Asks the device to resend its state; does nothing while not connected.
    /// </summary>
    public void Refresh()
    {
        if (IsConnected)
            _ = _manager.RefreshAsync();
    }

    /// <summary>
    /// Every capability check needs a live control channel, so all feature controls hide on
    /// disconnect even when the profile supports them.
    /// </summary>
    private bool HasCapability(DeviceCapability capability) => IsConnected && Profile is { } profile && profile.Capabilities.IsAvailable(capability);
    private bool? Toggle(DeviceToggle toggle) => State.Toggles.TryGetValue(toggle, out var value) ? value.Value : null;
    private void SetToggle(DeviceToggle toggle, bool value)
    {
        // Skips sending when connected and the device already reports the requested value, so a
        // binding echoing the current state sends nothing.
        if (IsConnected && Toggle(toggle) == value)
            return;
        _ = _manager.SetToggleAsync(toggle, value);
        QueueRefresh();
    }

    /// <summary>
    /// On the UI thread the refresh runs at once; from another thread it is posted at Background
    /// priority, and the flag is cleared inside the callback so that the next change can schedule a
    /// new one.
    /// </summary>
    private void QueueRefresh()
    {
        if (_disposed)
            return;
        if (_dispatcher.CheckAccess()) { RefreshCore(); return; }
        if (_refreshQueued) return;
        _refreshQueued = true;
        _dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () => { _refreshQueued = false; RefreshCore(); });
    }

    /// <summary>
    /// Runs in this order so the collections and alert flags are up to date before the single
    /// empty-name PropertyChanged, which WPF treats as a change to every property.
    /// </summary>
    private void RefreshCore()
    {
        if (_disposed)
            return;
        RefreshDevices();
        RefreshEqualizerOptions();
        RefreshOptions();
        CheckLowBattery();
        UpdateConnectionNotification();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    private void RefreshOptions()
    {
        // Options are sorted by Order, then by Id with ordinal comparison, so their order stays
        // stable across refreshes.
        var options = IsConnected
            ? State.Options.Values.Select(o => o.Value).OrderBy(o => o.Order).ThenBy(o => o.Id, StringComparer.Ordinal).ToArray()
            : Array.Empty<DeviceOption>();
        // Rebuilds the rows only when the count, an id or a choice count differs; otherwise the
        // existing rows are kept and only their values change, so bound controls are not recreated
        // on every update.
        bool same = Options.Count == options.Length;
        if (same)
        {
            for (int i = 0; i < options.Length; i++)
            {
                if (!string.Equals(Options[i].Id, options[i].Id, StringComparison.Ordinal) || Options[i].Choices.Count != options[i].Choices.Count)
                {
                    same = false;
                    break;
                }
            }
        }
        if (!same)
        {
            Options.Clear();
            foreach (var option in options)
            {
                var row = new BudsOptionRow
                {
                    Id = option.Id,
                    Title = LocalizeOptionText(option.LabelKey),
                    Description = option.DescriptionKey is null ? null : LocalizeOptionText(option.DescriptionKey),
                    IsRange = option.IsRange,
                    Minimum = option.Minimum,
                    Maximum = option.Maximum,
                    Value = option.Value,
                };
                foreach (var choice in option.Choices)
                    row.Choices.Add(new BudsOptionChoice { RowId = option.Id, Value = choice.Value, Name = LocalizeChoice(choice) });
                Options.Add(row);
            }
        }

        // Runs on both paths, so a rebuilt or kept row always ends with the device's current value
        // and exactly the matching choice selected.
        foreach (var row in Options)
        {
            var option = options.FirstOrDefault(o => string.Equals(o.Id, row.Id, StringComparison.Ordinal));
            if (option is null)
                continue;
            row.Value = option.Value;
            foreach (var choice in row.Choices)
                choice.IsSelected = choice.Value == option.Value;
        }
    }

    private void RefreshDevices()
    {
        var knownDevices = _manager.KnownDevices;
        // Compares every shown field in order, including whether each device is the preferred one,
        // so changing the preference alone rebuilds the list.
        bool same = Devices.Count == knownDevices.Count;
        if (same)
        {
            for (int i = 0; i < knownDevices.Count; i++)
            {
                if (!string.Equals(Devices[i].Id, knownDevices[i].Identity.DeviceId, StringComparison.Ordinal) ||
                    !string.Equals(Devices[i].Name, knownDevices[i].Identity.Name, StringComparison.Ordinal) ||
                    Devices[i].IsConnected != knownDevices[i].IsConnected ||
                    Devices[i].IsActive != knownDevices[i].IsActive ||
                    Devices[i].IsPreferred != string.Equals(_settings.Current.PreferredBudsDeviceId, knownDevices[i].Identity.DeviceId, StringComparison.Ordinal))
                {
                    same = false;
                    break;
                }
            }
        }
        if (!same)
        {
            Devices.Clear();
            foreach (var device in knownDevices)
                Devices.Add(new BudsDeviceOption
                {
                    Id = device.Identity.DeviceId,
                    Name = device.Identity.Name,
                    IsConnected = device.IsConnected,
                    IsActive = device.IsActive,
                    IsPreferred = string.Equals(_settings.Current.PreferredBudsDeviceId, device.Identity.DeviceId, StringComparison.Ordinal),
                });
        }
    }

    private void RefreshEqualizerOptions()
    {
        var profile = IsConnected ? Profile : null;
        // Presets marked Unsupported are left out, and the list is empty while disconnected.
        var profilePresets = profile is null
            ? Array.Empty<EncoDeck.Core.Profiles.EqualizerPreset>()
            : profile.EqualizerPresets.Where(p => p.Support != CapabilitySupport.Unsupported).ToArray();
        bool same = EqualizerOptions.Count == profilePresets.Length;
        if (same)
        {
            for (int i = 0; i < profilePresets.Length; i++)
            {
                if (!string.Equals(EqualizerOptions[i].Id, profilePresets[i].Id, StringComparison.Ordinal) ||
                    !string.Equals(EqualizerOptions[i].Name, profilePresets[i].DisplayName, StringComparison.Ordinal))
                {
                    same = false;
                    break;
                }
            }
        }
        if (!same)
        {
            EqualizerOptions.Clear();
            foreach (var preset in profilePresets)
                EqualizerOptions.Add(new BudsEqualizerOption { Id = preset.Id, Name = LocalizeEqualizerName(preset.Id, preset.DisplayName) });
        }

        // Runs on every refresh; with no active preset id, no option is selected.
        string? activeId = State.Equalizer?.Value.ActivePresetId;
        foreach (var option in EqualizerOptions)
            option.IsSelected = string.Equals(option.Id, activeId, StringComparison.Ordinal);
    }

    private void UpdateConnectionNotification()
    {
        // Fires only on a change of link state after the baseline, e.g. down to up raises
        // ConnectionChanged(true, name); the name is read before posting so the event shows the
        // device that changed.
        bool up = State.Connection.IsLinkUp();
        if (_lastLinkUp is null)
        {
            _lastLinkUp = up;
            return;
        }
        if (_lastLinkUp == up)
            return;
        _lastLinkUp = up;
        string name = DeviceName;
        PostToUi(() => ConnectionChanged?.Invoke(up, name));
    }

    private void CheckLowBattery()
    {
        // Resets both latches on disconnect, so a side that is still low warns again after
        // reconnecting.
        if (!IsConnected)
        {
            _leftLowAlerted = false;
            _rightLowAlerted = false;
            return;
        }
        CheckSide(State.Battery.Left?.Value, "左耳", ref _leftLowAlerted);
        CheckSide(State.Battery.Right?.Value, "右耳", ref _rightLowAlerted);
    }

    /// <summary>
    /// Uses a hysteresis band: a level of 20 or less warns once, charging or a level above 25
    /// resets the latch, and 21 to 25 leaves it as it is. For example, 19 warns, 18 stays silent,
    /// 26 resets, and a later 20 warns again.
    /// </summary>
    private void CheckSide(BatteryReading? battery, string side, ref bool alerted)
    {
        if (battery?.Level is not { } level)
            return;
        if (battery.IsCharging == true || level > 25)
        {
            alerted = false;
            return;
        }
        if (level <= 20 && !alerted)
        {
            alerted = true;
            LowBattery?.Invoke(side, level);
        }
    }

    /// <summary>
    /// Runs the action inline on the UI thread, otherwise posts it, so subscribers are always
    /// called on the dispatcher thread.
    /// </summary>
    private void PostToUi(Action action)
    {
        if (_disposed)
            return;
        if (_dispatcher.CheckAccess()) action(); else _dispatcher.BeginInvoke(action, System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Replaces the profile's name for these preset ids; every other id keeps its profile display
    /// name.
    /// </summary>
    private static string LocalizeEqualizerName(string id, string fallback) => id switch
    {
        "eq-22" => "纯原音",
        "eq-31" => "脉冲低音",
        "eq-32" => "悠扬人声",
        _ => fallback,
    };

    private static string LocalizeOptionText(string key) => OptionText.TryGetValue(key, out var text) ? text : key;

    private static string FitText(FitQuality quality) => quality switch
    {
        FitQuality.Good => "良好",
        FitQuality.Average => "一般",
        FitQuality.Poor => "较差",
        FitQuality.Failed => "失败",
        _ => "未知",
    };

    /// <summary>
    /// Fills the {0} placeholder in the looked-up template with the choice's argument when one is
    /// present; otherwise the text is used as it is.
    /// </summary>
    private static string LocalizeChoice(DeviceOptionChoice choice)
    {
        string text = LocalizeOptionText(choice.LabelKey);
        return string.IsNullOrEmpty(choice.Argument) ? text : string.Format(CultureInfo.CurrentCulture, text, choice.Argument);
    }

    private static string FormatBattery(int? level) => level is int value ? $"{value}%" : "--";
    /// <summary>
    /// Unsubscribes before disposing the manager, so late events cannot queue refreshes. It cancels
    /// any auto-connect wait and blocks for at most two seconds on the manager's async dispose,
    /// ignoring any exception it throws.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _started = false;
        _lifetime.Cancel();
        _store.StateChanged -= _stateChangedHandler;
        _manager.KnownDevicesChanged -= _knownDevicesChangedHandler;
        _manager.ActiveDeviceLinkConnected -= _linkConnectedHandler;
        try { _manager.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(2)); } catch { }
        _lifetime.Dispose();
    }
}
