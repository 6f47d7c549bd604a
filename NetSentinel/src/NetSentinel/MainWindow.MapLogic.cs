using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using NetSentinel.Map;
using NetSentinel.Models;

namespace NetSentinel;

// Interactive map. Arcs and flow pulses are drawn on the map canvas above the
// country shapes. Hovering near a connection shows a card.
public partial class MainWindow
{
    private void CreateCountryLabels()
    {
        foreach (var place in CountryShapes.Labels)
        {
            var label = new TextBlock { Text = place.Name, FontSize = 10.5, Foreground = MutedInkBrush };
            label.Opacity = 0.85;
            label.Visibility = Visibility.Collapsed;
            label.IsHitTestVisible = false;
            MapCanvas.Children.Add(label);
            _countryLabels.Add((place, label));
        }
    }

    private void PositionCountryLabels(double w, double h)
    {
        foreach (var (place, label) in _countryLabels)
        {
            var point = Project(place.Lon, place.Lat, w, h);
            // Fraction of the world width the country spans, scaled by zoom. Example: a 36 degree
            // span on an 1000 px canvas at zoom 2 gives 36/360*1000*2 = 200 px.
            double spanPx = place.LonSpan / 360.0 * w * _mapZoom;   // country width at the current zoom
            // Labels appear only when zoomed in, wide enough on screen (at least 50 px) and with
            // their centre strictly inside the canvas; at zoom 1.0 every label stays hidden.
            bool show = _mapZoom > 1.0 && spanPx >= 50 &&
                        point.X > 0 && point.X < w && point.Y > 0 && point.Y < h;
            label.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (show)
            {
                // Measure with unbounded size so DesiredSize is valid before centring the label on
                // its point.
                label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(label, point.X - label.DesiredSize.Width / 2);
                Canvas.SetTop(label, point.Y - label.DesiredSize.Height / 2);
            }
        }
    }

    private void MapCanvas_SizeChanged(object sender, SizeChangedEventArgs e) => LayoutMap();

    // Geometry follows zoom. Everything is recomputed from the same projection,
    // so arcs, pulses and country labels all move together.
    private void LayoutMap()
    {
        double w = MapCanvas.ActualWidth, h = MapCanvas.ActualHeight;
        // Nothing to lay out before the canvas has a real size or the land path exists.
        if (w <= 0 || h <= 0 || _landPath == null) return;

        // Rebuild the country geometry only when the canvas size changed.
        if (CountryShapes.IsLoaded && _landSize != new Size(w, h))
        {
            _landPath.Data = CountryShapes.Build(w, h);
            _landSize = new Size(w, h);
        }

        // Zoom and pan are applied as a transform; the stroke width is kept constant on screen.
        _landPath.RenderTransform = new MatrixTransform(_mapZoom, 0, 0, _mapZoom, w / 2 - _mapU * w * _mapZoom, h / 2 - _mapV * h * _mapZoom);
        // Dividing by zoom cancels the transform's scaling, so the outline stays 0.6 px on screen
        // at any zoom.
        _landPath.StrokeThickness = 0.6 / _mapZoom;
        // Overlays are placed in screen coordinates via Project, not through the transform, so
        // each is repositioned after every zoom or pan.
        PositionCountryLabels(w, h);
        PositionHome();
        RedrawArcs();
        RebuildPulses();
    }

    private void PositionHome()
    {
        if (_homeDot == null || _homeRing == null || _homeIpText == null) return;
        if (_home == null || MapCanvas.ActualWidth <= 0)
        {
            _homeDot.Visibility = Visibility.Collapsed;
            _homeRing.Visibility = Visibility.Collapsed;
            _homeIpText.Visibility = Visibility.Collapsed;
            return;
        }

        var p = Project(_home.Value.Lon, _home.Value.Lat, MapCanvas.ActualWidth, MapCanvas.ActualHeight);
        _homeDot.Visibility = Visibility.Visible;
        _homeRing.Visibility = Visibility.Visible;
        Canvas.SetLeft(_homeDot, p.X - 5);
        Canvas.SetTop(_homeDot, p.Y - 5);
        // Public IP sits to the right of the marker. Hidden until the lookup
        // resolves so the dot never carries an empty label.
        _homeIpText.Visibility = _publicIp == null ? Visibility.Collapsed : Visibility.Visible;
        // Empty text when no IP is known, so a stale address never remains after the lookup is
        // cleared.
        _homeIpText.Text = _publicIp ?? string.Empty;
        Canvas.SetLeft(_homeIpText, p.X + 14);
        Canvas.SetTop(_homeIpText, p.Y - 8);
    }

