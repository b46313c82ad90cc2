/*
 * A window's outer bounds in physical pixels, desktop coordinates.
 */
namespace EncoDeck.Core.Configuration;

public sealed record WindowBounds(double X, double Y, double Width, double Height);
