/*
 * Describes one USB headset model to the device layer and models the readings taken from it. A
 * connected device is identified by scoring its name against the profile's name and aliases. The
 * profile's settings decide which toggles, auto-off choices, equalizer presets and capabilities it
 * reports. The With methods return new profiles instead of changing this one, so an instance keeps
 * its battery readiness and settings. Request results are partial readings that Merge folds
 * together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using EncoDeck.Core.Capabilities;
using EncoDeck.Core.Devices;
using EncoDeck.Core.Profiles;
using EncoDeck.Core.State;
namespace EncoDeck.Protocol.Brands.Usb;

public sealed class UsbHeadsetProfile(string brand, string model, string name, string[] aliases, bool batteryReady = false, IReadOnlyCollection<RazerPaSetting>? settings = null) : IDeviceProfile {
  public string ModelId => brand + "-usb-" + model;
  public string DisplayName => name;
  public string ImageKey => ModelId;
  public DeviceForm Form => DeviceForm.Headphones;

  public UsbHeadsetProfile WithBattery(bool ready) => new(brand, model, name, aliases, ready, settings);

  public IReadOnlyCollection<RazerPaSetting> Settings { get; } = settings ?? Array.Empty<RazerPaSetting>();

  /// <summary>
  /// Duplicates are dropped and the rest are sorted, so the same confirmed settings given in any
  /// order produce an equal list.
  /// </summary>
  public UsbHeadsetProfile WithSettings(IEnumerable<RazerPaSetting> confirmed) =>
    new(brand, model, name, aliases, batteryReady, confirmed.Distinct().Order().ToArray());

  public bool Offers(RazerPaSetting setting) => Settings.Contains(setting);

  public IReadOnlyList<DeviceToggle> Toggles =>
    Offers(RazerPaSetting.DoNotDisturb) ? [DeviceToggle.DoNotDisturb] : Array.Empty<DeviceToggle>();

  public IReadOnlyList<int> AutoPowerOffMinutes =>
    Offers(RazerPaSetting.AutoPowerOff) ? BarracudaXSettingValues.AutoOffMinutes : Array.Empty<int>();

  public IDeviceCapabilities Capabilities {
    get {
      var builder = DeviceCapabilities.CreateBuilder().Set(DeviceCapability.BatteryLevel, batteryReady ? CapabilitySupport.Supported : CapabilitySupport.Unsupported, "Read-only standard HID percentage, or a documented query gated by exact receiver VID/PID and HID collection. No lighting or firmware writes.");
      if (Offers(RazerPaSetting.Equalizer)) builder.Set(DeviceCapability.Equalizer, CapabilitySupport.Supported, "Barracuda X preset register 13, written only with read-back confirmation.");
      // Custom bands are reported only together with presets, so CustomEq on its own adds no
      // capability.
      if (Offers(RazerPaSetting.Equalizer) && Offers(RazerPaSetting.CustomEqualizer)) builder.Set(DeviceCapability.CustomEqualizer, CapabilitySupport.Supported, "Barracuda X ten-band register 15, written only with read-back confirmation.");
      return builder.Build();
    }
  }

  public IReadOnlyList<NoiseControlOption> NoiseControlOptions => Array.Empty<NoiseControlOption>();

  public IReadOnlyList<EqualizerPreset> EqualizerPresets =>
    Offers(RazerPaSetting.Equalizer) ? BarracudaXSettingValues.EqualizerPresets(Offers(RazerPaSetting.CustomEqualizer)) : Array.Empty<EqualizerPreset>();

  public IReadOnlyList<Guid> ControlServiceUuids => Array.Empty<Guid>();

  /// <summary>
  /// Only USB HID devices score. The name and each alias must appear as a whole word, where a space
  /// may match an underscore, a hyphen or nothing. The match must not be followed by a variant word
  /// such as Pro. A hit scores 110 plus the length of the matched name, so the longest match wins.
  /// For example, "Barracuda X" scores 121 in "Barracuda_X", while "Barracuda X Pro" gets no score
  /// from that name.
  /// </summary>
  public int MatchScore(DeviceIdentity identity) {
    if (identity.Transport != DeviceTransport.Usb) return 0;
    return new[] { name }.Concat(aliases)
      .Where(n => Regex.IsMatch(identity.Name, "(?<![\\p{L}\\p{N}])" + Regex.Escape(n).Replace("\\ ", "[\\s_-]*") + "(?![\\p{L}\\p{N}])(?![\\s_-]+(?:Pro|Max|Plus|X|Chroma|Turbo|Lite|Ultra|HyperSpeed)\\b)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
      .Select(n => 110 + n.Length)
      .DefaultIfEmpty(0)
      .Max();
  }
}

public readonly record struct UsbHeadsetReading(int? Level = null, bool? IsCharging = null, bool? IsConnected = null) {
  public bool IsEmpty => !Level.HasValue && !IsCharging.HasValue && !IsConnected.HasValue;

  /// <summary>
  /// A value present in next wins, and a null keeps the earlier value. For example, a level of 80
  /// merged with a charging-only reading keeps 80 and adds the charging state.
  /// </summary>
  public UsbHeadsetReading Merge(UsbHeadsetReading next) =>
    new(next.Level ?? Level, next.IsCharging ?? IsCharging, next.IsConnected ?? IsConnected);
}

public sealed record UsbRequest(byte[] Report, Func<byte[], UsbHeadsetReading?> Parse, int Attempts = 1, int WindowMs = 1000);
