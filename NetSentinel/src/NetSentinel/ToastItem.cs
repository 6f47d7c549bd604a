/*
 * Display data for one alert card; the badge text and label depend on whether the event is a
 * warning.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using NetSentinel.Firewall;
using NetSentinel.Models;

namespace NetSentinel;

/// <summary>One notification card. Holds the event it was raised for.</summary>
public sealed class ToastItem(NetworkEvent alert, string title, DateTime shownAt)
{
    public NetworkEvent Event { get; } = alert;
    public string Title { get; } = title;
    public DateTime ShownAt { get; } = shownAt;

    public bool Warning => Event.Warning;
    public string BadgeText => Warning ? "!" : "NEW";
    public string BadgeLabel => Warning ? Localization.T("ToastBadgeWarn") : Localization.T("ToastBadgeInfo");
    /// <summary>
    /// Trim removes the space left when Remote or Suffix is empty, so an empty Suffix yields the
    /// remote alone.
    /// </summary>
    public string Detail => $"{Event.Remote} {Event.Suffix}".Trim();
}
