using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace NetSentinel.Models;

/// <summary>Wspólny stan zaznaczeń i rozwinięć wierszy aplikacji, trzymany po ścieżce pliku.</summary>
public static class FirewallSelection
{
    /// <summary>Ścieżki zaznaczone checkboxem – jedyne źródło prawdy dla blokady zbiorczej.</summary>
    public static HashSet<string> Checked { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Ścieżki, których gałąź drzewa rozwinął użytkownik.</summary>
    public static HashSet<string> Expanded { get; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Record equality compares every field, the positional ones and the live values' backing fields.
/// Checked and expansion state are keyed by Path in FirewallSelection, so they survive when a row
/// is replaced by a fresh record.
/// </summary>
public sealed record AppRow(string Name, string Path, int Connections, bool Blocked) : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    bool SetLive<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        // Unchanged values raise no PropertyChanged, so a refresh with identical numbers does not
        // make bindings redraw.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }

    // Kopiuje wartości na żywo ze świeżego rekordu tej samej binarki do trwałego obiektu.
    public void TakeLiveValues(AppRow fresh)
    {
        // Each assignment goes through SetLive, so only the values that differ from the fresh
        // record raise a notification. Blocked, InBlocked, OutBlocked and the signature fields are
        // init-only and are not copied.
        DownRate = fresh.DownRate;
        UpRate = fresh.UpRate;
        Traffic = fresh.Traffic;
        TrafficWidth = fresh.TrafficWidth;
        Sockets = fresh.Sockets;
        Hosts = fresh.Hosts;
        HostFlag = fresh.HostFlag;
        MoreHosts = fresh.MoreHosts;
    }

    // Etykiety przycisku/statusu liczone z Blocked.
    public string ActionText => Blocked ? Localization.T("Unblock") : Localization.T("Block");
    public string StateText => Blocked ? Localization.T("StateBlocked") : Localization.T("StateAllowed");

    // Blokada per kierunek (przychodzący/wychodzący). Każdy chip ma własny wygląd (✓/⊘ + kolor).
    public bool InBlocked { get; init; }
    public bool OutBlocked { get; init; }
    /// <summary>
    /// These labels are fixed English strings, unlike ActionText and StateText, which are
    /// localized.
    /// </summary>
    public string InStateText => InBlocked ? "Blocked" : "Allowed";
    public string OutStateText => OutBlocked ? "Blocked" : "Allowed";

    // Pędzle zamrożone, współdzielone przez wszystkie wiersze.
    static readonly System.Windows.Media.Brush BlockedText = Frozen(229, 83, 75);
    static readonly System.Windows.Media.Brush BlockedFill = Frozen(252, 228, 226);
    static readonly System.Windows.Media.Brush AllowedText = Frozen(138, 143, 152);
    static readonly System.Windows.Media.Brush AllowedFill = Frozen(241, 242, 245);
    public System.Windows.Media.Brush InBackground => InBlocked ? BlockedFill : AllowedFill;
    public System.Windows.Media.Brush InForeground => InBlocked ? BlockedText : AllowedText;
    public string InIcon => InBlocked ? "⊘" : "✓";
    public System.Windows.Media.Brush OutBackground => OutBlocked ? BlockedFill : AllowedFill;
    public System.Windows.Media.Brush OutForeground => OutBlocked ? BlockedText : AllowedText;
    public string OutIcon => OutBlocked ? "⊘" : "✓";

    static System.Windows.Media.Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        // A frozen brush is read-only and can be shared across rows and threads without copying.
        brush.Freeze();
        return brush;
    }
    public ImageSource? Icon { get; init; }
    public string Version { get; init; } = "";
    string _hosts = string.Empty;
    public string Hosts { get => _hosts; set => SetLive(ref _hosts, value); }
    public ImageSource? HostFlag { get => _hostFlag; set => SetLive(ref _hostFlag, value); }
    ImageSource? _hostFlag;

    // liczba pozostałych adresów – pokazywana nakładką +N
    int _moreHosts;
    public int MoreHosts
    {
        get => _moreHosts;
        // MoreHostsText and MoreHostsVisibility are computed from MoreHosts, so they are announced
        // only when the count actually changed. For example, going from 3 to 0 hides the +N badge.
        set { if (!SetLive(ref _moreHosts, value)) return; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MoreHostsText))); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MoreHostsVisibility))); }
    }

    // prędkości pobierania/wysyłania i ruch jako tekst
    string _downRate = string.Empty;
    public string DownRate { get => _downRate; set => SetLive(ref _downRate, value); }
    string _upRate = string.Empty;
    public string UpRate { get => _upRate; set => SetLive(ref _upRate, value); }
    string _traffic = string.Empty;
    public string Traffic { get => _traffic; set => SetLive(ref _traffic, value); }

    // szerokość paska ruchu w kolumnie Traffic
    double _trafficWidth;
    public double TrafficWidth { get => _trafficWidth; set => SetLive(ref _trafficWidth, value); }

    public string VirusTotal => string.Empty;

    // Połączenia należące do aplikacji.
    IReadOnlyList<ConnectionRow> _sockets = Array.Empty<ConnectionRow>();
    public IReadOnlyList<ConnectionRow> Sockets { get => _sockets; set => SetLive(ref _sockets, value); }

    // Stan checkboxa trzymany w FirewallSelection.Checked (po ścieżce).
    public bool Checked
    {
        // A record with a null Path does not throw here: HashSet takes a null item without calling
        // the comparer on it.
        get => FirewallSelection.Checked.Contains(Path);
        // Setting this raises no PropertyChanged, so other rows that share the same Path only see
        // the new state after they rebind.
        set { if (value) FirewallSelection.Checked.Add(Path); else FirewallSelection.Checked.Remove(Path); }
    }

    // producent pliku wykonywalnego; domyślnie pusty
    public string Publisher { get; init; } = "";
    // podpis cyfrowy; Suspicious ma pierwszeństwo w SignatureText
    public bool Signed { get; init; }
    public bool Suspicious { get; init; }
    /// <summary>
    /// The Suspicious flag wins over Signed, so a suspicious but signed file still shows the
    /// suspicious label.
    /// </summary>
    public string SignatureText => Suspicious ? Localization.T("SignatureSuspiciousShort") : Signed ? Localization.T("SignatureSignedShort") : Localization.T("SignatureUnsigned");

    // nakładka w prawym górnym rogu kapsuły IP pokazuje się tylko gdy jest co doliczyć
    public string MoreHostsText => $"+{MoreHosts}";
    /// <summary>
    /// The count must be above zero for the badge to show, so zero and any negative value both keep
    /// it collapsed.
    /// </summary>
    public System.Windows.Visibility MoreHostsVisibility => MoreHosts > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
}
