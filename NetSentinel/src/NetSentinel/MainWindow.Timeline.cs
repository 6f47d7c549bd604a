using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using NetSentinel.Models;
using NetSentinel.Monitoring;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;

namespace NetSentinel;

public partial class MainWindow : Window
{
    /// <summary>
    /// Drag mode chosen on mouse-down: move the whole window, or resize it by its left or right
    /// edge.
    /// </summary>
    private enum TimelineDrag { None, Move, Left, Right }

    /// <summary>
    /// A null pinned end means live, so ViewEnd follows the newest sample.
    /// </summary>
    private bool IsLiveView => _viewEnd is null;

    // The end of the visible range: pinned, or live (newest sample).
    private DateTime Now => _last?.Time ?? DateTime.Now;
    private DateTime ViewEnd => _viewEnd ?? Now;

    // The window can never be longer than the data that actually exists.
    private double ViewSeconds
    {
        // Until touched, the window spans ALL collected traffic so every
        // bar appears. The first chart movement moves onto the fixed scale.
        get => _timelineTouched ? _viewSeconds : SpanSeconds;
        // The Math.Max keeps the upper bound at or above the lower one, because Math.Clamp throws
        // when max is below min (as in a session shorter than MinWindowSeconds).
        set => _viewSeconds = Math.Clamp(value, MinWindowSeconds, Math.Max(MinWindowSeconds, SpanSeconds));
    }

    private DateTime ViewStart => ViewEnd.AddSeconds(-ViewSeconds);
    private DateTime SpanStart => _traffic.SessionStart;
    /// <summary>
    /// Floored at one second so a brand-new session never yields a zero or negative span.
    /// </summary>
    private double SpanSeconds => Math.Max(1, (Now - SpanStart).TotalSeconds);

    /// <summary>
    /// The strip scale is 3 px per second, and times before start are clamped to x = 0. For
    /// example, 100 s after start gives x = 300.
    /// </summary>
    private static double TimeToX(DateTime start, DateTime time) =>
        Math.Max(0, (time - start).TotalSeconds * 3);

    /// <summary>
    /// Inverse of TimeToX against the span start: x = 300 gives start + 100 s.
    /// </summary>
    private DateTime XToTime(double x) => SpanStart.AddSeconds(Math.Max(0, x) / 3);

    /// <summary>Smallest "nice" step (in seconds) whose pixel span fits LabelSpacing.</summary>
    private static double AxisStep()
    {
        foreach (var step in AxisSteps)
        {
            // A step is wide enough when its pixel span reaches LabelSpacing. For example, a 30 s
            // step is 90 px.
            if (step * 3d >= LabelSpacing)
            {
                return step;
            }
        }
        // No step is wide enough, so use the largest one.
        return AxisSteps[^1];
    }

