/*
 * Multi-connect operations are numbered from 1, so the default value 0 names no member.
 */
namespace EncoDeck.Core.Commands;

public enum MultiConnectOperation
{
    Connect = 1,
    Disconnect = 2,
    Remove = 3
}
