/*
 * Holds one named benchmark result, its unit, and whether larger is better.
 */
namespace Tormero.Core.Bench;

public sealed record BenchScore(string Id, string Name, double Value, string Unit, string Detail, bool HigherIsBetter = true);
