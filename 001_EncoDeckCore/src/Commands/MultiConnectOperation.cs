/*
 * Multi-connect operations are numbered from 1, so the default value 0 names no member.
 */
namespace EncoDeck.Core.Commands;

public enum MultiConnectOperation
{
    Connect = 1,
    Disconnect = 2,
    Remove = 3,
    /// <summary>Hand the link over to another known device. Not 1-3, nor 4 (0x0429 [04,…] is the preferred device).</summary>
    MoveKnownDevice = 5
}
