/*
 * Decides from the listed Windows render endpoints whether a headset's LE Audio output can replace
 * its Classic A2DP output, and switches between the two. Inspect is a pure classifier: it picks at
 * most one LE Audio, one Classic A2DP and one Classic HFP endpoint and maps them to a single
 * state. SuppressAsync and RestoreAsync each inspect first, act through the
 * IAudioEndpointPlatform, then inspect again to confirm what Windows now reports. The overloads
 * without a platform use WindowsAudioEndpointPlatform, and the others accept any platform, so the
 * decision logic can run without real devices.
 */
namespace EncoDeck.Bluetooth.LeAudio;

/// <summary>
/// Windows endpoint inspection and suppression for a connected LE Audio
/// headset. The Classic A2DP render endpoint is only hidden after both LE
/// links are open.
/// </summary>
public static class LeAudioClassicAudioEndpoint
{
    public static Task<LeAudioEndpointInspection> InspectAsync(
        ulong primary,
        CancellationToken cancellationToken = default)
        => InspectAsync(primary, new WindowsAudioEndpointPlatform(), cancellationToken);

    public static async Task<LeAudioEndpointInspection> InspectAsync(
        ulong primary,
        IAudioEndpointPlatform platform,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(platform);
        // Each call reads a fresh endpoint list, and nothing is cached between calls, so every
        // before/after comparison sees the current Windows view.
        var endpoints = await platform.GetRenderEndpointsAsync(cancellationToken).ConfigureAwait(false);
        return Inspect(primary, endpoints);
    }

