/*
 * An immutable row for a list, holding its kind, target, label, button caption, button visibility
 * and an optional source object.
 */
using NetSentinel.Firewall;
using System.Windows;

namespace NetSentinel;

public sealed class ListEntry(
    string kind,
    string target,
    string label,
    string buttonText,
    Visibility buttonVisibility,
    object? source = null)
{
    public string Kind { get; } = kind;
    public string Target { get; } = target;
    public string Label { get; } = label;
    public string ButtonText { get; } = buttonText;
    public Visibility ButtonVisibility { get; } = buttonVisibility;
    /// <summary>
    /// Source stays null unless the caller passes one.
    /// </summary>
    public object? Source { get; } = source;
}
