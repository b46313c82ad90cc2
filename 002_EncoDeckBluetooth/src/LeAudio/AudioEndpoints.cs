/*
 * Audio endpoints as LeAudioClassicAudioEndpoint sees them: one Windows render or capture endpoint
 * with the device node it hangs off, its kind and its state, and the platform that lists endpoints
 * and changes the default and the enabled state. The kind and the address match both come from
 * the parent device's instance id, which for a Bluetooth endpoint names the profile (A2DP sink,
 * hands-free, LE) and carries the headset's address as twelve hex digits.
 */
namespace EncoDeck.Bluetooth.LeAudio;

public enum AudioEndpointKind
{
    Other,
    LeAudioRender,
    LeAudioCapture,
    ClassicA2dpRender,
    ClassicHfpRender,
    ClassicHfpCapture
}

/// <summary>
/// One audio endpoint. InstanceId is the endpoint's device instance id
/// (SWD\MMDEVAPI\{0.0.0.00000000}.{guid} for render); ParentInstanceId is the device it belongs to.
/// </summary>
public sealed record AudioEndpointInfo(
    string InstanceId,
    string Name,
    AudioEndpointKind Kind,
    string? ParentInstanceId,
    bool IsStateKnown,
    bool IsActive,
    bool IsDisabled)
{
    /// <summary>True when the parent device's instance id contains the address as twelve hex digits.</summary>
    public bool ParentContainsAddress(ulong address) =>
        ParentInstanceId?.Contains(address.ToString("X12"), StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>A Bluetooth endpoint (any kind but Other) whose parent carries the address.</summary>
    public bool BelongsTo(ulong address) => Kind != AudioEndpointKind.Other && ParentContainsAddress(address);

    /// <summary>
    /// The kind from the parent's instance id: BTHENUM with the A2DP sink service (110B) is Classic
    /// A2DP, BTHENUM with hands-free (111E) or headset (1108) and BTHHFENUM are Classic hands-free,
    /// BTHLE* is LE Audio.
    /// </summary>
    public static AudioEndpointKind KindOf(string? parentInstanceId, bool render)
    {
        if (string.IsNullOrEmpty(parentInstanceId)) return AudioEndpointKind.Other;
        if (parentInstanceId.StartsWith("BTHLE", StringComparison.OrdinalIgnoreCase))
            return render ? AudioEndpointKind.LeAudioRender : AudioEndpointKind.LeAudioCapture;
        if (parentInstanceId.StartsWith("BTHHFENUM", StringComparison.OrdinalIgnoreCase)
            || (parentInstanceId.StartsWith("BTHENUM", StringComparison.OrdinalIgnoreCase)
                && (parentInstanceId.Contains("{0000111E-", StringComparison.OrdinalIgnoreCase)
                    || parentInstanceId.Contains("{00001108-", StringComparison.OrdinalIgnoreCase))))
            return render ? AudioEndpointKind.ClassicHfpRender : AudioEndpointKind.ClassicHfpCapture;
        if (render && parentInstanceId.StartsWith("BTHENUM", StringComparison.OrdinalIgnoreCase)
            && parentInstanceId.Contains("{0000110B-", StringComparison.OrdinalIgnoreCase))
            return AudioEndpointKind.ClassicA2dpRender;
        return AudioEndpointKind.Other;
    }
}

/// <summary>Result of a default or enabled change; Detail says why it failed.</summary>
public sealed record AudioEndpointOperationResult(bool Success, string? Detail = null);

/// <summary>Lists render endpoints and changes them; Windows' is WindowsAudioEndpointPlatform.</summary>
public interface IAudioEndpointPlatform
{
    Task<IReadOnlyList<AudioEndpointInfo>> GetRenderEndpointsAsync(CancellationToken cancellationToken);

    Task<AudioEndpointOperationResult> SetDefaultAsync(AudioEndpointInfo endpoint, CancellationToken cancellationToken);

    Task<AudioEndpointOperationResult> SetEnabledAsync(AudioEndpointInfo endpoint, bool enabled, CancellationToken cancellationToken);
}

/// <summary>The classification Inspect gives a headset's render endpoints.</summary>
public enum LeAudioAudioEndpointState
{
    Unknown,
    Ambiguous,
    LeAudioEndpointMissing,
    ClassicA2dpEnabled,
    ClassicA2dpDisabled,
    LeAudioOnly
}