    public static LeAudioEndpointInspection Inspect(
        ulong primary,
        IReadOnlyList<AudioEndpointInfo> endpoints)
    {
        ArgumentNullException.ThrowIfNull(endpoints);
        // Keeps only IDs containing the Windows render-endpoint prefix, so capture endpoints never
        // reach the matching below.
        var deviceEndpoints = endpoints.Where(e =>
            e.InstanceId.Contains("{0.0.0.", StringComparison.OrdinalIgnoreCase)).ToList();

        // Classic endpoints are matched with ParentContainsAddress and LE endpoints with
        // BelongsTo, both keyed on primary.
        var classicA2dpMatches = deviceEndpoints
            .Where(e => e.Kind == AudioEndpointKind.ClassicA2dpRender &&
                        e.ParentContainsAddress(primary))
            .ToList();
        var classicHfpMatches = deviceEndpoints
            .Where(e => e.Kind == AudioEndpointKind.ClassicHfpRender &&
                        e.ParentContainsAddress(primary))
            .ToList();
        // Returns before LE matching with both Classic fields null; RestoreAsync uses those nulls
        // to tell Classic ambiguity from LE ambiguity.
        if (classicA2dpMatches.Count > 1 || classicHfpMatches.Count > 1)
        {
            return new LeAudioEndpointInspection(
                LeAudioAudioEndpointState.Ambiguous,
                ClassicA2dpRender: null,
                ClassicHfpRender: null,
                Detail: "more than one Classic render endpoint matches");
        }
        var classicA2dp = classicA2dpMatches.SingleOrDefault();
        var classicHfp = classicHfpMatches.SingleOrDefault();

        var matches = deviceEndpoints
            .Where(e => e.Kind == AudioEndpointKind.LeAudioRender && e.BelongsTo(primary))
            .ToList();
        // Narrows to known, active, enabled endpoints only when at least one exists: two LE
        // matches, one active and one disabled, leave the active one; two inactive matches stay
        // two and report Ambiguous.
        var usable = matches
            .Where(e => e is not null && e.IsStateKnown && e.IsActive && !e.IsDisabled)
            .ToList();
        if (usable.Count > 0)
        {
            matches = usable;
        }
        var leAudio = matches.Count == 1 ? matches[0] : null;
        if (matches.Count > 1)
        {
            return new LeAudioEndpointInspection(
                LeAudioAudioEndpointState.Ambiguous,
                ClassicA2dpRender: classicA2dp,
                ClassicHfpRender: classicHfp,
                Detail: "more than one LE Audio render endpoint matches");
        }

        // Any chosen endpoint with unreadable state makes the whole result Unknown, before any
        // enabled or active checks.
        if ((leAudio is not null && !leAudio.IsStateKnown) ||
            (classicA2dp is not null && !classicA2dp.IsStateKnown) ||
            (classicHfp is not null && !classicHfp.IsStateKnown))
        {
            return new LeAudioEndpointInspection(
                LeAudioAudioEndpointState.Unknown,
                leAudio,
                classicA2dp,
                classicHfp,
                "audio endpoint state is unavailable");
        }
        // Checked before the Classic A2DP tests, so a disabled Classic endpoint with an inactive
        // LE endpoint still reports LeAudioEndpointMissing.
        if (leAudio is not null && (leAudio.IsDisabled || !leAudio.IsActive))
        {
            return new LeAudioEndpointInspection(
                LeAudioAudioEndpointState.LeAudioEndpointMissing,
                leAudio,
                classicA2dp,
                classicHfp,
                "LE Audio render endpoint is not active");
        }
        if (classicA2dp is not null && classicA2dp.IsDisabled)
        {
            return new LeAudioEndpointInspection(
                LeAudioAudioEndpointState.ClassicA2dpDisabled,
                leAudio,
                classicA2dp,
                classicHfp);
        }
        // Reached only with an enabled Classic A2DP endpoint; the state then depends solely on
        // whether an LE endpoint was found.
        if (classicA2dp is not null)
        {
            return leAudio is null
                ? new LeAudioEndpointInspection(
                    LeAudioAudioEndpointState.LeAudioEndpointMissing,
                    ClassicA2dpRender: classicA2dp,
                    ClassicHfpRender: classicHfp,
                    Detail: "LE Audio render endpoint not found")
                : new LeAudioEndpointInspection(
                    LeAudioAudioEndpointState.ClassicA2dpEnabled,
                    leAudio,
                    classicA2dp,
                    classicHfp);
        }
        if (leAudio is not null)
        {
            return new LeAudioEndpointInspection(
                LeAudioAudioEndpointState.LeAudioOnly,
                leAudio,
                ClassicA2dpRender: null,
                ClassicHfpRender: classicHfp);
        }
        // No LE or Classic A2DP match at all; an HFP endpoint may still be carried.
        return new LeAudioEndpointInspection(
            LeAudioAudioEndpointState.Unknown,
            ClassicA2dpRender: null,
            ClassicHfpRender: classicHfp,
            Detail: "no matching render endpoint");
    }

    public static Task<LeAudioEndpointResult> SuppressAsync(
        ulong primary,
        bool bothLeConnected,
        CancellationToken cancellationToken = default)
        => SuppressAsync(primary, bothLeConnected, new WindowsAudioEndpointPlatform(), cancellationToken);

