/*
 * Records that pair temperatures with fan duty percentages and group one fan's curve settings with
 * its raw string.
 */
using System.Collections.Generic;

namespace Tormero.Core.Kernel;

public sealed record FanPoint(int TempC, int DutyPercent);

/// <summary>
/// Record equality compares Points by list reference, not by the points the list holds.
/// </summary>
public sealed record FanCurve(
    int Index, string Fan, string Mode, string Source,
    int? DutyNow, int? FixedDuty,
    List<FanPoint> Points, int? CriticalC, string Raw,
    int? TargetC = null, int? SourceTemp = null);