    /// <summary>Redraws the strip: traffic chart over the full span, labels, and the view rectangle.</summary>
    private void DrawTimeline()
    {
        var width = TimelineScroll.ActualWidth;
        if (width < 40)
        {
            return; // not laid out yet
        }

        // At least the viewport width, otherwise the span at 3 px/s plus 24 px of padding. For
        // example, a 600 s span gives 1824 px.
        var canvasWidth = Math.Max(width, SpanSeconds * 3 + 24);
        TimelineCanvas.Width = canvasWidth;
        TimelineCanvas.Height = StripHeight;
        TimelineCanvas.Children.Clear();
        TimelineLiveButton.Visibility = _timelineTouched ? Visibility.Visible : Visibility.Collapsed;

        var accent = (Brush)FindResource("AccentBrush");
        var line = (Brush)FindResource("LineBrush");
        var buckets = _traffic.Buckets;

        // Area chart of the full span: floored amplitude, so a session with
        // no real traffic stays FLAT instead of trickle noise climbing to
        // look like a spike.
        if (buckets.Count > 0)
        {
            // The peak is floored at MinPeakBytes and shared by both series, so download and
            // upload are drawn on the same scale.
            var peak = Math.Max(MinPeakBytes,
                Math.Max(buckets.Max(b => b.Down), buckets.Max(b => b.Up)));
            var down = new PointCollection(buckets.Count);
            var up = new PointCollection(buckets.Count);
            foreach (var bucket in buckets)
            {
                var x = TimeToX(SpanStart, bucket.Time);
                // The peak value reaches 36 px above ChartBottom.
                down.Add(new Point(x, ChartBottom - bucket.Down / peak * 36));
                up.Add(new Point(x, ChartBottom - bucket.Up / peak * 36));
            }
            AddArea(TimelineCanvas, down, ChartBottom,
                (Brush)FindResource("DownAreaBrush"), (Brush)FindResource("DownBrush"), 1);
            AddArea(TimelineCanvas, up, ChartBottom,
                (Brush)FindResource("UpAreaBrush"), (Brush)FindResource("UpBrush"), 1);
        }

        // Outside the window (before a manual move) nothing is excluded.
        var extremeStart = TimeToX(SpanStart, ViewStart);
        // Clamped so the window never runs past the right edge of the canvas.
        var extremeEnd = Math.Min(TimeToX(SpanStart, ViewEnd), canvasWidth);
        // At least 8 px wide so a tiny window stays visible and grabbable.
        var windowWidth = Math.Max(8, extremeEnd - extremeStart);

        // Dim what lies outside the window on either side.
        var dim = new SolidColorBrush(Color.FromArgb(0x38, 0x14, 0x1B, 0x26));
        // Dimming appears only once touched, because before that the window covers the whole span.
        if (_timelineTouched && extremeStart > 0)
        {
            AddBlock(0, 4, extremeStart, 40, dim);
        }

        if (_timelineTouched && extremeEnd < canvasWidth)
        {
            AddBlock(extremeEnd, 4, canvasWidth - extremeEnd, 40, dim);
        }

        // Clock-time labels measured from the start of the traffic IN REAL
        // TIME: the same second always gets the same x on every zoom and
        // pan, and the axis never extends past what was actually captured.
        var step = AxisStep();
        // Rounds the span start's seconds-since-midnight up to a multiple of the step. For
        // example, 10:00:07 with a 30 s step gives (36007 + 29) / 30 * 30 = 36030, which is
        // 10:00:30.
        var first = ((long)(SpanStart - SpanStart.Date).TotalSeconds + (long)step - 1) / (long)step * (long)step;
        for (var t = SpanStart.Date.AddSeconds(first); t <= Now; t = t.AddSeconds(step))
        {
            var x = TimeToX(SpanStart, t);
            // Labels outside the canvas are skipped.
            if (x < 0 || x > canvasWidth)
            {
                continue;
            }

            // Centred on the tick by shifting 22 px left, then clamped so the label stays within
            // the canvas.
            AddText(TimelineCanvas, t.ToString(step < 60 ? "HH:mm:ss" : "HH:mm"),
                Math.Clamp(x - 22, 0, canvasWidth - 44), LabelsY, 9.5);
        }

        // Spine (under the chart) + draggable window rectangle.
        TimelineCanvas.Children.Add(new Rectangle { Width = canvasWidth, Height = 4, RadiusX = 2, RadiusY = 2, Fill = line });
        // Children[^1] is the spine that was just added.
        Canvas.SetLeft(TimelineCanvas.Children[^1], 0);
        Canvas.SetTop(TimelineCanvas.Children[^1], 60);
        var window = new Rectangle
        {
            Width = windowWidth,
            Height = 4,
            RadiusX = 2,
            RadiusY = 2,
            Fill = _timelineTouched
                ? new SolidColorBrush(Color.FromArgb(0x96, 0x4D, 0x8F, 0xF0))
                : line
        };
        Canvas.SetLeft(window, extremeStart);
        Canvas.SetTop(window, 60);
        TimelineCanvas.Children.Add(window);

        // Grab handles, only once touched (until then the window spans
        // everything and the handles shown nothing to grab).
        var surface = (Brush)FindResource("SurfaceBrush");
        if (_timelineTouched)
        {
            foreach (var handle in new[] { extremeStart, extremeStart + windowWidth })
            {
                var dot = new Ellipse { Width = HandleSize, Height = HandleSize, Fill = surface, Stroke = accent, StrokeThickness = 1.5 };
                // Clamped 7 px in from each edge and shifted left by 7, so a dot at either end of
                // the canvas is not cut off.
                Canvas.SetLeft(dot, Math.Clamp(handle, 7, canvasWidth - 7) - 7);
                Canvas.SetTop(dot, 55);
                TimelineCanvas.Children.Add(dot);
            }
        }

        // Mirror the main view: catch up to the newest samples when live.
        if (IsLiveView)
        {
            // Queued at Loaded priority so the scroll runs after layout has applied the new canvas
            // width.
            Dispatcher.BeginInvoke(TimelineScroll.ScrollToRightEnd, DispatcherPriority.Loaded);
        }
    }

