/*
 * Holds one decoded frame: command, status byte and payload.
 */
namespace EncoDeck.Protocol.Brands.EarFun;

public sealed record EarFunPacket(ushort Command, byte Status, byte[] Payload);
