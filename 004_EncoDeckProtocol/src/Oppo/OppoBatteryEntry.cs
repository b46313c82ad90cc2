/*
 * Battery reading record: a component byte, a level and a charging flag.
 */
namespace EncoDeck.Protocol.Oppo;

public readonly record struct OppoBatteryEntry(byte Component, int Level, bool IsCharging);
