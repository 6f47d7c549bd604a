/*
 * Reports battery details as rows of a Section. Read chooses a source and returns BatteryInfo
 * records: JSON from an environment variable, WMI on Windows, or sysfs on Linux. Collect then
 * turns each record into rows, and the capacity, wear and cycle rows appear only when the
 * BatteryHealth feature is licensed. On Windows, Win32_Battery telemetry is merged with root\WMI
 * classes keyed by InstanceName, and the telemetry rows are paired with those instances by
 * position. Both readers store capacities in mWh, rates in W (negative while discharging) and
 * voltage in V.
 */
using System.Globalization;
using System.Management;
using System.Text.Json;
using Tormero.Core.App;
using Tormero.Core.Licensing;

namespace Tormero.Core.Collectors;

/// <summary>
/// Primary-battery readings for the Hardware section. Design vs. full-charge capacity
/// gives wear level, charge-cycle count gives usage, and the instantaneous
/// rate/voltage figures are what a deeper battery read-out reports.
/// </summary>
public sealed class BatteryCollector : ICollector
{
    public string Title => "Battery";

    public Section Collect()
    {
        var section = new Section(Title);
        var batteries = Read();
        // With no battery found, the section is returned holding only its title.
        if (batteries.Count == 0) return section;

        // The licence is checked once, and the result applies to every battery in the loop.
        bool health = Licensing.Licensing.Has(Feature.BatteryHealth);
        foreach (var b in batteries)
        {
            // With several batteries, each gets its own subsection named after it. A single
            // battery writes straight into the top section, so its name is added as a row instead.
            Section s = batteries.Count > 1 ? section.Sub(b.Name) : section;
            if (batteries.Count == 1) s.Add("Name", b.Name);
            s.Add("Manufacturer", b.Manufacturer);
            s.Add("Chemistry", b.Chemistry);
            s.Add("Charge", b.ChargePercent is { } pct ? $"{pct} %" : null);
            s.Add("State", b.State);
            // Rates within 0.05 W of zero are hidden. The sign picks the label, so a rate of -12.5
            // W is shown as "Discharging at 12.5 W".
            if (b.RateW is { } rateW && Math.Abs(rateW) > 0.05)
                s.Add(rateW > 0 ? "Charging at" : "Discharging at", $"{Math.Abs(rateW):0.0} W");
            s.Add("Voltage", b.VoltageV is { } v ? $"{v:0.00} V" : null);

            if (health)
            {
                s.Add("Design capacity", Wh(b.DesignMWh));
                s.Add("Full charge capacity", Wh(b.FullMWh));
                s.Add("Wear level", b.WearPercent is { } w ? $"{w:0.0} %" : null);
                s.Add("Condition", b.Condition);
                // A cycle count of zero or null is left out. N0 adds group separators in the
                // current culture, for example 1,234.
                s.Add("Cycle count", b.Cycles is { } c && c > 0 ? c.ToString("N0") : null);
                if (b.DesignMWh is null && b.FullMWh is null)
                    s.Note("This battery does not report its design and full-charge capacity.");
            }
            else if (b.DesignMWh is not null || b.Cycles is not null)
            {
                s.Note("Battery health - wear level, full-charge against design capacity, cycle " +
                       "count - is part of TORMERO Technician.");
            }
        }
        return section;
    }

    /// <summary>
    /// Turns mWh into Wh with one decimal, so 45000 becomes "45.0 Wh". Null, zero or negative input
    /// gives null.
    /// </summary>
    static string? Wh(long? mWh) => mWh is > 0 ? $"{mWh.Value / 1000.0:0.0} Wh" : null;

    /// <summary>Reads what the machine reports. Tests override via env TORMERO_TEST_BATTERY.</summary>
    public static List<BatteryInfo> Read()
    {
        var test = Environment.GetEnvironmentVariable("TORMERO_TEST_BATTERY");
        // A JSON list in this variable replaces all hardware reading. A JSON null becomes an empty
        // list.
        if (!string.IsNullOrEmpty(test))
            return JsonSerializer.Deserialize<List<BatteryInfo>>(test) ?? new();

        // Any exception from the platform readers is logged and turned into an empty list. Other
        // operating systems also get an empty list.
        try
        {
            if (OperatingSystem.IsWindows()) return ReadWindows();
            if (OperatingSystem.IsLinux()) return ReadLinux();
        }
        catch (Exception ex) { AppLog.Warn("battery: " + ex.Message); }
        return new();
    }

