/*
 * A connection-list row model that can also act as a collapsible group header. It exposes
 * ready-made strings and Visibility values for UI binding. Selection is not stored on the row
 * itself: Selected reads and writes a static dictionary keyed by the row's composite Key. A
 * rebuilt row with the same Key therefore reports itself as selected.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Net;

namespace NetSentinel.Models;

// Selected rows survive filter/refresh because selection is kept by key.
public static class SocketSelection
{
    /// <summary>
    /// Static and shared by every row; maps each Key to the row instance most recently marked
    /// selected.
    /// </summary>
    public static Dictionary<string, ConnectionRow> Chosen { get; } = new();
}

public sealed record ConnectionRow(
    ImageSource? Icon,
    string ProcessName,
    string Protocol,
    string State,
    string Local,
    string Remote,
    string Service,
    int Pid,
    Brush ProtocolBrush,
    Brush ProtocolBackground,
    Brush StateBrush)
{
    public string ProcessPath    { get; init; } = string.Empty;
    public IPEndPoint? LocalEndpoint    { get; init; }
    public IPEndPoint? RemoteEndpoint   { get; init; }
    public bool   IsTcp                 { get; init; }
    public string Country               { get; init; } = string.Empty;
    public ImageSource? Flag            { get; init; }
    public string RemoteTitle           { get; init; } = string.Empty;
    public string RemoteSub             { get; init; } = string.Empty;
    public string RemoteTag             { get; init; } = string.Empty;
    public bool   IsLoopback            { get; init; }
    public bool   IsGroupHeader  { get; init; }
    public bool   GroupCollapsed { get; init; }
    public int    GroupCount     { get; init; }
    public int    GroupHosts     { get; init; }
    public string GroupKey       { get; init; } = string.Empty;
    public string GroupPids      { get; init; } = string.Empty;

    public string GroupArrow   => GroupCollapsed ? "▸" : "▾";
    /// <summary>
    /// For example, GroupCount 1, GroupHosts 3 and GroupPids "12, 40" give the singular connection
    /// word, the plural host word and "PID 12, 40", joined by middle dots.
    /// </summary>
    public string GroupSummary => $"{GroupCount} {(GroupCount == 1 ? Localization.T("ConnSingular") : Localization.T("ConnPlural"))} · {GroupHosts} {(GroupHosts == 1 ? Localization.T("HostSingular") : Localization.T("HostPlural"))} · PID {GroupPids}";

    /// <summary>
    /// Header and child visibilities are always opposites, so exactly one template shows per row.
    /// </summary>
    public Visibility ChildVisibility  => IsGroupHeader ? Visibility.Collapsed : Visibility.Visible;
    public Visibility HeaderVisibility => IsGroupHeader ? Visibility.Visible   : Visibility.Collapsed;

    /// <summary>
    /// Uses an exact, case-sensitive match; only established rows show the dot instead of the state
    /// text.
    /// </summary>
    public bool IsEstablished     => State == "ESTABLISHED";
    public Visibility DotVisibility        => IsEstablished ? Visibility.Visible   : Visibility.Collapsed;
    public Visibility StateTextVisibility  => IsEstablished ? Visibility.Collapsed : Visibility.Visible;
    public Visibility RemoteSubVisibility  => RemoteSub.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility RemoteTagVisibility  => RemoteTag.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

    public bool HasRemote     => RemoteEndpoint != null;

    /// <summary>
    /// State, icon and brushes are not part of the key, so a row keeps its selection when its state
    /// changes.
    /// </summary>
    public string Key => $"{Pid}|{Protocol}|{Local}|{Remote}";

    public bool Selected
    {
        get => SocketSelection.Chosen.ContainsKey(Key);
        set
        {
            // Assigning true on any instance with an equal Key replaces the stored row with this
            // one.
            if (value) SocketSelection.Chosen[Key] = this;
            else SocketSelection.Chosen.Remove(Key);
        }
    }
}
