/*
 * Chooses the control channel to open from the device's LE bond state. With no LE bond it opens
 * Classic; otherwise it tries Classic first only when a Classic bond is reported, then GATT. The
 * probes are caller-supplied delegates, so this code only orders them and maps their results.
 */
using EncoDeck.Protocol.Transport;

namespace EncoDeck.Bluetooth.LeAudio;

/// <summary>
/// OPPO control-plane router. Once the LE member is paired, OPPO Wear v3.0.5 uses the proprietary
/// Service 1185 GATT channel. Its Classic RFCOMM socket cannot complete while the same device has an
/// active LE bond: Windows attempts an unpaired LE authentication and aborts the socket. The Classic
/// channel remains the fallback for devices without this GATT service.
/// </summary>
internal static class OppoControlChannelRouter
{
    internal static async Task<ChannelOpenResult> OpenAsync(
        Func<Task<bool>> isLeBonded,
        Func<Task<ChannelOpenResult>> openGatt,
        Func<Task<ChannelOpenResult>> openClassic,
        Func<bool>? hasClassicBond = null)
    {
        bool leBonded;
        try
        {
            // Cancellation and out-of-memory propagate; any other fault becomes a Transient result
            // without opening either channel.
            leBonded = await isLeBonded().ConfigureAwait(false);
        }
        catch (Exception ex) when (
            ex is not OperationCanceledException and not OutOfMemoryException)
        {
            // Do not guess the transport while the LE pairing state is unknown.
            return ChannelOpenResult.Failed(
                ChannelOpenStatus.Transient,
                $"Could not determine the LE Audio pairing state (0x{ex.HResult:X8}): {ex.Message}; "
                    + "Classic control was not opened.");
        }

        if (!leBonded)
        {
            return await openClassic().ConfigureAwait(false);
        }

        // A Classic-bonded device may already answer on its Classic session; try that first and
        // fall back to the carrier GATT.
        ChannelOpenResult? classic = null;
        // A null delegate counts as no Classic bond, so the GATT path is taken directly.
        if (hasClassicBond?.Invoke() == true)
        {
            classic = await openClassic().ConfigureAwait(false);
            if (classic.Status == ChannelOpenStatus.Success)
            {
                return classic;
            }
        }

        var gatt = await openGatt().ConfigureAwait(false);
        // A GATT result of Unavailable or Unsupported becomes Transient, with GATT's detail
        // preferred, then the failed Classic attempt's, then a fixed message; any other GATT
        // result is returned unchanged.
        return gatt.Status is ChannelOpenStatus.Unavailable or ChannelOpenStatus.Unsupported
            ? ChannelOpenResult.Failed(
                ChannelOpenStatus.Transient,
                gatt.Detail ?? classic?.Detail ?? "OPPO GATT is not ready.")
            : gatt;
    }
}
