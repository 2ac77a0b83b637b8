/*
 * Immutable progress report with a percent, a stage label and optional detail.
 */
namespace TORVATRA.UsbFlasher.Models;

public sealed record OperationProgress(double Percent, string Stage, string? Detail = null);
