/*
 * Wraps three Windows mechanisms behind static calls. The transport preference is read and written
 * through a Windows Runtime object reached by raw vtable calls, which AudioService activates and
 * releases. The service's access list is edited by running sc.exe, once unelevated to read the
 * SDDL and once elevated to write it. After that, restarts go straight through the service control
 * manager, using SafeHandle-wrapped handles and polling until each state is reached. Profile
 * switching opens the first Bluetooth radio, looks up the device by address and sets the state of
 * each listed profile on it.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace EncoDeck.Bluetooth.LeAudio;

/// <summary>Windows' Bluetooth audio transport preference and the service behind it.</summary>
public static partial class WindowsAudioTransport
{
    /// <summary>
    /// The same name is used by both sc.exe commands and by every OpenService call, so the ACL
    /// edited is the one the restart is checked against.
    /// </summary>
    public const string ServiceName = "BthAvctpSvc";
    /// <summary>
    /// Passed to RoGetActivationFactory as an HSTRING built from this text and its length.
    /// </summary>
    private const string ClassName = "Microsoft.Bluetooth.Audio.Interface.Internal.BluetoothAudioService";
    private static readonly Guid StaticsIid = new("AAD2A511-7689-5A94-B5BB-DC600290A493");
    /// <summary>
    /// Each of these is switched in turn by SetClassicAudioAsync, with the same enable or disable
    /// flag for all.
    /// </summary>
    private static readonly Guid[] ClassicAudioServices =
    {
        new("0000110B-0000-1000-8000-00805F9B34FB"),
        new("0000111E-0000-1000-8000-00805F9B34FB"),
        new("0000110E-0000-1000-8000-00805F9B34FB"),
        new("0000110C-0000-1000-8000-00805F9B34FB"),
    };
    /// <summary>
    /// Access rights, control codes, states and error codes from the Win32 service control API. The
    /// three service rights together are exactly what CanRestartService and RestartServiceAsync
    /// open the service with.
    /// </summary>
    private const int ScmConnect = 0x0001;
    private const int ServiceQueryStatus = 0x0004;
    private const int ServiceStart = 0x0010;
    private const int ServiceStop = 0x0020;
    private const int ControlStop = 0x0001;
    private const int Stopped = 0x0001;
    private const int Running = 0x0004;
    private const int ErrorServiceAlreadyRunning = 1056;
    private const int ErrorServiceNotActive = 1062;
    private const int ErrorCannotAcceptControl = 1061;
    /// <summary>
    /// Flag values passed to BluetoothSetServiceState.
    /// </summary>
    private const uint ServiceEnable = 0x00000001;
    private const uint ServiceDisable = 0x00000000;

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern ServiceHandle OpenSCManager(string? machine, string? database, int access);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern ServiceHandle OpenService(ServiceHandle scm, string name, int access);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool ControlService(ServiceHandle service, int control, out ServiceStatus status);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatus(ServiceHandle service, out ServiceStatus status);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool StartService(ServiceHandle service, int argc, string[]? argv);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(nint handle);

    [DllImport("combase.dll", CharSet = CharSet.Unicode)]
    private static extern int WindowsCreateString(string source, int length, out nint hstring);

    [DllImport("combase.dll")]
    private static extern int WindowsDeleteString(nint hstring);

    [DllImport("combase.dll")]
    private static extern int RoGetActivationFactory(nint activatableClassId, ref Guid iid, out nint factory);

    [DllImport("bthprops.cpl", SetLastError = true)]
    internal static extern nint BluetoothFindFirstRadio(
        ref FindRadioParams parameters,
        out nint radio);

    [DllImport("bthprops.cpl", SetLastError = true)]
    internal static extern bool BluetoothFindRadioClose(nint search);

    [DllImport("bthprops.cpl")]
    private static extern int BluetoothGetDeviceInfo(nint radio, ref BluetoothDeviceInfo info);

    [DllImport("bthprops.cpl")]
    private static extern int BluetoothSetServiceState(
        nint radio,
        ref BluetoothDeviceInfo info,
        ref Guid service,
        uint flags);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool CloseHandle(nint handle);

    /// <summary>
    /// The two readers differ only in the vtable slot passed to AudioService.Read: 6 for the stored
    /// preference and 8 for the applied one, while SetPreference writes slot 7.
    /// </summary>
    public static AudioTransportPreference? ReadPreference() => Call(s => s.Read(6));
    public static AudioTransportPreference? ReadApplied() => Call(s => s.Read(8));

    public static void SetPreference(AudioTransportPreference preference)
    {
        using var service = AudioService.Create();
        // Write returns the HRESULT rather than throwing, so a failing status becomes an exception
        // here, after which the using block still releases the object.
        Marshal.ThrowExceptionForHR(service.Write(7, (int)preference));
    }

    /// <summary>Opening the service with the control right is the availability test.</summary>
    public static bool CanRestartService
    {
        get
        {
            // If either open fails, Open returns null, so the property yields false instead of
            // throwing, and any handle that did open is closed by the using declarations.
            using var scm = ServiceHandle.Open(null, ScmConnect);
            using var service = scm is null ? null : ServiceHandle.Open(scm, ServiceQueryStatus | ServiceStart | ServiceStop);
            return service is not null;
        }
    }

    /// <summary>The ACE EncoDeck adds to allow control of the service.</summary>
    internal static string AccessEntry(string sid)
        => "(A;;LCRPWP;;;" + sid + ")";

    /// <summary>Where the SID is recorded so the entry can be found again.</summary>
    public static string AccessMarkerPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "EncoDeck",
        "bluetooth-audio-service-access");

    /// <summary>
    /// Inserts an ACE for the user into the discretionary ACL, leaving every
    /// existing entry untouched.
    /// </summary>
    internal static string WithEntry(string sddl, string entry)
    {
        // An entry already present, in any letter case, leaves the string unchanged, so
        // authorizing twice adds nothing and ChangeAccessAsync skips elevation.
        if (sddl.Contains(entry, StringComparison.OrdinalIgnoreCase))
            return sddl;
        // The entry must go at the end of the D: part. With "D:(A;;CC;;;SY)S:(AU;FA;WP;;;WD)", it
        // is inserted just before "S:". Without any "S:", it is simply appended.
        var systemAccess = sddl.IndexOf("S:", StringComparison.Ordinal);
        return systemAccess < 0
            ? sddl + entry
            : sddl[..systemAccess] + entry + sddl[systemAccess..];
    }

    /// <summary>
    /// Grants the current user the control EncoDeck needs, elevating once so
    /// that the restart itself can remain unelevated.
    /// </summary>
    public static Task AuthorizeAsync() => ChangeAccessAsync(add: true);

    /// <summary>Removes the ACE EncoDeck added.</summary>
    public static Task RevokeAsync() => ChangeAccessAsync(add: false);

    private static async Task ChangeAccessAsync(bool add)
    {
        // The current SDDL is read without elevation. Only a changed string triggers the elevated
        // sc.exe call, so a user who is already authorized, or already revoked, sees no
        // administrator prompt.
        var current = await ReadSecurityAsync().ConfigureAwait(false);
        var entry = AccessEntry(System.Security.Principal.WindowsIdentity.GetCurrent().User!.Value);
        // Revoking removes every case-insensitive occurrence of this user's entry and leaves all
        // other entries as they are.
        var updated = add ? WithEntry(current, entry) : current.Replace(entry, "", StringComparison.OrdinalIgnoreCase);

        if (updated != current)
            await SetSecurityAsync(updated).ConfigureAwait(false);

        // The marker is written only after the ACL change succeeds. IO and permission failures on
        // it are swallowed, so they cannot undo or mask an ACL update that already took effect.
        try
        {
            if (add)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(AccessMarkerPath)!);
                File.WriteAllText(AccessMarkerPath, entry);
            }
            else
            {
                File.Delete(AccessMarkerPath);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static async Task SetSecurityAsync(string updated)
    {
        // UseShellExecute must be true for the runas verb to raise the elevation prompt. As a
        // result, output cannot be redirected, and only the exit code reports success.
        var psi = new System.Diagnostics.ProcessStartInfo(
            Path.Combine(Environment.SystemDirectory, "sc.exe"),
            $"sdset {ServiceName} \"{updated}\"")
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
        };

        try
        {
            using var process = System.Diagnostics.Process.Start(psi)
                ?? throw new IOException("Cannot start the elevated command.");
            await process.WaitForExitAsync().ConfigureAwait(false);
            if (process.ExitCode != 0)
                throw new IOException($"sc sdset failed ({process.ExitCode}).");
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Error 1223 from starting an elevated process is reported here as the user declining
            // the prompt, so callers can treat it as a cancellation rather than a failure.
            throw new OperationCanceledException("The administrator prompt was declined.", ex);
        }
    }

    private static async Task<string> ReadSecurityAsync()
    {
        var psi = new System.Diagnostics.ProcessStartInfo(
            Path.Combine(Environment.SystemDirectory, "sc.exe"),
            $"sdshow {ServiceName}")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        using var process = System.Diagnostics.Process.Start(psi)
            ?? throw new IOException("Cannot read the service permissions.");
        // Standard output is read to the end before waiting for exit, so the child cannot block on
        // a full pipe while this method waits for it.
        var output = await process.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
        await process.WaitForExitAsync().ConfigureAwait(false);

        // The SDDL is the first output line that starts with D:.
        return output.Split('\n').Select(line => line.Trim()).FirstOrDefault(line => line.StartsWith("D:", StringComparison.Ordinal))
            ?? throw new IOException("The service permissions could not be read.");
    }

    public static async Task RestartServiceAsync(CancellationToken cancellationToken)
    {
        // The handles are disposed in reverse order, so the service handle is closed before the
        // manager handle it was opened from.
        using var scm = ServiceHandle.Open(null, ScmConnect)
            ?? throw new Win32Exception(Marshal.GetLastWin32Error());
        using var service = ServiceHandle.Open(scm, ServiceQueryStatus | ServiceStart | ServiceStop)
            ?? throw new UnauthorizedAccessException("EncoDeck may not restart the Bluetooth audio service yet.");

        // A stop request that fails because the service is not running, or cannot accept the
        // control right now, is tolerated, and the wait for Stopped that follows decides the
        // outcome.
        if (!ControlService(service, ControlStop, out _))
        {
            var error = Marshal.GetLastWin32Error();
            if (error is not (ErrorServiceNotActive or ErrorCannotAcceptControl))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        await WaitForStateAsync(service, Stopped, TimeSpan.FromSeconds(30), cancellationToken).ConfigureAwait(false);
        // Start is tolerated when the service is already running, for example when something else
        // started it after it stopped, and then only the Running wait remains.
        if (!StartService(service, 0, null) && Marshal.GetLastWin32Error() != ErrorServiceAlreadyRunning)
            throw new Win32Exception(Marshal.GetLastWin32Error());
        await WaitForStateAsync(service, Running, TimeSpan.FromSeconds(30), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Polls every 100 ms. The timeout is checked only after a status that does not match, so a
    /// service already in the target state returns at once. Cancellation surfaces from Task.Delay
    /// as an exception.
    /// </summary>
    private static async Task WaitForStateAsync(
        ServiceHandle service,
        int state,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (QueryServiceStatus(service, out var status) && status.CurrentState != state)
        {
            if (clock.Elapsed > timeout)
                throw new TimeoutException($"The Bluetooth audio service did not reach state {state}.");
            await Task.Delay(100, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Enables or disables the device's classic audio profiles.
    /// </summary>
    public static Task SetClassicAudioAsync(
        ulong address,
        bool enabled,
        CancellationToken cancellationToken)
        => Task.Run(() =>
        {
            var selector = new FindRadioParams { Size = Marshal.SizeOf<FindRadioParams>() };
            var search = BluetoothFindFirstRadio(ref selector, out var radio);
            if (search == 0)
                throw new Win32Exception(Marshal.GetLastWin32Error());
            BluetoothFindRadioClose(search);

            try
            {
                // Size must be filled in before the lookup, and Address selects the device whose
                // remaining fields BluetoothGetDeviceInfo fills.
                var device = new BluetoothDeviceInfo
                {
                    Size = Marshal.SizeOf<BluetoothDeviceInfo>(),
                    Address = address,
                };
                var result = BluetoothGetDeviceInfo(radio, ref device);
                // This API returns its error code directly rather than through the last-error
                // value, so the result itself is thrown.
                if (result != 0)
                    throw new Win32Exception(result);

                foreach (var service in ClassicAudioServices)
                {
                    // Cancellation is checked between profiles, so a cancelled call can leave some
                    // profiles switched and others not.
                    cancellationToken.ThrowIfCancellationRequested();
                    // The foreach variable is read-only and cannot be passed by ref, so each GUID
                    // is copied into a local first.
                    var id = service;
                    BluetoothSetServiceState(radio, ref device, ref id, enabled ? ServiceEnable : ServiceDisable);
                }
            }
            finally
            {
                CloseHandle(radio);
            }
        }, cancellationToken);

    /// <summary>
    /// Owns one reference to the runtime object. Its methods are called by index into the object's
    /// vtable rather than through a projected interface.
    /// </summary>
    private sealed class AudioService : IDisposable
    {
        private nint _service;

        private AudioService(nint service) => _service = service;

        public static AudioService Create()
        {
            var hr = WindowsCreateString(ClassName, ClassName.Length, out var name);
            Marshal.ThrowExceptionForHR(hr);
            try
            {
                var iid = StaticsIid;
                hr = RoGetActivationFactory(name, ref iid, out var statics);
                Marshal.ThrowExceptionForHR(hr);
                try
                {
                    // Slots 0 to 5 of a Windows Runtime interface hold the IUnknown and
                    // IInspectable methods, so slot 6 is the first method of the factory
                    // interface. The factory and the HSTRING are released in the finally blocks
                    // whether or not creation succeeds.
                    hr = Slot<CreateDefault>(statics, 6)(statics, out var service);
                    Marshal.ThrowExceptionForHR(hr);
                    return new AudioService(service);
                }
                finally
                {
                    Marshal.Release(statics);
                }
            }
            finally
            {
                WindowsDeleteString(name);
            }
        }

        public int Read(int slot)
        {
            var hr = Slot<GetInt>(_service, slot)(_service, out var value);
            Marshal.ThrowExceptionForHR(hr);
            return value;
        }

        public int Write(int slot, int value) => Slot<SetInt>(_service, slot)(_service, value);

        /// <summary>
        /// The first pointer in a COM object is its vtable, and each entry is pointer-sized. On a
        /// 64-bit process, slot 7 is therefore read at byte offset 56 of the table.
        /// </summary>
        private static TDelegate Slot<TDelegate>(nint instance, int slot) where TDelegate : Delegate
        {
            var vtbl = Marshal.ReadIntPtr(instance);
            var method = Marshal.ReadIntPtr(vtbl, slot * nint.Size);
            return Marshal.GetDelegateForFunctionPointer<TDelegate>(method);
        }

        public void Dispose()
        {
            // Zeroing the pointer makes a second Dispose a no-op, so the reference is released
            // only once.
            if (_service != 0) Marshal.Release(_service);
            _service = 0;
        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int CreateDefault(nint self, out nint service);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int GetInt(nint self, out int value);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int SetInt(nint self, int value);
    }

    private sealed class ServiceHandle : SafeHandle
    {
        private ServiceHandle() : base(0, true) { }
        public override bool IsInvalid => handle == 0;
        /// <summary>
        /// Passing null opens the service control manager itself; passing a manager handle opens
        /// ServiceName through it. A zero handle is disposed and null is returned instead.
        /// </summary>
        public static ServiceHandle? Open(ServiceHandle? scm, int access)
        {
            var service = scm is null ? OpenSCManager(null, null, access) : OpenService(scm, ServiceName, access);
            if (!service.IsInvalid) return service;
            service.Dispose();
            return null;
        }
        protected override bool ReleaseHandle() => CloseServiceHandle(handle);
    }

    /// <summary>
    /// Seven 32-bit fields in sequence, matching the native SERVICE_STATUS that ControlService and
    /// QueryServiceStatus fill.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatus
    {
        public int ServiceType, CurrentState, ControlsAccepted, Win32ExitCode, ServiceSpecificExitCode, CheckPoint, WaitHint;
    }

    /// <summary>
    /// Sequential layout with Unicode strings, matching BLUETOOTH_DEVICE_INFO. Address lands on an
    /// 8-byte boundary after Size, and Name is a fixed buffer of 248 characters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct BluetoothDeviceInfo
    {
        public int Size;
        public ulong Address;
        public uint ClassOfDevice;
        public int Connected;
        public int Remembered;
        public int Authenticated;
        public SystemTime LastSeen;
        public SystemTime LastUsed;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 248)]
        public string Name;
    }

    /// <summary>
    /// Only the size field is set, so the radio search matches the first radio present.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct FindRadioParams
    {
        public int Size;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SystemTime
    {
        public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds;
    }
}
