using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Media;

namespace NetSentinel.Map;

/// <summary>
/// Country outlines for the globe's lit land and visited markers.
/// </summary>
/// <remarks>
/// Read from a GeoJSON file on a background thread with System.Text.Json, kept as
/// (lon, lat) rings, and turned into a frozen equirectangular geometry on request.
/// </remarks>
public static class CountryShapes
{
    /// <summary>
    /// The path is fixed relative to the executable, so the file must be copied to Data/globe
    /// beside the build output.
    /// </summary>
    private static readonly string FilePath =
        Path.Combine(AppContext.BaseDirectory, "Data", "globe", "countries.geo.json");

    /// <summary>
    /// A null value means not loaded yet; Build draws an empty geometry until this is set.
    /// </summary>
    private static List<(double Lon, double Lat)[]>? _segments;
    private static List<CountryLabel> _labels = [];

    /// <summary>True once the data has loaded; the projector's trigger to build.</summary>
    public static bool IsLoaded => _segments != null;

    /// <summary>
    /// One anchor per country, for carrying names onto the globe.
    /// </summary>
    public static IReadOnlyList<CountryLabel> Labels => _labels;

    /// <summary>
    /// Loads <c>Data/globe/countries.geo.json</c> off the UI thread.
    /// </summary>
    /// <remarks>Never throws: a missing or malformed file leaves the globe without labels.</remarks>
    public static Task<bool> LoadAsync()
    {
        return Task.Run(() =>
        {
            try
            {
                (List<(double Lon, double Lat)[]> shapes, List<CountryLabel> labels) = Read(FilePath);
                // Labels are assigned before segments, so by the time IsLoaded turns true the
                // matching labels are already in place.
                _labels = labels;
                _segments = shapes;
                return true;
            }
            catch (Exception ex) when (ex is IOException or JsonException
                                            or UnauthorizedAccessException
                                            or KeyNotFoundException
                                            or InvalidOperationException)
            {
                // Only these exception types are caught; other failures fault the returned task
                // instead of yielding false.
                return false;
            }
        });
    }

    /// <summary>Builds (and freezes) a geometry for the viewport dimensions.</summary>
    /// <remarks>A frozen Geometry is thread-safe to draw.</remarks>
    public static Geometry Build(double width, double height)
    {
        var sg = new StreamGeometry();
        // Before loading finishes, an empty frozen geometry is returned, which draws nothing.
        if (_segments is { } shapes)
        {
            using (StreamGeometryContext ctx = sg.Open())
            {
                foreach ((double Lon, double Lat)[] shape in shapes)
                {
                    // Every stored shape has at least three points (see Flush), so shape[0] exists
                    // and rest is never empty.
                    ctx.BeginFigure(ToPoint(shape[0], width, height), isFilled: true, isClosed: true);
                    var rest = new System.Windows.Point[shape.Length - 1];
                    for (int i = 1; i < shape.Length; i++) rest[i - 1] = ToPoint(shape[i], width, height);
                    ctx.PolyLineTo(rest, isStroked: true, isSmoothJoin: true);
                }
            }
        }

        // Freezing lets the geometry be built on one thread and drawn on another.
        sg.Freeze();
        return sg;
    }

    private static System.Windows.Point ToPoint((double Lon, double Lat) p, double width, double height)
    {
        // Equirectangular: on a 360 by 180 viewport, (lon 10, lat 51) maps to x 190, y 39;
        // latitude is flipped because screen y grows downward.
        return new System.Windows.Point(
            (p.Lon + 180.0) / 360.0 * width,
            (90.0 - p.Lat) / 180.0 * height);
    }

