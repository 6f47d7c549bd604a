using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Text.Json;

namespace NetSentinel.Monitoring;

/// <summary>A two‑letter country code and its English name.</summary>
public sealed record GeoCountry(string IsoCode, string Name);
