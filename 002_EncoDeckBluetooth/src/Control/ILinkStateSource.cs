/*
 * What the control-channel supervisor needs to know about a device's radio link: whether it is up,
 * and when that changes. The LE Audio members have default bodies (no LE link, nothing raised), so
 * a source that knows nothing of LE Audio implements only the first three members.
 */
using EncoDeck.Core.State;

namespace EncoDeck.Bluetooth.Control;

public interface ILinkStateSource : IDisposable
{
    bool IsConnected { get; }

    /// <summary>Raised with the new value each time IsConnected changes.</summary>
    event EventHandler<bool>? ConnectionChanged;

    /// <summary>True when the link is carried by the companion bridge and not by Windows.</summary>
    bool IsViaBridge => false;

    /// <summary>True while the earbuds themselves are the active LE Audio output.</summary>
    bool IsLeAudio => false;

    /// <summary>True when LE identities are bonded for the device.</summary>
    bool IsLeAudioBonded => false;

    /// <summary>Per-earbud LE link state, or null when the source does not track LE links.</summary>
    LeAudioLinkState? LeAudioLinks => null;

    /// <summary>Raised when LeAudioLinks changes.</summary>
    event EventHandler? LinkDetailsChanged { add { } remove { } }

    /// <summary>Raised when IsLeAudio changes, meaning the transport under the control channel changed.</summary>
    event EventHandler? TransportChanged { add { } remove { } }

    /// <summary>Lets go of links the source keeps open on its own (GATT sessions kept alive).</summary>
    void ReleaseMaintainedLinks() { }
}
