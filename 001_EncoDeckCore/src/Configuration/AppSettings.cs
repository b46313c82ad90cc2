/*
 * Holds the app's user preferences as one immutable record whose init-only properties each carry a
 * default, so a fresh instance is usable as it stands. Values change through `with` copies rather
 * than mutation. Normalize is the repair step: it returns a new copy with nullable switches filled
 * in, numbers clamped, undefined enum values replaced and unusable window bounds dropped, while
 * members it does not list pass through unchanged.
 */
using System;
using System.Collections.Generic;

namespace EncoDeck.Core.Configuration;

/// <summary>
/// User-facing settings. Every member has a default; <see cref="Normalize"/> repairs out-of-range values.
/// </summary>
public sealed record AppSettings
{
    /// <summary>
    /// Stamped on new instances through SchemaVersion's initializer; Normalize leaves SchemaVersion
    /// as it was read.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    public bool StartWithWindows { get; init; }
    public bool KeepRunningInTray { get; init; } = true;

    /// <summary>Open the panel with its bottom edge above the taskbar (so it never hides behind it).</summary>
    public bool? ShowAboveQuickSettings { get; init; } = true;

    /// <summary>Dismiss the quick-settings panel when the Bluetooth radio turns off.</summary>
    public bool? HideQuickSettingsPanelWhenBluetoothOff { get; init; } = true;

    /// <summary>Quick-settings panel chrome theme.</summary>
    public AppTheme QuickSettingsPanelTheme { get; init; } = AppTheme.FollowApp;

    public bool ShowConnectionPopup { get; init; } = true;
    /// <summary>
    /// Normalize clamps this to 1.5–30 seconds, so 0.5 becomes 1.5 and 45 becomes 30.
    /// </summary>
    public double PopupDurationSeconds { get; init; } = 4.0;
    public PopupPosition PopupPosition { get; init; } = PopupPosition.BottomRight;

    /// <summary>Popup size, clamped to 0.6–1.6 by <see cref="Normalize"/>; defaults to regular size.</summary>
    public double PopupScale { get; init; } = 1.0;

    public bool SuppressPopupWhenFullscreen { get; init; } = true;
    public bool LowBatteryNotification { get; init; } = true;
    /// <summary>
    /// Battery percentage that triggers the alert; Normalize clamps it to 5–50, so 3 becomes 5 and
    /// 80 becomes 50.
    /// </summary>
    public int LowBatteryThreshold { get; init; } = 20;
    public bool EnableExperimentalFeatures { get; init; }
    public bool RawProtocolLogging { get; init; }
    public AppTheme Theme { get; init; } = AppTheme.System;
    /// <summary>
    /// Normalize does not check this string, so any value passes through.
    /// </summary>
    public string Language { get; init; } = "system";
    public string? PreferredDeviceId { get; init; }
    /// <summary>Devices deliberately disconnected by the user. They can be manually reconnected,
    /// but automatic connection recovery no longer targets them until their name is redetected.</summary>
    public IReadOnlyList<string> DisconnectedDeviceIds { get; init; } = [];
    /// <summary>
    /// Normalize turns null into true, matching this default; the other nullable switches follow
    /// the same rule.
    /// </summary>
    public bool? AutoCheckUpdates { get; init; } = true;
    public bool IncludePrereleaseUpdates { get; init; }
    /// <summary>
    /// Null means no bindings and stays null; otherwise Normalize hands the bindings to their own
    /// Normalize.
    /// </summary>
    public HotkeyBindings? Hotkeys { get; init; }

    /// <summary>Bridge Bluetooth audio playback onto the headset's microphone (A2DP → HFP) from
    /// startup. Off by default — it only matters on specific hardware where playback has only an
    /// A2DP Sink route.</summary>
    public bool A2dpBridgeAutoStart { get; init; }

    /// <summary>Keep the headset's microphone and playback synchronized after a manual repair or a
    /// transport handoff, so Windows's stale node handoff states cannot leave one side disabled
    /// without command timeouts. When off, only explicit repair/control actions adjust playback.</summary>
    public bool LeAudioSyncGuard { get; init; } = true;

    /// <summary>Show the mic's audio-transport Off/Auto/On switch (the HFP call-audio control).
    /// It is a single setting board-wide, so it stays in advanced Settings, not the panel. On by default.</summary>
    public bool? ShowAudioTransportSwitch { get; init; } = true;

    /// <summary>Last main-window outer bounds (physical pixels, desktop coords). Null until the user has moved or
    /// resized the window once; first run / after a monitor/DPI change falls back to an auto-centered default.</summary>
    public WindowBounds? MainWindowBounds { get; init; }

    /// <summary>
    /// Returns a copy with missing values defaulted, numeric values clamped, and undefined enum values
    /// (from a hand-edited or future file) replaced by defaults.
    /// </summary>
    public AppSettings Normalize()
    {
        // The `with` copy leaves this instance untouched and carries over unlisted members such as
        // Language and DisconnectedDeviceIds. Bounds with a zero or negative width or height
        // become null. PopupScale resets NaN, infinity and non-positive values to 1.0 before
        // clamping, so 2.0 becomes 1.6 and 0.3 becomes 0.6. An enum value matching no declared
        // member falls back to System for the panel theme and BottomRight for the popup
        // position.
        return this with
        {
            MainWindowBounds = MainWindowBounds is { Width: > 0, Height: > 0 } ? MainWindowBounds : null,
            Hotkeys = Hotkeys?.Normalize(),
            AutoCheckUpdates = AutoCheckUpdates ?? true,
            PopupDurationSeconds = Math.Clamp(PopupDurationSeconds, 1.5, 30.0),
            PopupScale = double.IsFinite(PopupScale) && PopupScale > 0 ? Math.Clamp(PopupScale, 0.6, 1.6) : 1.0,
            ShowAboveQuickSettings = ShowAboveQuickSettings ?? true,
            ShowAudioTransportSwitch = ShowAudioTransportSwitch ?? true,
            HideQuickSettingsPanelWhenBluetoothOff = HideQuickSettingsPanelWhenBluetoothOff ?? true,
            QuickSettingsPanelTheme = Enum.IsDefined(QuickSettingsPanelTheme) ? QuickSettingsPanelTheme : AppTheme.System,
            PopupPosition = Enum.IsDefined(PopupPosition) ? PopupPosition : PopupPosition.BottomRight,
            LowBatteryThreshold = Math.Clamp(LowBatteryThreshold, 5, 50),
        };
    }
}