    public static async Task<LeAudioEndpointResult> SuppressAsync(
        ulong primary,
        bool bothLeConnected,
        IAudioEndpointPlatform platform,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(platform);
        // Cancellation is honoured only between platform calls; once the Classic endpoint is
        // disabled the method still confirms or rolls back.
        cancellationToken.ThrowIfCancellationRequested();
        // Refuses before touching Windows, so the caller's link state is the gate for any change.
        if (!bothLeConnected)
        {
            return new LeAudioEndpointResult(
                LeAudioEndpointOutcome.BlockedLeLinks,
                "both LE links must be connected first");
        }
        var inspection = await InspectAsync(primary, platform, cancellationToken)
            .ConfigureAwait(false);
        // Unknown without LE or A2DP endpoints is not a failure here; it falls through to
        // BlockedLeAudioEndpointMissing below.
        if (inspection.State == LeAudioAudioEndpointState.Unknown &&
            (inspection.ClassicA2dpRender is not null || inspection.LeAudioRender is not null))
        {
            return new LeAudioEndpointResult(
                LeAudioEndpointOutcome.Failed,
                inspection.Detail,
                inspection);
        }
        if (inspection.State == LeAudioAudioEndpointState.Ambiguous)
        {
            return new LeAudioEndpointResult(
                LeAudioEndpointOutcome.Ambiguous,
                inspection.Detail,
                inspection);
        }
        // Requires the LE endpoint to be known, active and enabled, not merely found.
        if (!inspection.LeAudioRenderPresent)
        {
            return new LeAudioEndpointResult(
                LeAudioEndpointOutcome.BlockedLeAudioEndpointMissing,
                inspection.Detail,
                inspection);
        }
        // Nothing to disable; the detail only notes an enabled HFP endpoint, which this method
        // never disables.
        if (inspection.ClassicA2dpRender is null)
        {
            return new LeAudioEndpointResult(
                LeAudioEndpointOutcome.AlreadyLeAudioOnly,
                inspection.ClassicHfpRender is { IsDisabled: false }
                    ? "Classic HFP render endpoint remains"
                    : null,
                inspection);
        }
        // Already hidden, so only the default is set again, making a repeated call re-assert the
        // LE default without changing endpoint state.
        if (inspection.ClassicA2dpDisabled)
        {
            var repair = await platform.SetDefaultAsync(inspection.LeAudioRender!, cancellationToken)
                .ConfigureAwait(false);
            return repair.Success
                ? new LeAudioEndpointResult(
                    LeAudioEndpointOutcome.AlreadyLeAudioOnly,
                    Inspection: inspection)
                : new LeAudioEndpointResult(
                    LeAudioEndpointOutcome.Failed,
                    repair.Detail,
                    inspection);
        }

        // Select the LE endpoint as default before hiding the Classic endpoint.
        var selected = await platform.SetDefaultAsync(inspection.LeAudioRender!, cancellationToken)
            .ConfigureAwait(false);
        // If the default cannot move to LE, the Classic endpoint is left enabled so audio keeps an
        // output.
        if (!selected.Success)
        {
            return new LeAudioEndpointResult(
                LeAudioEndpointOutcome.Failed,
                selected.Detail,
                inspection);
        }
        cancellationToken.ThrowIfCancellationRequested();

        var disable = await platform.SetEnabledAsync(inspection.ClassicA2dpRender!, false, cancellationToken)
            .ConfigureAwait(false);
        if (!disable.Success)
        {
            return new LeAudioEndpointResult(
                LeAudioEndpointOutcome.Failed,
                disable.Detail,
                inspection);
        }
        // Re-inspects because the disable call succeeding does not prove Windows kept the LE
        // endpoint usable.
        var after = await InspectAsync(primary, platform, CancellationToken.None).ConfigureAwait(false);
        if (!after.LeAudioRenderPresent)
        {
            // The rollback uses its own five-second token rather than the caller's, so a cancelled
            // caller still gets the Classic endpoint re-enabled; the message says the restore was
            // requested, not confirmed.
            using var rollback = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await platform.SetEnabledAsync(
                    inspection.ClassicA2dpRender!,
                    true,
                    rollback.Token)
                .ConfigureAwait(false);
            return new LeAudioEndpointResult(
                LeAudioEndpointOutcome.Failed,
                "LE Audio render endpoint became unavailable; Classic restore was requested",
                after);
        }
        // Disabled is reported only when the second inspection shows the Classic A2DP endpoint
        // actually disabled.
        return after.ClassicA2dpDisabled
            ? new LeAudioEndpointResult(LeAudioEndpointOutcome.Disabled, Inspection: after)
            : new LeAudioEndpointResult(
                LeAudioEndpointOutcome.Failed,
                "Windows did not confirm the Classic A2DP endpoint disabled",
                after);
    }

    public static Task<LeAudioEndpointResult> RestoreAsync(
        ulong primary,
        CancellationToken cancellationToken = default)
        => RestoreAsync(primary, new WindowsAudioEndpointPlatform(), cancellationToken);