    private void RedrawArcs()
    {
        // Old arcs are always removed first, so a hidden map or missing home location leaves no
        // arcs behind.
        ClearArcs();
        if (_home == null || MapCanvas.ActualWidth <= 0 || !_mapActive) return;

        double w = MapCanvas.ActualWidth, h = MapCanvas.ActualHeight;
        var home = Project(_home.Value.Lon, _home.Value.Lat, w, h);

        // Faded trail of individual connections (single lines).
        var now = DateTime.Now;
        int drawn = 0;
        // The loop stops at the first expired event, which assumes _history is ordered newest
        // first.
        foreach (var e in _history)
        {
            double age = (now - e.Time).TotalSeconds;
            if (age > TrailLife.TotalSeconds) break;
            // Caps the trail at 300 arcs per redraw.
            if (drawn >= 300) break;
            // Events whose country has no centroid draw nothing and do not count toward the cap.
            if (!CountryCentroids.TryGet(e.Iso, out var point)) continue;
            // Linear fade from 0.55 for a brand new event to 0 at TrailLife; the floor of 0.05
            // keeps the oldest arcs faintly visible.
            double fade = 0.55 * (1 - age / TrailLife.TotalSeconds);
            AddArc(home, Project(point.Lon, point.Lat, w, h), e.Inbound, 1.0, Math.Max(0.05, fade));
            drawn++;
        }

        // Countries with a current flow get a thicker arc on top, scaled by count.
        foreach (var flow in _mapFlows)
        {
            if (!CountryCentroids.TryGet(flow.Iso, out var point)) continue;
            // Logarithmic growth capped at 3.5. Example: count 1 gives 1 + ln 2 ≈ 1.69, count 20
            // gives 1 + ln 21 ≈ 4.04, clamped to 3.5.
            double thickness = Math.Min(1.0 + Math.Log(flow.Count + 1), 3.5);
            AddArc(home, Project(point.Lon, point.Lat, w, h), flow.Inbound, thickness, 0.9);
        }
    }

    private void AddArc(Point home, Point remote, bool inbound, double thickness, double opacity)
    {
        var path = new Path
        {
            Data = new PathGeometry(new[]
            {
                new PathFigure(home, new[] { ArcSegment(home, remote) }, false)
            }),
            Stroke = inbound ? InboundBrush : OutboundBrush,
            StrokeThickness = thickness,
            Opacity = opacity
        };
        _arcShapes.Add(path);
        MapCanvas.Children.Add(path);
    }

    private void RebuildPulses()
    {
        if (_home == null || MapCanvas.ActualWidth <= 0 || !_mapActive)
        {
            ClearPulses();
            return;
        }

        var targets = new List<MapFlow>();
        foreach (var flow in _mapFlows)
        {
            // Each flow gets between 1 and 3 dots; a count of zero or less still yields one.
            int reps = Math.Min(Math.Max(1, flow.Count), 3); // 1-3 by activity
            // The total is capped at MaxPulses, so flows late in the list may get no dots.
            for (int i = 0; i < reps && targets.Count < MaxPulses; i++)
                targets.Add(flow);
        }

        for (int i = 0; i < targets.Count; i++)
        {
            // Existing dots are reused by index to avoid recreating canvas elements each layout;
            // their progress is kept so motion continues smoothly.
            if (i < _pulses.Count)
            {
                // Reuse the existing dot; the record is replaced with the new flow.
                var existing = _pulses[i];
                _pulses[i] = existing with { Flow = targets[i] };
                ApplyPulseStyle(existing.Dot, targets[i]);
            }
            else
            {
                var dot = new Ellipse { Width = 7, Height = 7 };
                ApplyPulseStyle(dot, targets[i]);
                // New dots start staggered along the arc. Example: index 2 of 4 targets starts at
                // progress 0.5.
                _pulses.Add(new MapPulse(dot, targets[i], (double)i / Math.Max(1, targets.Count)));
                MapCanvas.Children.Add(dot);
            }
        }

        // Extra dots beyond the new target count are trimmed from the end of the list.
        while (_pulses.Count > targets.Count)
        {
            MapCanvas.Children.Remove(_pulses[^1].Dot);
            _pulses.RemoveAt(_pulses.Count - 1);
        }
    }

