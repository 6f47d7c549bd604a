using System.Globalization;
using System.Text;
using Tormero.Core.Export;

namespace Tormero.Core.Bench;

/// <summary>A self-contained, printable report: the benchmark scores or the whole stress test as charts.</summary>
public static class BenchReport
{
    static string E(string? s) => Exporters.Esc(s);

    public static string Html(BenchResult r, BenchResult? previous)
    {
        var sb = new StringBuilder();
        string kind = r.Kind == "stress" ? "stress test" : "benchmark";
        sb.Append($"<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n<title>TORMERO {kind} - {E(r.Machine)}</title>\n<style>\n:root{{--ink:#111a20;--muted:#5a6872;--line:#d6dee4;--accent:#0b7c8f;--good:#1c7e4e;--warn:#a0630c;--bad:#c0392b}}\n*{{box-sizing:border-box}} body{{margin:0;background:#fff;color:var(--ink);font:14px/1.5 \"Segoe UI\",system-ui,sans-serif}}\n.wrap{{max-width:900px;margin:0 auto;padding:28px 22px 60px}}\nh1{{font-size:21px;margin:0 0 4px}} h1 b{{color:var(--accent)}} .meta{{color:var(--muted);font:12px ui-monospace,Consolas,monospace}}\nh2{{font-size:15px;margin:22px 0 8px;color:var(--accent);border-bottom:1px solid var(--line);padding-bottom:4px}}\ntable{{border-collapse:collapse;width:100%;font-size:13.5px}} td,th{{padding:5px 8px;border-bottom:1px solid #eef2f5;text-align:left}}\nth{{color:var(--muted);font-weight:600;font-size:12px}} td.n{{text-align:right;font-variant-numeric:tabular-nums;white-space:nowrap}}\n.verdict{{display:inline-block;font-weight:800;font-size:18px;padding:6px 14px;border-radius:8px;color:#fff;margin:14px 0 6px}}\n.PASS{{background:var(--good)}} .WARNING{{background:var(--warn)}} .FAIL{{background:var(--bad)}}\nul{{padding-left:20px}} li{{margin:4px 0}} .up{{color:var(--good)}} .down{{color:var(--bad)}} .dim{{color:var(--muted)}}\nsvg{{width:100%;height:180px;border:1px solid var(--line);border-radius:8px}}\nfooter{{color:var(--muted);font-size:12px;margin-top:28px;text-align:center}}\n@media print{{.wrap{{padding:0}} }}\n</style></head><body><div class=\"wrap\">\n<h1><b>TORMERO</b> {kind}</h1>\n<div class=\"meta\">{E(r.Machine)} &middot; {E(r.Cpu)} &middot; {E(r.When)}</div>");

        if(r.Scores is { Count: >0 })
        {
            var prev = previous?.Scores?.ToDictionary(s=>s.Id);
            sb.Append($"<h2>Results</h2><table><tr><th>Test</th><th class=\"n\">Result</th><th class=\"n\">{(prev!=null?"Previous run":"")}</th><th>Detail</th></tr>");
            foreach(var s in r.Scores)
            {
                string delta = "";
                if(prev!=null && prev.TryGetValue(s.Id, out var p) && p.Value > 0)
                {
                    var d = (s.Value - p.Value) / p.Value * 100;
                    bool good = s.HigherIsBetter ? d > 0 : d < 0;
                    delta = Math.Abs(d) < 2 ? $"{p.Value:0.#} <span class=\"dim\">(same)</span>"
                                            : $"{p.Value:0.#} <span class=\"{(good?"up":"down")}\">({d:+0;-0} %)</span>";
                }
                sb.Append($"<tr><td>{E(s.Name)}</td><td class=\"n\"><b>{s.Value:#,0.#}</b> {E(s.Unit)}</td><td class=\"n\">{delta}</td><td class=\"dim\">{E(s.Detail)}</td></tr>");
            }
            sb.Append("</table>");
            if(previous!=null) sb.Append($"<p class=\"dim\">Previous run: {E(previous.When)}.</p>");
        }

        if(r.Stress is {} st)
        {
            sb.Append($"<div class=\"verdict {st.Verdict}\">{st.Verdict}</div>");
            sb.Append($"<div class=\"meta\">{TimeSpan.FromSeconds(st.ElapsedSeconds):hh\\:mm\\:ss} of {st.Minutes} min &middot; CPU {(st.Cpu?"every thread":"off")} &middot; memory {(st.MemoryMb>0?$"{st.MemoryMb:N0} MB, {st.MemoryPasses:N0} passes":"off")} &middot; {st.Units:N0} work units checked</div>");

            sb.Append("<h2>Findings</h2><ul>");
            foreach(var f in st.Findings) sb.Append($"<li>{E(f)}</li>");
            if(st.FirstError!=null) sb.Append($"<li class=\"dim\">First error: {E(st.FirstError)}</li>");
            sb.Append("</ul>");

            // The story: temperature and clock over the run - the reason the test exists.
            foreach(var s in st.Sensors.Where(s => s.Timeline is {Count:>2} && s.Unit is "°C" or "MHz").Take(3))
                sb.Append($"<h2>{E(s.Label)} ({E(s.Unit)})</h2>").Append(Chart(s));

            sb.Append("<h2>Every sensor during the test</h2><table><tr><th>Sensor</th><th class=\"n\">Lowest</th><th class=\"n\">Average</th><th class=\"n\">Highest</th></tr>");
            foreach(var g in st.Sensors.Where(s=>s.N>0).GroupBy(s=>s.Group))
            {
                sb.Append($"<tr><th colspan=\"4\">{E(g.Key)}</th></tr>");
                foreach(var s in g.OrderBy(s=>s.Label))
                    sb.Append($"<tr><td>{E(s.Label)}</td><td class=\"n\">{s.Min:0.#} {E(s.Unit)}</td><td class=\"n\">{s.Avg:0.#} {E(s.Unit)}</td><td class=\"n\"><b>{s.Max:0.#}</b> {E(s.Unit)}</td></tr>");
            }
            sb.Append("</table>");
        }
        sb.Append($"<footer>TORMERO {E(SystemScanner.ToolVersion)}</footer></div></body></html>");
        return sb.ToString();
    }

    static string Chart(StressSensor s)
    {
        const double w=860,h=180; var v = s.Timeline!;
        double lo = v.Min(), hi = v.Max(); if(hi-lo < 1) { lo-=1; hi+=1; }
        var pts = string.Join(" ", v.Select((x,i)=>{
            double px = 14 + i*(w-28)/Math.Max(1,v.Count-1), py = h-14 - (x-lo)/(hi-lo)*(h-28);
            return $"{px.ToString("0.#",CultureInfo.InvariantCulture)},{py.ToString("0.#",CultureInfo.InvariantCulture)}";}));
        return $"<svg viewBox=\"0 0 {w} {h}\" preserveAspectRatio=\"none\"><polyline points=\"{pts}\" fill=\"none\" stroke=\"#0b7c8f\" stroke-width=\"2\"/>" +
               $"<text x=\"6\" y=\"14\" font-size=\"11\" fill=\"#5a6872\">{hi:0}</text><text x=\"6\" y=\"{h-4}\" font-size=\"11\" fill=\"#5a6872\">{lo:0}</text></svg>";
    }
}
