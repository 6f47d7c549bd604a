namespace Tormero.Core.Kernel;

/// <summary>What a sensor chip's inputs mean on a given board: the names of its voltages, temperatures and fans. Every voltage input carries its own divider, and
/// Apply turns the raw reading into the voltage the board actually holds.</summary>
public sealed class BoardProfile
{
    /// <summary>
    /// Ri and Rf are the divider's two resistors and Vf the voltage the lower one is tied to; with
    /// Vf 0, Ri 11 and Rf 1, a raw 1.0 V reads as 12 V.
    /// </summary>
    public sealed record Rail(int Index, string Name, double Ri, double Rf, double Vf)
    {
        /// <summary>
        /// Rf of zero divides by zero, so every table entry needs a nonzero Rf; Ri 0 with Vf 0
        /// passes the raw value through.
        /// </summary>
        public double Apply(double raw) => raw * (1 + Ri / Rf) - Vf * (Ri / Rf);
    }

    public string Source { get; init; } = "";
    public Dictionary<int, Rail> Voltages { get; init; } = new();
    public Dictionary<int, string> Temperatures { get; init; } = new();
    public Dictionary<int, string> Fans { get; init; } = new();
}
