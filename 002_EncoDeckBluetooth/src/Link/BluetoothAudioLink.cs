/*
 * Asks Windows' Bluetooth audio driver to connect or release a headset's audio, and drops a
 * Classic link outright. Send works per audio endpoint: the endpoint's topology leads to the
 * driver's kernel-streaming filter, and the Bluetooth audio property set's one-shot reconnect or
 * disconnect property is read on it, as the Sound control panel's Connect and Disconnect do.
 * DisconnectLink sends the radio's disconnect request for the address.
 */
using System.Runtime.InteropServices;
using EncoDeck.Bluetooth.LeAudio;
using static EncoDeck.Bluetooth.LeAudio.WindowsAudioTransport;

namespace EncoDeck.Bluetooth.Link;

public enum BluetoothAudioLinkRequest
{
    Connect,
    Disconnect
}

/// <summary>One endpoint's answer; HResult is the COM status of the request.</summary>
public sealed record BluetoothAudioLinkResult(string MmDeviceId, int HResult)
{
    public bool IsSuccess => HResult >= 0;
}

public static class BluetoothAudioLink
{
    /// <summary>KSPROPSETID_BtAudio.</summary>
    private static readonly Guid BtAudioPropertySet = new("7FA06C40-B8F6-4C7E-8556-E8C33A12E54D");
    private const uint OneShotReconnect = 0;
    private const uint OneShotDisconnect = 1;
    private const uint KsPropertyTypeGet = 1;
    private const int ClsctxAll = 0x17;
    /// <summary>IOCTL_BTH_DISCONNECT_DEVICE: CTL_CODE(FILE_DEVICE_BLUETOOTH, 0x03, METHOD_BUFFERED, FILE_ANY_ACCESS).</summary>
    private const uint IoctlBthDisconnectDevice = 0x0041000C;

    /// <summary>
    /// Sends the request on each endpoint and returns one result per endpoint the driver could be
    /// reached through; an endpoint with no kernel-streaming filter behind it gives no result.
    /// </summary>
    public static IReadOnlyList<BluetoothAudioLinkResult> Send(IEnumerable<string> mmDeviceIds, BluetoothAudioLinkRequest request)
    {
        var results = new List<BluetoothAudioLinkResult>();
        var enumerator = (IMMDeviceEnumerator)new MMDeviceEnumerator();
        try
        {
            foreach (var id in mmDeviceIds)
            {
                if (FilterOf(enumerator, id) is not { } filter) continue;
                try
                {
                    var property = new KsProperty
                    {
                        Set = BtAudioPropertySet,
                        Id = request == BluetoothAudioLinkRequest.Connect ? OneShotReconnect : OneShotDisconnect,
                        Flags = KsPropertyTypeGet
                    };
                    var hr = filter.KsProperty(ref property, (uint)Marshal.SizeOf<KsProperty>(), 0, 0, out _);
                    results.Add(new BluetoothAudioLinkResult(id, hr));
                }
                finally
                {
                    Marshal.ReleaseComObject(filter);
                }
            }
        }
        finally
        {
            Marshal.ReleaseComObject(enumerator);
        }

        return results;
    }

    /// <summary>
    /// Drops the ACL link to the address through the first Bluetooth radio. 0 means success;
    /// otherwise the Win32 error code.
    /// </summary>
    public static int DisconnectLink(ulong address)
    {
        var parameters = new FindRadioParams { Size = Marshal.SizeOf<FindRadioParams>() };
        var search = BluetoothFindFirstRadio(ref parameters, out var radio);
        if (search == 0) return Marshal.GetLastWin32Error();
        BluetoothFindRadioClose(search);
        try
        {
            return DeviceIoControl(radio, IoctlBthDisconnectDevice, ref address, sizeof(ulong), 0, 0, out _, 0)
                ? 0
                : Marshal.GetLastWin32Error();
        }
        finally
        {
            CloseHandle(radio);
        }
    }

    /// <summary>
    /// The endpoint's first connector leads to the device the driver exposes; its control
    /// interface is where the Bluetooth audio properties live. Any step that fails gives null.
    /// </summary>
    private static IKsControl? FilterOf(IMMDeviceEnumerator enumerator, string mmDeviceId)
    {
        if (enumerator.GetDevice(mmDeviceId, out var endpoint) < 0) return null;
        try
        {
            if (Activate<IDeviceTopology>(endpoint) is not { } topology) return null;
            try
            {
                if (topology.GetConnector(0, out var connector) < 0) return null;
                try
                {
                    if (connector.GetDeviceIdConnectedTo(out var filterId) < 0) return null;
                    if (enumerator.GetDevice(filterId, out var filterDevice) < 0) return null;
                    try
                    {
                        return Activate<IKsControl>(filterDevice);
                    }
                    finally
                    {
                        Marshal.ReleaseComObject(filterDevice);
                    }
                }
                finally
                {
                    Marshal.ReleaseComObject(connector);
                }
            }
            finally
            {
                Marshal.ReleaseComObject(topology);
            }
        }
        finally
        {
            Marshal.ReleaseComObject(endpoint);
        }
    }

    /// <summary>Activates the interface on the device; null when Activate fails.</summary>
    private static T? Activate<T>(IMMDevice device) where T : class
    {
        var iid = typeof(T).GUID;
        if (device.Activate(ref iid, ClsctxAll, 0, out var instance) < 0) return null;
        // The wrapper holds its own reference, so the one Activate returned is released.
        try { return (T)Marshal.GetObjectForIUnknown(instance); }
        finally { Marshal.Release(instance); }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(nint device, uint code, ref ulong input, int inputSize,
        nint output, int outputSize, out int returned, nint overlapped);

    [StructLayout(LayoutKind.Sequential)]
    private struct KsProperty
    {
        public Guid Set;
        public uint Id;
        public uint Flags;
    }

    [ComImport, Guid("2A07407E-6497-4A18-9787-32F79BD0D98F"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDeviceTopology
    {
        [PreserveSig] int GetConnectorCount(out uint count);
        [PreserveSig] int GetConnector(uint index, out IConnector connector);
    }

    [ComImport, Guid("9C2C4058-23F5-41DE-877A-DF3AF236A09E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IConnector
    {
        [PreserveSig] int GetType(out int type);
        [PreserveSig] int GetDataFlow(out int flow);
        [PreserveSig] int ConnectTo(nint other);
        [PreserveSig] int Disconnect();
        [PreserveSig] int IsConnected(out int connected);
        [PreserveSig] int GetConnectedTo(out nint other);
        [PreserveSig] int GetConnectorIdConnectedTo([MarshalAs(UnmanagedType.LPWStr)] out string id);
        [PreserveSig] int GetDeviceIdConnectedTo([MarshalAs(UnmanagedType.LPWStr)] out string id);
    }

    [ComImport, Guid("28F54685-06FD-11D2-B27A-00A0C9223196"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IKsControl
    {
        [PreserveSig] int KsProperty(ref KsProperty property, uint propertyLength, nint data, uint dataLength, out uint returned);
    }
}
