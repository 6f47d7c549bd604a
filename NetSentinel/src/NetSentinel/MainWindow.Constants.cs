/*
 * Shared, read-only settings for the main window. They cover time spans for globe labels, scan
 * checks, bans, brute-force counting and trails, the globe and WebView2 folders, one HTTP client,
 * and the brushes and axis steps used for drawing. Every field is static and readonly, so all
 * windows share one set, built before the type is first used. The nested types hold per-source
 * scan tracking and the flow and pulse data drawn on the map.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using NetSentinel.Firewall;
using NetSentinel.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using MediaBrush = System.Windows.Media.Brush;
using MediaPoint = System.Windows.Point;
using Ellipse = System.Windows.Shapes.Ellipse;
using Line = System.Windows.Shapes.Line;
using Path = System.IO.Path;

namespace NetSentinel;

public partial class MainWindow : Window
{
    private static readonly TimeSpan GlobeLabelLife = TimeSpan.FromSeconds(40);

    // Where the globe comes from, and where the WebView2 profile lives. Without an
    // explicit user data folder the profile goes beside the program, which may not
    // be writable.
    private static readonly string GlobeFolder = Path.Combine(AppContext.BaseDirectory, "Data", "globe");

    private static readonly string GlobeUserData = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "NetSentinel", "webview2");

    private static readonly TimeSpan ScanBanLength = TimeSpan.FromHours(1);

    /// <summary>
    /// One client serves every license call; a request that runs past twenty seconds is cancelled
    /// with an exception instead of waiting.
    /// </summary>
    private static readonly HttpClient LicenseHttp = new() { Timeout = TimeSpan.FromSeconds(20) };

    private static readonly TimeSpan BruteWindow = TimeSpan.FromMinutes(10);

    private static readonly TimeSpan TrailLife = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Colors for inbound, outbound and home points and for label text, muted text, label fill and
    /// label border.
    /// </summary>
    private static readonly SolidColorBrush InboundBrush = Frozen(245, 184, 0);
    private static readonly SolidColorBrush OutboundBrush = Frozen(236, 141, 182);
    private static readonly SolidColorBrush HomeBrush = Frozen(77, 143, 240);
    private static readonly SolidColorBrush InkBrush = Frozen(45, 50, 59);
    private static readonly SolidColorBrush MutedInkBrush = Frozen(95, 104, 117);
    private static readonly SolidColorBrush LabelFillBrush = Frozen(255, 255, 255);
    private static readonly SolidColorBrush LabelLineBrush = Frozen(213, 220, 229);
    /// <summary>
    /// Candidate axis steps, in ascending order from 5 up to 14400.
    /// </summary>
    private static readonly int[] AxisSteps = [5, 10, 15, 30, 60, 120, 300, 600, 900, 1800, 3600, 7200, 14400];

    // Translucent blue chart fill.
    private static readonly MediaBrush ChartFill = new SolidColorBrush(
        Color.FromArgb(0x33, 0x4D, 0x8F, 0xF0));

    /// <summary>
    /// Text and background pairs for protocol tags, given as hex color strings.
    /// </summary>
    private static readonly MediaBrush TcpBrush = Frozen("#3D6FD0");
    private static readonly MediaBrush TcpBackground = Frozen("#E6EFFD");
    private static readonly MediaBrush UdpBrush = Frozen("#8A4BD0");
    private static readonly MediaBrush UdpBackground = Frozen("#F1E9FB");

    /// <summary>
    /// ScanWindow is sixty seconds and ScanQuiet is ten minutes, so the quiet span is ten times the
    /// window.
    /// </summary>
    private static readonly TimeSpan ScanWindow = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan ScanQuiet = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Mutable tracking state whose public fields are changed in place; the class has no locking of
    /// its own.
    /// </summary>
    private sealed class ScanWatch
    {
        public DateTime Since;
        /// <summary>
        /// A HashSet, so a port seen twice is counted once.
        /// </summary>
        public readonly HashSet<int> Ports = [];
        /// <summary>
        /// Starts at DateTime.MinValue, earlier than any real timestamp, which marks that no alert
        /// time has been stored yet.
        /// </summary>
        public DateTime LastAlert = DateTime.MinValue;
    }

    /// <summary>
    /// Iso is nullable; as a record, two flows with equal Iso, direction and Count compare equal.
    /// </summary>
    private sealed record MapFlow(string? Iso, bool Inbound, int Count);

    /// <summary>
    /// Positional record properties are init-only, so a moved pulse is a new instance made with a
    /// with-expression.
    /// </summary>
    private sealed record MapPulse(Ellipse Dot, MapFlow Flow, double Progress);
}