    /// <summary>A filled block at an absolute canvas position.</summary>
    private void AddBlock(double left, double top, double width, double height, Brush fill)
    {
        var block = new Rectangle { Width = width, Height = height, Fill = fill };
        Canvas.SetLeft(block, left);
        Canvas.SetTop(block, top);
        TimelineCanvas.Children.Add(block);
    }

    /// <summary>The strip positions a window, so switching to it from a
    /// collapsed graph first expands the graph where the action happens.</summary>
    private void ShowGraphView()
    {
        if (ViewGraph.IsChecked != true)
        {
            ViewGraph.IsChecked = true;
        }
    }

    /// <summary>Click the strip: jump there, or grab/drag the window.</summary>
    private void Timeline_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (TimelineScroll.ActualWidth < 40)
        {
            return;
        }

        ShowGraphView();

        var x = e.GetPosition(TimelineCanvas).X;

        // The first retouch starts at the default 5 minutes, right where
        // clicked: until then the chart keeps its fixed scale untouched.
        if (!_timelineTouched)
        {
            _timelineTouched = true;
            _viewSeconds = DefaultWindowSeconds;
            // The new end is the clicked time plus half the window, which centres the window on
            // the click.
            SetView(XToTime(x).AddSeconds(DefaultWindowSeconds / 2), DefaultWindowSeconds);
            ScrollWindowIntoView();
        }

        // Recomputed after the first-touch SetView, so the click now lands inside the new window
        // and is handled below as a move or an edge grab.
        var extremeStart = TimeToX(SpanStart, ViewStart);
        var extremeEnd = TimeToX(SpanStart, ViewEnd);

        // The left edge is tested first, so on a window narrower than twice EdgeGrab the left edge
        // wins.
        if (Math.Abs(x - extremeStart) <= EdgeGrab)
        {
            _drag = TimelineDrag.Left;
        }
        else if (Math.Abs(x - extremeEnd) <= EdgeGrab)
        {
            _drag = TimelineDrag.Right;
        }
        else if (x > extremeStart && x < extremeEnd)
        {
            _drag = TimelineDrag.Move;
        }
        else
        {
            // Jump: center the current window width on the clicked point.
            SetView(XToTime(x).AddSeconds(ViewSeconds / 2), ViewSeconds);
            _drag = TimelineDrag.Move;
            ScrollWindowIntoView();
        }

