/*
 * Pairs a capability's support level with a text note of the evidence behind it.
 */
namespace EncoDeck.Core.Capabilities;

public sealed record CapabilityEntry(
    CapabilitySupport Support,
    string Evidence);