    // Windows exposes more than one battery-shaped thing: Win32_Battery is power-management
    // telemetry (current state, percentage, chemistry), while design/full/cycles live
    // in root\WMI classes that are only populated on some machines. So read the telemetry
    // first, then try to enrich each entry from the WMI ones, matching by position.
    static List<BatteryInfo> ReadWindows()
    {
        var rows = Wmi.Query("SELECT Name, EstimatedChargeRemaining, BatteryStatus, Chemistry FROM Win32_Battery");
        if (rows.Count == 0) return new();

        // Builds a case-insensitive map from InstanceName to WMI object. Rows with no InstanceName
        // are skipped, and if the class query fails the map is simply empty.
        Dictionary<string, ManagementObject> By(string cls)
        {
            var map = new Dictionary<string, ManagementObject>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // The namespace is written with a backslash: root\WMI.
                foreach (var q in Wmi.Query("SELECT * FROM " + cls, @"root\WMI"))
                    if (Wmi.Str(q, "InstanceName") is { } inst) map[inst] = q;
            }
            catch { }
            return map;
        }

        var statics = By("BatteryStaticData");
        var fulls = By("BatteryFullChargedCapacity");
        var cycles = By("BatteryCycleCount");
        var statuses = By("BatteryStatus");

        // The instance list comes from the static-data, full-charge and status keys. Cycle counts
        // are attached only when their InstanceName matches one of these.
        var instances = statics.Keys.Union(fulls.Keys).Union(statuses.Keys).ToList();
        var list = new List<BatteryInfo>();

        // Without any root\WMI data, one entry is made per Win32_Battery row. It carries only
        // name, chemistry, charge percentage and state.
        if (instances.Count == 0)
        {
            foreach (var q in rows)
                list.Add(new BatteryInfo(Wmi.Str(q, "Name") ?? "Battery", null, Chem(Wmi.U32(q, "Chemistry")),
                    null, null, null, null, null,
                    (int?)Wmi.U32(q, "EstimatedChargeRemaining"), State(Wmi.U32(q, "BatteryStatus")),
                    null, null));
            return list;
        }