        // Drag start is snapshotted. MouseMove always works from these values rather than from the
        // previous move, so clamping does not accumulate drift.
        _dragX = x;
        _dragEnd = ViewEnd;
        _dragSeconds = ViewSeconds;
        // Capture keeps the drag working when the pointer leaves the canvas.
        TimelineCanvas.CaptureMouse();
        Redraw();
    }

    private void Timeline_MouseMove(object sender, MouseEventArgs e)
    {
        // Moves with the button released are ignored even while a drag mode is set.
        if (_drag == TimelineDrag.None || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        // Converts pixels to seconds at 3 px per second.
        var deltaSeconds = (e.GetPosition(TimelineCanvas).X - _dragX) / 3;
        switch (_drag)
        {
            case TimelineDrag.Move:
                SetView(_dragEnd.AddSeconds(deltaSeconds), _dragSeconds);
                break;
            case TimelineDrag.Left:
                // The end stays fixed, so dragging the left edge leftward (negative delta) widens
                // the window.
                SetView(_dragEnd, _dragSeconds - deltaSeconds);
                break;
            case TimelineDrag.Right:
                // End and width grow by the same amount, which keeps the start fixed.
                SetView(_dragEnd.AddSeconds(deltaSeconds), _dragSeconds + deltaSeconds);
                break;
        }

        Redraw();
    }

    private void Timeline_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_drag == TimelineDrag.None)
        {
            return;
        }

        _drag = TimelineDrag.None;
        TimelineCanvas.ReleaseMouseCapture();
    }

    /// <summary>Scroll the strip so the window sits centered in the viewport.</summary>
    private void ScrollWindowIntoView()
    {
        var center = (TimeToX(SpanStart, ViewStart) + TimeToX(SpanStart, ViewEnd)) / 2;
        var target = center - TimelineScroll.ViewportWidth / 2;
        TimelineScroll.ScrollToHorizontalOffset(Math.Clamp(target, 0, TimelineScroll.ScrollableWidth));
    }

    /// <summary>Applies a view, clamped into [span start + min window, now]. Returning to "now" goes live.</summary>
    private void SetView(DateTime end, double seconds)
    {
        // Must run first, because the origin clamp below uses the clamped width.
        ViewSeconds = seconds; // clamped into [MinWindowSeconds, span]
        var now = Now;
        if (end > now)
        {
            end = now;
        }

        // Keeps ViewStart from falling before the span start.
        var fromOrigin = SpanStart.AddSeconds(ViewSeconds);
        if (end < fromOrigin)
        {
            end = fromOrigin;
        }

        // An end within 2 s of the newest sample snaps back to live.
        _viewEnd = (now - end).TotalSeconds < 2 ? null : end;
    }

    private void TimelineLive_Click(object sender, RoutedEventArgs e)
    {
        ShowGraphView();
        // Restore the untouched default: all traffic, autoscale, live.
        _timelineTouched = false;
        _viewEnd = null;
        Redraw();
        TimelineScroll.ScrollToRightEnd();
    }

    private void ShowToastSettings()
    {
        InAppToastSetting.IsChecked = _settings.InAppToasts;
    }

    private void InAppToast_Changed(object sender, RoutedEventArgs e)
    {
        // Skips the change events raised while settings are being loaded or synced
        // programmatically.
        if (_loadingSettings)
        {
            return;
        }

        _settings.InAppToasts = InAppToastSetting.IsChecked == true;
        _settings.Save();
        if (!_settings.InAppToasts)
        {
            _toastHost?.Clear();
        }
    }

    private void ShowToast(NetworkEvent alert)
    {
        if (!_settings.InAppToasts)
        {
            return;
        }

        // One shared host window for all toasts.
        _toastHost ??= new ToastHostWindow();
        var title = alert.Warning ? Localization.T("ToastWarning") : Localization.T("ToastFirstActivity");
        _toastHost.Push(new ToastItem(alert, title, DateTime.UtcNow));
    }

    private void AddressMode_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingSettings)
        {
            return;
        }

        // Either radio set counts. Any other sender selects IP mode.
        var names = sender is RadioButton radio && radio.Name is "AddrNames" or "AddrNamesT";
        _settings.ShowHostNames = names;
        _settings.Save();

        // Setting IsChecked below raises this handler again, and the flag makes those calls return
        // early.
        _loadingSettings = true;
        try
        {
            HostNamesSetting.IsChecked = names;
            AddrNames.IsChecked = names;
            AddrIp.IsChecked = !names;  // keep the two switches in lockstep
            AddrNamesT.IsChecked = names;
            AddrIpT.IsChecked = !names;
        }
        finally
        {
            _loadingSettings = false;
        }

        // Redraw names/IPs right away instead of on the next poll.
        if (_last is not null)
        {
            RenderTraffic(_last);
            RenderConnections();
        }
    }

    /// <summary>VirusTotal IP page, without running IP reputation in the app.</summary>
    private static void OpenVirusTotalIp(string ip)
    {
        if (string.IsNullOrEmpty(ip))
        {
            return;
        }

        // UseShellExecute is needed on .NET to open a URL in the default browser.
        Process.Start(new ProcessStartInfo("https://www.virustotal.com/gui/ip-address/" + ip)
        {
            UseShellExecute = true
        });
    }

    /// <summary>Host (rDNS) when names are shown, plus the always-visible
    /// port; otherwise the plain endpoint.</summary>
    internal string DisplayEndpoint(IPEndPoint endpoint)
    {
        // The lookup is requested whether or not names are shown.
        DnsNames.Request(endpoint.Address);
        var name = _last is not null ? DnsNames.Name(endpoint.Address.ToString()) : null;
        return WindowRules.Endpoint(endpoint, _settings.ShowHostNames, name);
    }

    internal string DisplayIp(string ip)
    {
        if (IPAddress.TryParse(ip, out var parsed))
        {
            DnsNames.Request(parsed);
        }

        return (_settings.ShowHostNames ? DnsNames.Name(ip) : null) ?? ip;
    }

    private void SetBars(ItemsControl control, string name, List<BarRow> rows)
    {
        // Percent is truncated to an int, so changes under one whole percent do not rebind the
        // control.
        var signature = string.Join("|", rows.Select(r => $"{r.Label}:{r.Value}:{(int)r.Percent}:{r.Ip}"));
        if (_barSignatures.TryGetValue(name, out var previous) && previous == signature)
        {
            return;
        }

        _barSignatures[name] = signature;
        control.ItemsSource = rows;
    }

    /// <summary>Reconciles the live grid IN PLACE: surviving connections keep
    /// their row object (untouched rows don't rebind, so nothing re-animates)
    /// and keep their position, matching the stable LocalPort sort. Genuinely
    /// new connections are inserted where they sort, so only THEY pop in.</summary>
    private void SyncConnections(IReadOnlyList<ConnectionRow> rows)
    {
        var keys = new HashSet<string>(rows.Select(RowKey));
        // Removal runs backwards so the indexes still to be visited stay valid.
        for (var i = _connectionRows.Count - 1; i >= 0; i--)
        {
            if (!keys.Contains(RowKey(_connectionRows[i])))
            {
                _connectionRows.RemoveAt(i);
            }
        }

        for (var i = 0; i < rows.Count; i++)
        {
            var key = RowKey(rows[i]);
            if (i < _connectionRows.Count && RowKey(_connectionRows[i]) == key)
            {
                if (!_connectionRows[i].Equals(rows[i]))
                {
                    // Replaced only when unequal, so unchanged rows keep their bound object.
                    _connectionRows[i] = rows[i]; // only when it really changed
                }
                continue;
            }

            // Out of place: find it later in the list, else insert it here.
            int from = -1;
            // Search only after i, because positions before i are already final.
            for (var j = i + 1; j < _connectionRows.Count; j++)
            {
                if (RowKey(_connectionRows[j]) == key) { from = j; break; }
            }

            if (from > i)
            {
                _connectionRows.Move(from, i);
            }
            else
            {
                _connectionRows.Insert(i, rows[i]);
            }
        }

        // Drops leftovers so the count matches the new list.
        while (_connectionRows.Count > rows.Count)
        {
            _connectionRows.RemoveAt(_connectionRows.Count - 1);
        }
    }

    /// <summary>
    /// State is part of the key, so a state change is treated as removing one row and inserting
    /// another, not as an in-place update.
    /// </summary>
    private static string RowKey(ConnectionRow r) => $"{r.Pid}|{r.Protocol}|{r.Local}|{r.Remote}|{r.State}";

    private List<ConnectionRow> WithGroupHeaders(IReadOnlyList<ConnectionRow> rows)
    {
        var result = new List<ConnectionRow>(rows.Count + 16);
        // GroupBy keeps groups in order of first appearance, so the incoming sort decides group
        // order.
        foreach (var group in rows.GroupBy(GroupKeyOf))
        {
            var list = group.ToList();
            var collapsed = _collapsedGroups.Contains(group.Key);
            var hosts = list.Select(r => r.RemoteEndpoint?.Address.ToString())
                .Where(a => a is not null).Distinct().Count();
            var pids = string.Join(", ", list.Select(m => m.Pid).Distinct().OrderBy(p => p));
            // Header row: Pid is -1 and the Local text field is "group:" plus the key.
            result.Add(new ConnectionRow(
                list[0].Icon, list[0].ProcessName, string.Empty, string.Empty, "group:" + group.Key, string.Empty, string.Empty, -1,
                list[0].ProtocolBrush, list[0].ProtocolBackground, StateBrushOf(string.Empty))
            {
                ProcessPath = list[0].ProcessPath,
                IsGroupHeader = true,
                GroupKey = group.Key,
                GroupCollapsed = collapsed,
                GroupCount = list.Count,
                GroupHosts = hosts,
                GroupPids = pids
            });
            // A collapsed group contributes only its header.
            if (!collapsed)
            {
                result.AddRange(list);
            }
        }

        return result;
    }

    // Groups by full image path, falling back to the process name.
    private static string GroupKeyOf(ConnectionRow r) =>
        !string.IsNullOrEmpty(r.ProcessPath) ? r.ProcessPath! : "name:" + r.ProcessName;

    private void ConnectionsGrid_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        var row = (e.OriginalSource as DependencyObject);
        // Walks up the visual tree from the clicked element to its DataGridRow.
        while (row is not null && row is not DataGridRow)
        {
            row = System.Windows.Media.VisualTreeHelper.GetParent(row);
        }

        if (row is DataGridRow { Item: ConnectionRow { IsGroupHeader: true } header })
        {
            // Remove returns false when the key is absent, so one click toggles the collapsed
            // state.
            if (!_collapsedGroups.Remove(header.GroupKey))
            {
                _collapsedGroups.Add(header.GroupKey);
            }
            RenderConnections();
        }
    }
}
