/*
 * Keeps a live list of USB headsets by watching audio render endpoints and checking each one's
 * device container against the known headset profiles. Every watcher event records the endpoint
 * under a new revision and starts a background check. The check stores its result only if that
 * revision is still current, so a slow or superseded check cannot overwrite newer state.
 * IsEnumerated turns true once the initial enumeration has finished and every check started so far
 * has completed.
 */
using EncoDeck.Bluetooth.Discovery;
using EncoDeck.Core.Devices;
using EncoDeck.Core.Privacy;
using EncoDeck.Protocol.Brands.Usb;
using Windows.Devices.Enumeration;

namespace EncoDeck.Bluetooth.Usb;

/// <summary>
/// Watches audio render endpoints. An endpoint is kept when the hardware ids of
/// its device container include USB ids and the device matches a known headset
/// profile. Endpoints that share a container are reported once.
/// </summary>
public sealed class UsbHeadsetWatcher : IDisposable
{
	/// <summary>
	/// VerifyAsync reads this property from each endpoint to find the physical device, and
	/// Container reports the value it stored.
	/// </summary>
	internal const string ContainerKey = "System.Devices.ContainerId";
	private readonly object _gate = new();
	private readonly Dictionary<string, DeviceInformation> _endpoints = [];
	private readonly Dictionary<string, PairedDevice> _devices = [];
	private readonly Dictionary<string, Guid> _containers = [];
	/// <summary>
	/// Latest revision per endpoint, taken from the shared counter _revision. A check compares its
	/// own revision with this entry before storing anything, and an entry removed by Removed also
	/// drops the result.
	/// </summary>
	private readonly Dictionary<string, long> _revisions = [];
	private readonly CancellationTokenSource _stop = new();
	private long _revision;
	/// <summary>
	/// Number of checks still running. Added and Updated increment it before starting a check, and
	/// VerifyFinished decrements it in the check's finally block, so every start is matched by
	/// exactly one decrement.
	/// </summary>
	private int _pending;
	private bool _completed;
	private DeviceWatcher? _watcher;

	/// <summary>
	/// Reports one device per container, the one whose endpoint id sorts first by ordinal order.
	/// For example, endpoints "B" and "A" in the same container yield only the device stored under
	/// "A".
	/// </summary>
	public IReadOnlyList<PairedDevice> Devices { get { lock (_gate) return [.. _devices.GroupBy(d => _containers[d.Key]).Select(g => g.OrderBy(d => d.Key, StringComparer.Ordinal).First().Value)]; } }
	public bool IsEnumerated { get; private set; }
	public event EventHandler? Changed;

	public Guid? Container(string id)
	{
		lock (_gate) return !_containers.TryGetValue(id, out var c) ? null : c;
	}

	public void Start()
	{
		if (_watcher is not null) return;
		_watcher = DeviceInformation.CreateWatcher(
			"System.Devices.InterfaceClassGuid:=\"{e6327cad-dcec-4949-ae8a-991e976a79d2}\"",
			[ContainerKey], DeviceInformationKind.DeviceInterface);
		_watcher.Added += Added;
		_watcher.Updated += Updated;
		_watcher.Removed += Removed;
		_watcher.EnumerationCompleted += Completed;
		_watcher.Start();
	}

	private void Added(DeviceWatcher sender, DeviceInformation info)
	{
		long revision;
		// The check is not awaited, so the watcher callback returns without waiting for the
		// container query.
		lock (_gate) { _endpoints[info.Id] = info; revision = _revisions[info.Id] = ++_revision; _pending++; }
		VerifyAsync(info, revision);
	}

	private void Updated(DeviceWatcher sender, DeviceInformationUpdate update)
	{
		DeviceInformation? info;
		long revision;
		lock (_gate)
		{
			_endpoints.TryGetValue(update.Id, out info);
			info?.Update(update);
			// The revision is bumped even for an endpoint that was never added, but a check starts
			// only when an endpoint record exists to update.
			revision = _revisions[update.Id] = ++_revision;
			if (info is not null) _pending++;
		}
		if (info is not null) VerifyAsync(info, revision);
	}

