namespace Tormero.Core.Collectors;

/// <summary>
/// A feature that can read one part of the machine and hand it back as a <see cref="Section"/>.
///
/// Every check has this shape: no input, produce rows. Writing that shape down makes a
/// report the same call for every feature instead of a hand-maintained switch per collector.
/// </summary>
public interface ICollector
{
    /// <summary>The heading printed above this collector's rows in a report and a menu.</summary>
    string Title { get; }

    /// <summary>Reads the machine and returns one section of facts.</summary>
    Section Collect();
}