    private static void ApplyPulseStyle(Ellipse dot, MapFlow flow)
    {
        var brush = flow.Inbound ? InboundBrush : OutboundBrush;
        dot.Fill = brush;
        dot.Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            Color = brush.Color,
            BlurRadius = 12,
            ShadowDepth = 0,
            Opacity = 1
        };
    }

    private void MoveMapPulses()
    {
        // Skipped while the globe view is shown.
        if (_globeShown) return; // the globe owns this animation
        if (_home == null || MapCanvas.ActualWidth <= 0) return;

        double w = MapCanvas.ActualWidth, h = MapCanvas.ActualHeight;
        var home = Project(_home.Value.Lon, _home.Value.Lat, w, h);
        // Advances the animation clock by a fixed step per call.
        _mapClock += 0.05;

        // Home node breathing halo.
        if (_homeRing != null && _homeRing.Visibility == Visibility.Visible)
        {
            // Maps the sine wave into 0..1, giving a breathing cycle of about 2π / (2.4 × 0.05) ≈
            // 52 calls.
            double phase = (Math.Sin(_mapClock * 2.4) + 1) / 2;     // 0..1 breath
            double size = HandleSize + phase * 16;                  // expanding halo
            _homeRing.Width = size;
            _homeRing.Height = size;
            // The halo fades as it grows, from full opacity down to 0.2.
            _homeRing.Opacity = 1 - phase * 0.8;
            Canvas.SetLeft(_homeRing, home.X - size / 2);
            Canvas.SetTop(_homeRing, home.Y - size / 2);
        }

        // Advance each pulse. It travels inward for inbound traffic and
        // outward for outbound traffic.
        for (int i = 0; i < _pulses.Count; i++)
        {
            var pulse = _pulses[i];
            // Progress wraps from 1 back to 0, so each dot loops along its arc 40 calls per trip.
            double progress = (pulse.Progress + 0.025) % 1;
            _pulses[i] = pulse with { Progress = progress };
            // The result is ignored here; pulses are only built from flows in _mapFlows, whose
            // centroid is then taken as given.
            CountryCentroids.TryGet(pulse.Flow.Iso, out var point);
            var remote = Project(point.Lon, point.Lat, w, h);
            // Inbound dots run from the remote point to home, outbound ones from home to the
            // remote point, along the same curve the arc uses.
            var p = pulse.Flow.Inbound ? ArcPoint(remote, home, progress) : ArcPoint(home, remote, progress);
            // Offset by half of the 7 px diameter, so the dot's centre sits on the curve.
            Canvas.SetLeft(pulse.Dot, p.X - 3.5);
            Canvas.SetTop(pulse.Dot, p.Y - 3.5);
        }
    }

    private void ClearArcs()
    {
        foreach (var arc in _arcShapes) MapCanvas.Children.Remove(arc);
        _arcShapes.Clear();
    }

    private void ClearPulses()
    {
        foreach (var p in _pulses) MapCanvas.Children.Remove(p.Dot);
        _pulses.Clear();
    }

    // Hovering near a connection shows a card with IP, process and country.
    // Aim for a connection within HoverRadius px; closer wins.
    private void MapCanvas_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // While dragging, mouse motion pans the map instead of hit-testing, and any hover card is
        // hidden.
        if (_mapDragging)
        {
            var dp = e.GetPosition(MapCanvas);
            double mw = MapCanvas.ActualWidth, mh = MapCanvas.ActualHeight;
            if (mw > 0 && mh > 0)
            {
                // Converts the pixel movement into map fractions at the current zoom. Example: a
                // 100 px drag on a 1000 px canvas at zoom 2 moves the centre by 0.05.
                _mapU -= (dp.X - _dragFrom.X) / (mw * _mapZoom);
                _mapV -= (dp.Y - _dragFrom.Y) / (mh * _mapZoom);
                _dragFrom = dp;
                ClampMapView();
                LayoutMap();
            }
            HideHoverCard();
            return;
        }
        if (!_mapActive || _hoverCard == null) return;

        var pos = e.GetPosition(MapCanvas);
        double w = MapCanvas.ActualWidth, h = MapCanvas.ActualHeight;
        var now = DateTime.Now;

        MapEvent? hit = null;
        // Only events closer than HoverRadius qualify, and each closer one replaces the previous
        // best.
        double best = HoverRadius;
        foreach (var candidate in _history)
        {
            if (now - candidate.Time > TrailLife) break;
            if (!CountryCentroids.TryGet(candidate.Iso, out var point)) continue;
            double d = (Project(point.Lon, point.Lat, w, h) - pos).Length;
            if (d < best)
            {
                best = d;
                hit = candidate;
            }
        }

        if (hit == null) { HideHoverCard(); return; }

        _hoverTitle.Text = $"{hit.Arrow} {hit.Ip}:{hit.Port}";
        _hoverApp.Text = hit.App;
        var direction = hit.Inbound ? Localization.T("MapInbound") : Localization.T("MapOutbound");
        _hoverMeta.Text = $"{hit.Country}  ·  {direction}  ·  {hit.TimeText}";
        _hoverCard.Visibility = Visibility.Visible;
        // Measure before placing so the card stays inside the map area.
        _hoverCard.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        // Place the card 16 px below-right of the cursor, but clamp it to 8 px inside every edge
        // of the canvas.
        Canvas.SetLeft(_hoverCard, Math.Max(8, Math.Min(pos.X + 16, w - _hoverCard.DesiredSize.Width - 8)));
        Canvas.SetTop(_hoverCard, Math.Max(8, Math.Min(pos.Y + 16, h - _hoverCard.DesiredSize.Height - 8)));
    }

    private void MapCanvas_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e) => HideHoverCard();

    // Double-click: back to the initial whole-world view. A single left button
    // drags the map so zoomed countries can be reached.
    private void MapCanvas_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A double click resets the view and does not start a drag.
        if (e.ClickCount == 2) { ResetMapView(); e.Handled = true; return; }
        _mapDragging = true;
        _dragFrom = e.GetPosition(MapCanvas);
        // Mouse capture keeps move and button-up events arriving even when the pointer leaves the
        // canvas during a drag.
        MapCanvas.CaptureMouse();
        e.Handled = true;
    }

    private void MapCanvas_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _mapDragging = false;
        MapCanvas.ReleaseMouseCapture();
    }

    // Zoom around the cursor so the point under it stays put.
    private void MapCanvas_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        double w = MapCanvas.ActualWidth, h = MapCanvas.ActualHeight;
        if (w <= 0 || h <= 0) return;
        // Anchor on the same centred projection Project uses (zoom centre is
        // the map midpoint), so the point under the cursor stays put.
        var pos = e.GetPosition(MapCanvas);
        // Map fraction under the cursor before zooming, inverted from Project.
        double uCursor = _mapU + (pos.X - w / 2) / (w * _mapZoom);
        double vCursor = _mapV + (pos.Y - h / 2) / (h * _mapZoom);
        _mapZoom *= e.Delta > 0 ? 1.25 : 0.8;
        // Zoom is clamped before the centre is solved, so the anchor uses the zoom that is
        // actually applied.
        ClampMapView();
        // Solves for the centre that puts the same map fraction back under the cursor.
        _mapU = uCursor - (pos.X - w / 2) / (w * _mapZoom);
        _mapV = vCursor - (pos.Y - h / 2) / (h * _mapZoom);
        // Clamped again because the solved centre may fall outside the panning limits.
        ClampMapView();
        LayoutMap();
        e.Handled = true;
    }

    private void ResetMapView()
    {
        _mapZoom = 1.0;
        _mapU = 0.5;
        _mapV = 0.5;
        LayoutMap();
    }

    // Keep at least part of the map visible — never pan off into nothing.
    private void ClampMapView()
    {
        // Zoom stays between 1x (whole world) and 8x.
        _mapZoom = Math.Clamp(_mapZoom, 1.0, 8.0);
        // Half the visible span in map fractions. At zoom 1 the centre is pinned to 0.5; at zoom 4
        // it may range from 0.125 to 0.875, so the view never leaves the map.
        double margin = 0.5 / _mapZoom;
        _mapU = Math.Clamp(_mapU, margin, 1 - margin);
        _mapV = Math.Clamp(_mapV, margin, 1 - margin);
    }

    // Keep the newest event in view while zoomed in. Skipped when zoomed out
    // (nothing to follow) and while the user has toggled follow off.
    private void FollowNewest()
    {
        if (!_mapFollow || _mapZoom <= 1.0 || _history.Count == 0) return;
        // _history[0] is taken as the newest event.
        if (!CountryCentroids.TryGet(_history[0].Iso, out var c)) return;
        // Converts longitude and latitude into the map fractions used for the centre (lon 0, lat 0
        // gives 0.5, 0.5).
        _mapU = (c.Lon + 180) / 360;
        _mapV = (90 - c.Lat) / 180;
        ClampMapView();
        LayoutMap();
    }

    private void HideHoverCard()
    {
        if (_hoverCard != null) _hoverCard.Visibility = Visibility.Collapsed;
    }

    private void CreateHoverCard()
    {
        _hoverTitle = new TextBlock { FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = InkBrush };
        _hoverApp = new TextBlock { FontSize = 12, Foreground = InkBrush, Margin = new Thickness(0, 2, 0, 0) };
        _hoverMeta = new TextBlock { FontSize = 11, Foreground = MutedInkBrush, Margin = new Thickness(0, 2, 0, 0) };
        _hoverCard = new Border
        {
            Background = LabelFillBrush,
            BorderBrush = LabelLineBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 7, 14, 7),
            Child = new StackPanel { Children = { _hoverTitle, _hoverApp, _hoverMeta } },
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Colors.Black, BlurRadius = 18, ShadowDepth = 2, Opacity = 0.2
            }
        };
        MapCanvas.Children.Add(_hoverCard);
    }

    // ---- Geometry helpers ----

    // Centred, zoomed equirectangular projection shared by arcs, pulses and
    // labels, so they stay welded to their countries.
    private Point Project(double lon, double lat, double w, double h)
    {
        // Equirectangular position scaled by zoom, then shifted so the point (_mapU, _mapV) sits
        // at the canvas centre.
        return new Point((lon + 180) / 360 * w * _mapZoom + w / 2 - _mapU * w * _mapZoom,
               (90 - lat) / 180 * h * _mapZoom + h / 2 - _mapV * h * _mapZoom);
    }

    private static QuadraticBezierSegment ArcSegment(Point from, Point to)
        => new(ArcControl(from, to), to, true);

    private static Point ArcControl(Point from, Point to)
    {
        var mid = new Point((from.X + to.X) / 2, (from.Y + to.Y) / 2);
        // The control point is raised by 30% of the chord length, so longer connections arch
        // higher; negative Y is up on screen.
        double lift = Math.Sqrt(Math.Pow(to.X - from.X, 2) + Math.Pow(to.Y - from.Y, 2)) * 0.30;
        return new Point(mid.X, mid.Y - lift);
    }

    private static Point ArcPoint(Point from, Point to, double t)
    {
        var control = ArcControl(from, to);
        double u = 1 - t;
        // Quadratic Bézier formula evaluated with the same control point as ArcSegment, so pulses
        // ride exactly on the drawn arcs.
        return new Point(u * u * from.X + 2 * u * t * control.X + t * t * to.X,
               u * u * from.Y + 2 * u * t * control.Y + t * t * to.Y);
    }

    private static SolidColorBrush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        // Frozen brushes are read-only and can be shared across elements and threads.
        brush.Freeze();
        return brush;
    }
}