    /// <summary>One pass: the outlines and a label per country come from the same file.</summary>
    private static (List<(double Lon, double Lat)[]> Segments, List<CountryLabel> Labels) Read(string path)
    {
        var segments = new List<(double Lon, double Lat)[]>();
        var labels = new List<CountryLabel>();
        using var stream = File.OpenRead(path);
        using JsonDocument doc = JsonDocument.Parse(stream);
        foreach (JsonElement feature in doc.RootElement.GetProperty("features").EnumerateArray())
        {
            JsonElement geom = feature.GetProperty("geometry");
            // A missing type becomes empty, and unknown types add no rings; a name on such a
            // feature then finds no rings and gets no label.
            string type = geom.GetProperty("type").GetString() ?? string.Empty;
            JsonElement coords = geom.GetProperty("coordinates");
            // This records where this feature's rings start, so LabelOf only measures rings added
            // for this feature.
            int before = segments.Count;

            switch (type)
            {
                case "Polygon":
                    AddPolygon(coords, segments);
                    break;
                case "MultiPolygon":
                    foreach (JsonElement polygon in coords.EnumerateArray())
                        AddPolygon(polygon, segments);
                    break;
            }

            // A feature without a name contributes no anchor.
            string? name = feature.TryGetProperty("properties", out JsonElement props)
                            && props.TryGetProperty("name", out JsonElement n)
                ? n.GetString() : null;
            // Interior lakes are drawn without labels.
            if (name == "Lake" && geom.TryGetProperty("ids", out JsonElement ids))
                continue;
            if (name != null && LabelOf(name, segments, before) is { } label)
                labels.Add(label);
        }
        // Ordinal sort gives a stable, culture-independent order for the exposed list.
        labels.Sort(static (a, b) => string.CompareOrdinal(a.Name, b.Name));
        return (segments, labels);
    }

    /// <summary>
    /// The point to rotate a country's name under the pointer, and how much of the
    /// country that covers.
    /// </summary>
    /// <remarks>
    /// Measured from the country's ring with the largest bounding box, not from the
    /// box around all of its rings, so distant islands do not pull the centre away.
    /// </remarks>
    private static CountryLabel? LabelOf(
        string name,
        IReadOnlyList<(double Lon, double Lat)[]> segments,
        int first)
    {
        CountryLabel? widest = null;
        double widestExtent = 0.0;
        for (int i = first; i < segments.Count; i++)
        {
            (double Lon, double Lat)[] shape = segments[i];
            double lonLo = shape.Min(p => p.Lon), lonHi = shape.Max(p => p.Lon);
            double latLo = shape.Min(p => p.Lat), latHi = shape.Max(p => p.Lat);
            // The area of the bounding box in degrees ranks the rings; a 10 by 5 degree ring (50)
            // beats a 20 by 2 one (40).
            double extent = (lonHi - lonLo) * (latHi - latLo);
            // Ties keep the earlier ring, and a ring with zero width or height never becomes the
            // anchor.
            if (extent <= widestExtent)
                continue;
            widestExtent = extent;
            widest = new CountryLabel(
                Name: name,
                Lon: (lonLo + lonHi) / 2.0,
                Lat: (latLo + latHi) / 2.0,
                LonSpan: lonHi - lonLo,
                LatSpan: latHi - latLo);
        }
        // Null when every ring of the feature was dropped or had zero extent.
        return widest;
    }

    /// <summary>
    /// Splits one polygon into its rings and appends each as a shape.
    /// </summary>
    /// <remarks>
    /// Cuts wherever consecutive longitudes differ by more than 180 degrees, which
    /// is where a ring crosses the antimeridian, and drops any piece that lies
    /// entirely south of 60 degrees south.
    /// </remarks>
    private static void AddPolygon(JsonElement polygon, List<(double Lon, double Lat)[]> segments)
    {
        foreach (JsonElement ring in polygon.EnumerateArray())
        {
            var current = new List<(double Lon, double Lat)>();
            double? prev = null;
            foreach (JsonElement pt in ring.EnumerateArray())
            {
                double lon = pt[0].GetDouble(), lat = pt[1].GetDouble();
                // A jump of more than 180 degrees is read as crossing the antimeridian, e.g. from
                // 179.5 to -179.8, so the ring is cut there to stop a line running across the
                // whole map.
                if (prev is double p && Math.Abs(lon - p) > 180.0)
                    Flush(current, segments);
                current.Add((lon, lat));
                prev = lon;
            }
            // Holes are treated as separate shapes; under the filled figures they draw like
            // islands.
            Flush(current, segments);
        }
    }

    /// <summary>
    /// Appends <paramref name="current"/> if it has at least three points and reaches
    /// north of 60 degrees south, then clears it.
    /// </summary>
    private static void Flush(List<(double Lon, double Lat)> current, List<(double Lon, double Lat)[]> segments)
    {
        // Pieces with fewer than three points cannot enclose an area, and pieces lying wholly
        // south of 60 degrees south, such as Antarctica's, are dropped.
        if (current.Count >= 3 && current.Max(p => p.Lat) > -60.0)
            segments.Add(current.ToArray());
        current.Clear();
    }
}