    public static async Task<LeAudioEndpointResult> RestoreAsync(
        ulong primary,
        IAudioEndpointPlatform platform,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(platform);
        cancellationToken.ThrowIfCancellationRequested();
        var inspection = await InspectAsync(primary, platform, cancellationToken).ConfigureAwait(false);
        // Blocks only when Classic state is unclear: duplicate Classic matches, or unreadable
        // state on a Classic endpoint. LE ambiguity still carries the Classic endpoints, so
        // restoring them proceeds.
        if ((inspection.State == LeAudioAudioEndpointState.Ambiguous &&
                inspection.ClassicA2dpRender is null &&
                inspection.ClassicHfpRender is null) ||
            (inspection.State == LeAudioAudioEndpointState.Unknown &&
                (inspection.ClassicA2dpRender is { IsStateKnown: false } ||
                    inspection.ClassicHfpRender is { IsStateKnown: false })))
        {
            return new LeAudioEndpointResult(
                LeAudioEndpointOutcome.Failed,
                inspection.Detail,
                inspection);
        }
        // Only endpoints that are known to be disabled are re-enabled, A2DP first and then HFP;
        // enabled ones are left alone.
        List<AudioEndpointInfo> disabled = [];
        if (inspection.ClassicA2dpRender is { IsDisabled: true })
        {
            disabled.Add(inspection.ClassicA2dpRender);
        }
        if (inspection.ClassicHfpRender is { IsDisabled: true })
        {
            disabled.Add(inspection.ClassicHfpRender);
        }
        if (disabled.Count == 0)
        {
            return new LeAudioEndpointResult(
                LeAudioEndpointOutcome.NothingToRestore,
                Inspection: inspection);
        }
        // Stops at the first failed enable, so A2DP may end up enabled while HFP stays disabled.
        foreach (var endpoint in disabled)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var result = await platform.SetEnabledAsync(endpoint, true, cancellationToken)
                .ConfigureAwait(false);
            if (!result.Success)
            {
                return new LeAudioEndpointResult(
                    LeAudioEndpointOutcome.Failed,
                    result.Detail,
                    inspection);
            }
        }
        var after = await InspectAsync(primary, platform, cancellationToken).ConfigureAwait(false);
        // Each re-enabled endpoint must reappear in the new inspection with the same InstanceId, a
        // known state and not disabled; any one missing fails the whole restore.
        return disabled.Any(e => !new[]
                {
                    after.ClassicA2dpRender,
                    after.ClassicHfpRender
                }.Any(restored => restored?.InstanceId == e.InstanceId &&
                                  restored is { IsDisabled: false, IsStateKnown: true }))
            ? new LeAudioEndpointResult(
                LeAudioEndpointOutcome.Failed,
                "Windows did not confirm the Classic endpoint re-enabled",
                after)
            : new LeAudioEndpointResult(LeAudioEndpointOutcome.Enabled, Inspection: after);
    }

    /// <summary>
    /// Strips decoration from an endpoint name: "Headphones (2- Left Room)" becomes "Left Room".
    /// Null or blank names give an empty string.
    /// </summary>
    public static string NormalizeEndpointName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return string.Empty;
        }
        var result = name.Trim();
        var start = result.IndexOf('(');
        var end = result.LastIndexOf(')');
        // Uses the first '(' and the last ')', so nested parentheses stay in the result; text
        // outside the pair is dropped.
        if (start >= 0 && end > start)
        {
            result = result[(start + 1)..end].Trim();
        }
        var separator = result.IndexOf('-');
        // Drops a numeric prefix of one to three digits before '-': "12-Desk" becomes "Desk",
        // while "1234-Desk" and "-Desk" stay unchanged.
        if (separator is > 0 and <= 3 &&
            result[..separator].All(char.IsDigit))
        {
            result = result[(separator + 1)..].Trim();
        }
        return result;
    }
}
