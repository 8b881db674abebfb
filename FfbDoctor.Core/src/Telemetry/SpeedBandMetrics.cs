namespace FfbDoctor.Core.Telemetry;

/// <summary>Driving time and clipping within one speed band; an open band has no upper bound.</summary>
public sealed record SpeedBandMetrics(double FromKmh, double? ToKmh, double Seconds, double ClippingPct);