        int i = 0;
        foreach (var inst in instances)
        {
            statics.TryGetValue(inst, out var st);
            fulls.TryGetValue(inst, out var fu);
            cycles.TryGetValue(inst, out var cy);
            statuses.TryGetValue(inst, out var stat);
            // The telemetry row for each instance is chosen by position. If there are more
            // instances than Win32_Battery rows, the first row is reused.
            var tel = i < rows.Count ? rows[i] : rows[0];
            i++;

            long? design = st is null ? null : (long?)Wmi.U32(st, "DesignedCapacity");
            long? full = fu is null ? null : (long?)Wmi.U32(fu, "FullChargedCapacity");
            long? remaining = stat is null ? null : (long?)Wmi.U32(stat, "RemainingCapacity");
            int? cycle = cy is null ? null : (int?)Wmi.U32(cy, "CycleCount");

            double? rateW = null, voltage = null;
            // The state starts from the Win32_Battery status code and may be overridden below by
            // the BatteryStatus flags.
            string state = State(Wmi.U32(tel, "BatteryStatus"));
            if (stat is not null)
            {
                // Rates arrive in mW and are divided by 1000. The discharge rate is negated so
                // Collect can label it by sign, so a DischargeRate of 12500 becomes -12.5 W.
                bool charging = Wmi.Bool(stat, "Charging") == true;
                bool discharging = Wmi.Bool(stat, "Discharging") == true;
                // Voltage may report zero rather than unknown - skip non-positive values.
                if (charging && Wmi.U32(stat, "ChargeRate") is { } chargeMw) rateW = chargeMw / 1000.0;
                else if (discharging && Wmi.U32(stat, "DischargeRate") is { } dischargeMw) rateW = -dischargeMw / 1000.0;
                if (Wmi.U32(stat, "Voltage") is { } mv and > 0) voltage = mv / 1000.0;
                state = charging ? "Charging"
                      : discharging ? "On battery"
                      : Wmi.Bool(stat, "PowerOnline") == true ? "Plugged in, not charging"
                      : state;
            }

            // When telemetry has no percentage, it is derived from remaining over full capacity.
            // For example, 30000 and 50000 mWh give 60.
            int? pct = (int?)Wmi.U32(tel, "EstimatedChargeRemaining");
            if (pct is null && remaining is > 0 && full is > 0)
                pct = (int)Math.Round(remaining.Value * 100.0 / full.Value);

            list.Add(new BatteryInfo(
                st is null ? Wmi.Str(tel, "Name") ?? "Battery" : Wmi.Str(st, "DeviceName") ?? Wmi.Str(tel, "Name") ?? "Battery",
                st is null ? null : Wmi.Str(st, "ManufactureName"),
                Chem(Wmi.U32(tel, "Chemistry")),
                st is null ? null : Wmi.Str(st, "SerialNumber"),
                design is > 0 ? design : null,
                full is > 0 ? full : null,
                remaining,
                cycle,
                pct,
                state,
                rateW,
                voltage));
        }
        return list;
    }

    /// <summary>
    /// Maps Win32_Battery status codes to text. Any code not listed gives null.
    /// </summary>
    static string? State(uint? s) => s switch
    {
        1 => "On battery", 2 => "Plugged in", 3 => "Fully charged", 4 => "Low",
        5 => "Critical", 6 => "Charging", 7 => "Charging (high)", 8 => "Charging (low)",
        9 => "Charging (critical)", 11 => "Partially charged", _ => null,
    };

    /// <summary>
    /// Maps Win32_Battery chemistry codes to text. Any code not listed gives null.
    /// </summary>
    static string? Chem(uint? c) => c switch
    {
        3 => "Lead acid", 4 => "Nickel cadmium", 5 => "Nickel metal hydride",
        6 => "Lithium-ion", 7 => "Zinc air", 8 => "Lithium polymer", _ => null,
    };

    // Linux sysfs power_supply: one directory per battery (BAT0, BAT1...) with energy_*
    // (µWh) or charge_* (µAh) - where only charge_* is reported, energy is derived from
    // design voltage x charge. power_now is µW, always positive, with status saying which direction.
    static List<BatteryInfo> ReadLinux()
    {
        var list = new List<BatteryInfo>();
        // Without the sysfs power_supply directory, no batteries are reported.
        if (!Directory.Exists("/sys/class/power_supply")) return list;

        foreach (var dir in Directory.GetDirectories("/sys/class/power_supply"))
        {
            // Reads one attribute file of this entry, trimmed. A missing or unreadable file gives
            // null.
            string? F(string f)
            {
                try
                {
                    var p = Path.Combine(dir, f);
                    return File.Exists(p) ? File.ReadAllText(p).Trim() : null;
                }
                catch { return null; }
            }

            // Parses the attribute as an integer with the invariant culture. A missing or
            // non-numeric value gives null.
            long? L(string f) => long.TryParse(F(f), NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;

            // Reads energy_*, falling back to charge_* x voltage for hardware that reports
            // in µAh instead.
            long? Energy(string energy, string charge, double volts)
            {
                // For example, energy_full of 50000000 µWh becomes 50000 mWh, and charge_full of
                // 4000000 µAh at 11.4 V becomes 4000 × 11.4 = 45600 mWh.
                if (L(energy) is { } e) return e / 1000L;
                if (L(charge) is { } c && volts > 0) return (long)(c / 1000.0 * volts);
                return null;
            }

            // Only entries whose type file says Battery are kept. Other power supplies are
            // skipped.
            if (F("type") != "Battery") continue;
            // Design voltage falls back to the present voltage, then to 0. At 0 volts the
            // charge-based fallback in Energy returns null. Microvolts become volts, so 11400000
            // becomes 11.4.
            var designV = L("voltage_min_design") ?? L("voltage_now") ?? 0;
            double volts = designV / 1_000_000.0;
            var powerUw = L("power_now");
            var status = F("status");
            list.Add(new BatteryInfo(
                Path.GetFileName(dir),
                F("manufacturer"),
                F("technology"),
                F("serial_number"),
                Energy("energy_full_design", "charge_full_design", volts),
                Energy("energy_full", "charge_full", volts),
                Energy("energy_now", "charge_now", volts),
                (int?)L("cycle_count"),
                (int?)L("capacity"),
                status switch
                {
                    "Charging" => "Charging",
                    "Discharging" => "On battery",
                    "Full" => "Fully charged",
                    "Not charging" => "Plugged in, not charging",
                    _ => status,
                },
                powerUw is { } pu ? (status == "Discharging" ? -pu : pu) / 1_000_000.0 : null,
                L("voltage_now") is { } vnow ? vnow / 1_000_000.0 : null));
        }
        return list;
    }
}