	private void Removed(DeviceWatcher sender, DeviceInformationUpdate update)
	{
		lock (_gate) { _endpoints.Remove(update.Id); _devices.Remove(update.Id); _containers.Remove(update.Id); _revisions.Remove(update.Id); }
		Changed?.Invoke(this, EventArgs.Empty);
	}

	private void Completed(DeviceWatcher sender, object args)
	{
		lock (_gate) { _completed = true; if (_pending == 0) IsEnumerated = true; }
		Changed?.Invoke(this, EventArgs.Empty);
	}

	private void VerifyFinished()
	{
		bool ready;
		// Only the last check to finish after enumeration completes sets the flag and raises
		// Changed. If Completed already found nothing pending, neither step happens again here.
		lock (_gate) { _pending--; ready = _completed && _pending == 0 && !IsEnumerated; if (ready) IsEnumerated = true; }
		if (ready) Changed?.Invoke(this, EventArgs.Empty);
	}

	private async Task VerifyAsync(DeviceInformation info, long revision)
	{
		try
		{
			var identity = new DeviceIdentity(info.Id, info.Name, new BluetoothAddress(0)) { Transport = DeviceTransport.Usb };
			var named = UsbHeadsetProfiles.Create().Any(p => p.MatchScore(identity) > 0);
			var matched = false;
			Guid container = default;
			if (info.IsEnabled
				&& info.Properties.TryGetValue(ContainerKey, out var raw)
				&& raw is Guid id
				&& id != Guid.Empty)
			{
				container = id;
				// Lists every device node in the same container, because the USB hardware ids
				// belong to the parent device and not to the audio endpoint.
				var siblings = await DeviceInformation.FindAllAsync($"System.Devices.ContainerId:=\"{{{container}}}\"",
					["System.Devices.HardwareIds"], DeviceInformationKind.Device).AsTask(_stop.Token).ConfigureAwait(false);
				var hardware = siblings.SelectMany(m => m.Properties.TryGetValue("System.Devices.HardwareIds", out var v) && v is string[] ids ? ids : []).ToArray();
				if (UsbHeadsetProfiles.MatchHardware(hardware) is { } match)
				{
					identity = identity with { Name = match.DisplayName };
					named = true;
				}
				// A name match alone is not enough: some node in the container must also carry a
				// USB vendor hardware id. A disabled endpoint, or one without a container, stays
				// unmatched and is dropped.
				matched = named && hardware.Any(h => h.StartsWith("USB\\VID_", StringComparison.OrdinalIgnoreCase));
			}

			lock (_gate)
			{
				// The result is discarded if disposal has begun, the endpoint has been removed, or
				// a newer event has replaced this revision.
				if (_stop.IsCancellationRequested || !_revisions.TryGetValue(info.Id, out var current) || current != revision) return;
				bool changed;
				if (matched) { changed = !_devices.TryGetValue(info.Id, out var old) || old.Identity != identity || _containers[info.Id] != container; _devices[info.Id] = new(identity, true, null); _containers[info.Id] = container; }
				else { changed = _devices.Remove(info.Id); _containers.Remove(info.Id); }
				if (!changed) return;
			}
			Changed?.Invoke(this, EventArgs.Empty);
		}
		catch (Exception ex) when (ex is not OutOfMemoryException) { }
		finally { VerifyFinished(); }
	}

	public void Dispose()
	{
		// Cancelling first aborts pending container queries and makes any check that finishes
		// later discard its result.
		_stop.Cancel();
		if (_watcher is { } w)
		{
			w.Added -= Added; w.Updated -= Updated; w.Removed -= Removed; w.EnumerationCompleted -= Completed;
			if (w.Status is DeviceWatcherStatus.Started or DeviceWatcherStatus.EnumerationCompleted) w.Stop();
		}
	}
}
