using System.Collections.Generic;

namespace Tormero.Core.Kernel;

/* ─── SPD (memory module data) export model ─────────────────────── */

public sealed class DimmSpd
{
  public int    Slot          { get; set; }
  public string Type          { get; set; } = "";   /* DDR3 / DDR4 / DDR5 */
  public string? ModuleType   { get; set; }         /* "RDIMM" / "Mini-DIMM" — null if the SPD doesn't say */
  public int    CapacityMb    { get; set; }
  public int    Ranks         { get; set; }
  public int    DeviceWidth   { get; set; }
  public int    BusWidth      { get; set; }
  public bool   Ecc           { get; set; }
  public string? Manufacturer { get; set; }
  public string? DramManufacturer { get; set; }
  public string? PartNumber   { get; set; }
  public string? Revision     { get; set; }
  public string? ManufactureDate { get; set; }
  /// <summary>
  /// Speed doubles this and snaps it: 1333 gives 2666, which is 40 × 66.6667, so the grade is
  /// DDR4-2667 (1333 MHz). A null or zero value shows just the type.
  /// </summary>
  public double? MaxMhz       { get; set; }   /* SPD speed, MHz */
  /// <summary>
  /// Both lists start empty and are never null unless a setter assigns null, so an export with no
  /// decoded set carries an empty list.
  /// </summary>
  public List<SpdTiming> Jedec { get; set; } = new();   /* the SPD's default timing sets */
  public List<SpdTiming> Profiles { get; set; } = new();
  public string? ProfileKind  { get; set; }      /* which published profile this is ("XMP 2.0", "EXPO", "DDR5 profile") */
  public double? TemperatureC { get; set; }      /* module thermal sensor — null when there is none */
  public string? Note         { get; set; }          /* decoder caveats */

  /** The speed as a grade name: twice the clock, snapped to the nearest multiple of
   *  66.67 MHz, followed by the clock itself. Without a clock, just the type. */
  public string Speed => MaxMhz is > 0
    ? $"{Type}-{Math.Round(MaxMhz.Value * 2 / 66.6667) * 66.6667:0} ({MaxMhz:0} MHz)"
    : Type;
}

/** One SPD timing set. */
public sealed class SpdTiming
{
  public string Name  { get; set; } = "";   /* "JEDEC #2", "XMP 3.0 Profile 1", "EXPO-II" */
  public double Mhz   { get; set; }
  public double Cl    { get; set; }
  public int Trcd     { get; set; }
  public int Trp      { get; set; }
  public int Tras     { get; set; }
  public int Trc      { get; set; }
  public double? Voltage { get; set; }   /* V, null when the profile doesn't store one */
}
