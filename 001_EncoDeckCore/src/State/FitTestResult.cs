namespace EncoDeck.Core.State;

/// Per-ear fit quality.
public sealed record FitTestResult(
    FitQuality Left,
    FitQuality Right);
