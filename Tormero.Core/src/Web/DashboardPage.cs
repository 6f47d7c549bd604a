/*
 * Builds the dashboard's whole front end as one HTML document, stylesheet and script included, and
 * serves it through Localized, which writes the language and text direction onto the root element
 * and puts the translation catalog in ahead of the main script. Once loaded, the script fetches
 * /api/sensors every second and fetches only the visible page's own feed. It then rebuilds #page
 * from a table of page renderers, while history, replay, compare, fleet, reports, benchmarks and
 * the alert dialog keep their own state objects between redraws. Save, export, buy, title, theme
 * and settings actions become window.chrome.webview messages when that host object exists, and
 * become plain navigation or a new tab otherwise. Serving Html directly, without Localized, leaves
 * the catalog empty, so every text shows in English.
 */
namespace Tormero.Core.Web;

/// <summary>
/// Static and stateless: one constant and one method that reads it, so any number of callers can
/// ask for the page at once without sharing anything but the constant.
/// </summary>
internal static class DashboardPage
{
    /// <summary>
    /// A raw string literal that is not interpolated: quotes, backslashes and braces pass through
    /// as written, so CSS rules and the script's ${...} template holes reach the browser unchanged.
    /// Localized searches this text for its opening html tag and for the start of the main script
    /// element, so neither may be reworded. The script's order also matters. t(), I18N and
    /// translateDom are defined before translateDom(document.body) and the TITLES table run at load
    /// time. The hash-driven showPage is put off with setTimeout because it reaches H and RP, which
    /// are declared further down.
    /// </summary>
    public const string Html = """
<!doctype html><html lang="en"><head><meta charset="utf-8">
<meta name="viewport" content="width=device-width, initial-scale=1">
<title>TORMERO</title>
<style>
:root{--bg:#0a0f13;--panel:#111a20;--panel2:#0d151a;--line:#1f2a31;--ink:#e6edf0;--muted:#93a1aa;
--faint:#5d6b74;--cyan:#39c6d9;--glow:#37e0a0;--cool:#2e9fc4;--good:#3fa972;--warn:#d8912a;
--hot:#dc4b37;--grid:#10212b;--track:#1a2830;--sb:#25333b;--sb-hover:#33454f;
--btn:#1b2932;--btn-hover:#263944;--btn-line:#3a4c57;--on-accent:#06171c}

/* Light. Not the dark palette inverted: every accent is darkened so it keeps its contrast
   against white, where the bright cyan and green of the dark theme would glow and smear.
   The theme is chosen by the host (Settings) or by the OS - see setTheme() at the bottom. */
:root[data-theme="light"]{--bg:#f7f9fa;--panel:#ffffff;--panel2:#eef2f5;--line:#d6dee4;--ink:#111a20;
--muted:#5a6872;--faint:#818f99;--cyan:#0b7c8f;--glow:#0f9d63;--cool:#1b6f93;--good:#1c7e4e;
--warn:#a0630c;--hot:#c0392b;--grid:#dde5ea;--track:#e3eaee;--sb:#c3ced6;--sb-hover:#a9b7c1;
--btn:#ffffff;--btn-hover:#e9eff3;--btn-line:#b9c5cd;--on-accent:#ffffff}
*{box-sizing:border-box}
/* Tell the engine which document this is: without it Chromium paints the system scrollbar,
   and the form controls and focus rings would come from the other theme. */
html{color-scheme:dark}
html[data-theme="light"]{color-scheme:light}
html,body{height:100%}
body{margin:0;background:var(--bg);color:var(--ink);font:14px/1.5 "Segoe UI",system-ui,sans-serif;overflow:hidden}

/* Scrollbars: DriverMax's - and now the Settings window's - thin rounded thumb on no track at all,
   so the bar is a mark on the page rather than a strip of the OS down its side. The transparent
   border is the gap around the thumb (background-clip keeps the paint inside it); the thumb darkens
   under the mouse so it is findable without being loud. Every scroller, not just the page. */
*::-webkit-scrollbar{width:10px;height:10px;background:transparent}
*::-webkit-scrollbar-track{background:transparent}
*::-webkit-scrollbar-thumb{background:var(--sb);border-radius:6px;border:2px solid transparent;background-clip:padding-box;min-height:28px}
*::-webkit-scrollbar-thumb:hover,*::-webkit-scrollbar-thumb:active{background:var(--sb-hover);background-clip:padding-box}
*::-webkit-scrollbar-corner,*::-webkit-scrollbar-button{background:transparent;display:none}

/* ---------- shell ---------- */
.app{display:grid;grid-template-columns:200px 1fr;height:100vh}
@media(max-width:720px){.app{grid-template-columns:1fr}.side{display:none}}
.side{background:var(--panel2);border-right:1px solid var(--line);padding:14px 10px;overflow-y:auto;
  display:flex;flex-direction:column}
.brand{display:flex;align-items:center;gap:9px;padding:2px 10px 14px;font-weight:800;letter-spacing:.02em;font-size:16px}
.brand b{color:var(--cyan)}
.brand svg{width:20px;height:20px;flex:0 0 20px}
/* Arabic and Devanagari join their letters: spacing them out breaks the words. */
html[lang="ar"] *,html[lang="hi"] *{letter-spacing:0!important}
.edpill{font:500 10px/1.4 ui-monospace,Consolas,monospace;letter-spacing:.08em;text-transform:uppercase;padding:2px 7px;border-radius:999px;border:1px solid currentColor;white-space:nowrap}
.edpill.free{color:var(--glow)}.edpill.pro{color:var(--cyan)}.edpill.technician{color:#b48ef0}.edpill.business{color:var(--warn)}.edpill.trial{color:var(--ink)}
.grp{font-family:ui-monospace,Consolas,monospace;font-size:9.5px;letter-spacing:.14em;text-transform:uppercase;
  color:var(--faint);padding:12px 12px 6px}
.side a{display:flex;align-items:center;gap:9px;padding:8px 12px;border-radius:8px;font-size:13px;
  color:var(--muted);cursor:pointer;user-select:none;text-decoration:none}
.side a:hover{background:color-mix(in srgb,var(--cyan) 7%,transparent);color:var(--ink)}
.side a .ic{width:16px;text-align:center;opacity:.8;font-size:13px}
.side a.on{background:color-mix(in srgb,var(--cyan) 14%,transparent);color:var(--ink)}
.side a.on .ic{color:var(--cyan);opacity:1}
.side a .bd{margin-left:auto;width:6px;height:6px;border-radius:50%;background:transparent}
.sidefoot{margin-top:auto;border-top:1px solid var(--line);padding-top:10px}
.main{padding:20px 24px 30px;overflow-y:auto}
.h{display:flex;align-items:center;gap:12px;margin-bottom:4px}
.h h4{font-size:20px;font-weight:700;margin:0}
.h .st{margin-left:auto;display:flex;align-items:center;gap:7px;font-family:ui-monospace,monospace;
  font-size:11px;color:var(--muted)}
.pulse{width:8px;height:8px;border-radius:50%;background:var(--glow);animation:p 1.6s ease-out infinite;flex:0 0 8px}
@keyframes p{0%{box-shadow:0 0 0 0 rgba(55,224,160,.5)}100%{box-shadow:0 0 0 7px rgba(55,224,160,0)}}
@media(prefers-reduced-motion:reduce){.pulse{animation:none}}
/* Fan control cards (Motherboard) */
.fangrid{display:grid;grid-template-columns:repeat(auto-fill,minmax(300px,1fr));gap:12px;margin-bottom:18px}
.fancard{background:var(--panel);border:1px solid var(--line);border-radius:10px;padding:14px 14px 10px}
.fantop{display:flex;align-items:center;gap:10px}.fantop b{font-size:14px}
.fanchip{font:500 10.5px/1.4 ui-monospace,Consolas,monospace;letter-spacing:.06em;padding:2px 7px;border-radius:999px;border:1px solid currentColor;margin-left:auto;white-space:nowrap}
.fanico{width:22px;height:22px;flex:0 0 22px;transform-origin:50% 50%}
@keyframes fanspin{to{transform:rotate(360deg)}}
@media(prefers-reduced-motion:reduce){.fanico{animation:none!important}}
.fanrpm{font:500 22px ui-monospace,Consolas,monospace;margin-top:8px}.fanrpm span{font-size:12px;color:var(--muted);margin-left:4px}
.fancard.none .fanrpm{color:var(--faint)}
.fansub{font-size:12px;color:var(--muted);margin:2px 0 6px}
.fanfoot{font-size:11.5px;color:var(--faint);display:flex;justify-content:space-between;gap:8px;margin-top:4px;min-height:16px}
.fanchart{width:100%;height:auto;display:block}
.fanchart text{font:10px ui-monospace,Consolas,monospace;fill:var(--faint)}
.fanchart .fgl{stroke:var(--line)} .fanchart .fpt{fill:var(--panel);stroke-width:1.5}
.fanchart .fcrit{fill:var(--hot);fill-opacity:.12} .fanchart .fcritt{fill:var(--hot)}
.fanchart .fnowl{stroke:var(--ink);stroke-opacity:.35;stroke-dasharray:2 3} .fanchart .fnow{fill:var(--glow)} .fanchart .fnowh{fill:var(--glow);fill-opacity:.2}
.fanchart .fhl{stroke:var(--muted)} .fanchart .fhb{fill:var(--bg);stroke:var(--line)} .fanchart .fht{fill:var(--ink)}
/* Light / dark in one click, beside the status: a sun in the dark theme (go light), a moon in the light one. */
.themebtn{width:30px;height:30px;flex:0 0 30px;display:grid;place-items:center;border-radius:8px;border:1px solid var(--line);
  background:transparent;color:var(--muted);cursor:pointer;padding:0}
.themebtn:hover{color:var(--ink);border-color:var(--muted)}
.themebtn:focus-visible{outline:2px solid var(--cyan);outline-offset:2px}
.themebtn svg{width:16px;height:16px;fill:none;stroke:currentColor;stroke-width:1.8;stroke-linecap:round;stroke-linejoin:round}
.themebtn .moon{display:none}
html[data-theme="light"] .themebtn .sun{display:none}
html[data-theme="light"] .themebtn .moon{display:block}
.sub{font-family:ui-monospace,monospace;font-size:11.5px;color:var(--muted);margin-bottom:18px}
h5.sec{font-family:ui-monospace,monospace;font-size:10.5px;letter-spacing:.14em;text-transform:uppercase;
  color:var(--faint);margin:26px 0 10px;font-weight:500}

/* ---------- gauges + tiles ---------- */
.gauges{display:grid;grid-template-columns:repeat(auto-fit,minmax(190px,1fr));gap:14px;margin-bottom:18px}
.gauge{background:var(--panel);border:1px solid var(--line);border-radius:12px;padding:16px;text-align:center;position:relative}
.gauge .lab{font-family:ui-monospace,monospace;font-size:10.5px;letter-spacing:.1em;text-transform:uppercase;
  color:var(--muted);position:absolute;top:14px;left:16px}
.gauge svg{width:100%;height:96px;overflow:visible;margin-top:6px}
.gauge .meta{font-family:ui-monospace,monospace;font-size:10.5px;color:var(--faint);margin-top:3px}
.tiles{display:grid;grid-template-columns:repeat(auto-fit,minmax(170px,1fr));gap:12px}
.tile{background:var(--panel);border:1px solid var(--line);border-radius:11px;padding:13px 14px}
.tile .tl{font-family:ui-monospace,monospace;font-size:10px;letter-spacing:.08em;text-transform:uppercase;color:var(--muted)}
.tile .tv{font-family:ui-monospace,monospace;font-size:19px;font-weight:600;margin-top:5px}
.tile .tv small{font-size:11px;color:var(--muted);font-weight:400}
.tile svg{width:100%;height:26px;margin-top:8px;display:block}
.tile .mm{font-family:ui-monospace,monospace;font-size:10px;color:var(--faint);margin-top:4px}
.tile .who{color:var(--cyan);margin-top:2px;overflow:hidden;text-overflow:ellipsis;white-space:nowrap}

/* ---------- cpu core grid ---------- */
.cores{display:grid;grid-template-columns:repeat(8,1fr);gap:6px;margin:4px 0 18px}
@media(max-width:900px){.cores{grid-template-columns:repeat(4,1fr)}}
.core{background:var(--panel);border:1px solid var(--line);border-radius:7px;padding:8px 4px;text-align:center}
.core .cn{font-family:ui-monospace,monospace;font-size:8.5px;color:var(--faint)}
.core .cf{font-family:ui-monospace,monospace;font-size:12px;font-weight:600;margin-top:2px}
.core .cbar{height:3px;border-radius:2px;margin-top:6px;background:var(--track);overflow:hidden}
.core .cbar i{display:block;height:100%}

/* ---------- big chart ---------- */
.bigchart{background:var(--panel);border:1px solid var(--line);border-radius:12px;padding:16px}
.bigchart .cl{display:flex;align-items:center;gap:16px;margin-bottom:8px;font-family:ui-monospace,monospace;
  font-size:11px;color:var(--muted)}
.bigchart .cl span{display:flex;align-items:center;gap:6px}
.dot{width:8px;height:8px;border-radius:50%;display:inline-block}
.bigchart svg{width:100%;height:150px;display:block;overflow:visible}

/* ---------- tables ---------- */
.scroll{overflow-x:auto}
table{width:100%;border-collapse:collapse;font-family:ui-monospace,Consolas,monospace;font-size:12.5px}
th{text-align:right;padding:7px 10px;color:var(--faint);font-weight:500;font-size:10px;letter-spacing:.06em;
  text-transform:uppercase;border-bottom:1px solid var(--line);white-space:nowrap}
th:first-child{text-align:left}
td{text-align:right;padding:7px 10px;color:var(--muted);border-bottom:1px solid color-mix(in srgb,var(--line) 55%,transparent)}
td:first-child{text-align:left;color:var(--ink)}
td.cur{color:var(--ink);font-weight:600}
tr.grp2 td{color:var(--cyan);font-size:10px;letter-spacing:.1em;text-transform:uppercase;padding-top:12px;border:0}
svg .spk{fill:none;stroke-width:1.5}
.pill{font-size:10px;padding:2px 7px;border-radius:20px;font-family:ui-monospace,monospace;white-space:nowrap}
.pill.ok{color:var(--good);background:color-mix(in srgb,var(--good) 15%,transparent)}
.pill.warn{color:var(--warn);background:color-mix(in srgb,var(--warn) 16%,transparent)}
.pill.hot{color:var(--hot);background:color-mix(in srgb,var(--hot) 16%,transparent)}
.pill.none{color:var(--faint);background:transparent}
.dim{color:var(--faint)}

/* ---------- storage cards ---------- */
.smart{display:grid;grid-template-columns:repeat(2,1fr);gap:14px}
@media(max-width:900px){.smart{grid-template-columns:1fr}}
.disk{background:var(--panel);border:1px solid var(--line);border-radius:12px;padding:16px}
.disk .dh{display:flex;align-items:center;gap:10px;margin-bottom:12px}
.disk .dh .dn{font-family:ui-monospace,monospace;font-size:13px;font-weight:600;color:var(--ink);
  overflow:hidden;text-overflow:ellipsis;white-space:nowrap}
.disk .dh .health{margin-left:auto;font-family:ui-monospace,monospace;font-size:11px;font-weight:600;white-space:nowrap}
.disk .row{display:flex;justify-content:space-between;gap:12px;font-family:ui-monospace,monospace;
  font-size:11.5px;color:var(--muted);padding:4px 0}
.disk .row b{color:var(--ink);font-weight:500;text-align:right}
.wear{height:6px;border-radius:4px;background:var(--track);margin-top:10px;overflow:hidden}
.wear i{display:block;height:100%}
.disk .note{font-size:11px;color:var(--faint);font-style:italic;margin-top:10px;line-height:1.45}
.disk details{margin-top:10px}
.disk summary{cursor:pointer;font-family:ui-monospace,monospace;font-size:11px;color:var(--muted)}
.disk details table{margin-top:8px;font-size:11px}
.dlive{margin:0 0 12px;padding:10px 12px 8px;border:1px solid var(--line);border-radius:8px}
.disk details.dlive{margin-top:0}
.dlive summary{list-style:none;display:flex;justify-content:space-between;gap:10px;font-family:ui-monospace,monospace;font-size:10px;
  letter-spacing:.08em;text-transform:uppercase;color:var(--muted)}
.dlive summary::-webkit-details-marker{display:none}
.dlive summary::before{content:"\25B8";margin-right:6px} .dlive[open] summary::before{content:"\25BE"}
.dlive summary span:first-child{margin-right:auto}
.dlive .g{display:grid;grid-template-columns:1fr 1fr;gap:8px 14px;margin-top:8px}
.dlive .m{cursor:pointer;border-radius:6px} .dlive .m:hover{background:var(--track)}
.dlive .m .k{font-family:ui-monospace,monospace;font-size:10.5px;color:var(--muted)}
.dlive .m .v{font-family:ui-monospace,monospace;font-size:15px;font-weight:600;color:var(--ink)}
.dlive .m .v small{font-size:10px;color:var(--muted);font-weight:400;margin-left:3px}
.dlive .m svg{display:block;width:100%;height:20px;margin-top:2px}
.dlive .m .x{font-family:ui-monospace,monospace;font-size:10px;color:var(--faint)}
.dlive .ft{margin-top:8px;font-size:11px;color:var(--muted)} .dlive .ft a{color:var(--cyan)}

/* ---------- generic cards / kv ---------- */
.cards{display:grid;grid-template-columns:repeat(auto-fit,minmax(300px,1fr));gap:14px}
.card{background:var(--panel);border:1px solid var(--line);border-radius:12px;padding:16px}
.card h6{margin:0 0 10px;font-size:13.5px;font-weight:700}
table.kv{font-size:12px}
table.kv td{border:0;padding:3px 0}
table.kv td.k{color:var(--muted);width:46%;white-space:nowrap;text-align:left}
table.kv td.v{color:var(--ink);text-align:right}
.empty{color:var(--faint);font-family:ui-monospace,monospace;font-size:12px;padding:14px 0}

/* ---------- export bar ---------- */
.exportbar{display:flex;align-items:center;gap:8px;flex-wrap:wrap;margin:0 0 14px 0;padding:10px 12px;
  background:var(--panel2,rgba(255,255,255,.03));border:1px solid var(--line,rgba(255,255,255,.08));border-radius:8px;font-size:12.5px;color:var(--muted,#8b98a5)}
.exportbar .btn{background:var(--btn);color:var(--ink);border:1px solid var(--btn-line);
  border-radius:6px;padding:5px 10px;font:inherit;font-size:12.5px;cursor:pointer}
.exportbar .btn:hover{background:var(--btn-hover);border-color:var(--cyan);color:var(--cyan)}

/* ---------- alert thresholds ---------- */
.plus{display:inline-flex;align-items:center;justify-content:center;width:22px;height:22px;border-radius:6px;
  border:1px solid var(--btn-line);background:var(--btn);color:var(--muted);font:600 15px/1 ui-monospace,monospace;cursor:pointer;padding:0}
.plus:hover{background:var(--btn-hover);border-color:var(--cyan);color:var(--cyan)}
.plus.set{color:var(--cyan)}
.card .ch{display:flex;align-items:flex-start;gap:8px}
/* History: a card opens its chart; the chart zooms by dragging across it or with the wheel. */
.card.hcard{cursor:pointer;transition:border-color .12s}
.card.hcard:hover{border-color:var(--cyan)}
.hbar{display:flex;flex-wrap:wrap;align-items:center;gap:6px;margin-bottom:12px}
.hbar .btn{background:var(--btn);color:var(--ink);border:1px solid var(--btn-line);border-radius:6px;padding:5px 11px;
  font:12px "Segoe UI",system-ui,sans-serif;cursor:pointer}
.hbar .btn:hover{background:var(--btn-hover);border-color:var(--cyan);color:var(--cyan)}
.hbar .btn.on{background:color-mix(in srgb,var(--cyan) 16%,transparent);border-color:var(--cyan);color:var(--cyan)}
.hbar .btn.lk{opacity:.6}
.hbar .gap{flex:1}
.hchart{position:relative;background:var(--panel);border:1px solid var(--line);border-radius:12px;padding:10px 6px 4px;
  user-select:none;cursor:crosshair;min-height:340px}
.hchart svg{display:block;width:100%;height:330px;overflow:visible}
.hchart .ax{font:10.5px ui-monospace,Consolas,monospace;fill:var(--muted)}
.hchart .gl{stroke:var(--grid);stroke-width:1}
.hchart .tip{position:absolute;pointer-events:none;background:var(--panel2);border:1px solid var(--btn-line);border-radius:6px;
  padding:5px 8px;font:11.5px ui-monospace,Consolas,monospace;white-space:nowrap;display:none;z-index:2}
/* Compare */
.snaps td{text-align:left} .snaps td.c{width:34px;text-align:center}
.snaps input[type=radio]{accent-color:var(--cyan);cursor:pointer}
.snapbar{display:flex;flex-wrap:wrap;gap:8px;align-items:center;margin-bottom:12px}
.snaps th{text-align:left} .snaps th.c{text-align:center}
.snapbar .btn,.cmpsum .btn,.rgrid .btn{background:var(--btn);color:var(--ink);border:1px solid var(--btn-line);border-radius:6px;padding:6px 12px;
  font:13px "Segoe UI",system-ui,sans-serif;cursor:pointer}
.snapbar .btn:hover,.cmpsum .btn:hover,.rgrid .btn:hover{background:var(--btn-hover);border-color:var(--cyan);color:var(--cyan)}
.snapbar .btn.primary,.rgrid .btn.primary{background:var(--cyan);border-color:var(--cyan);color:var(--on-accent);font-weight:600}
.snapbar .btn.primary:hover,.rgrid .btn.primary:hover{filter:brightness(1.1);color:var(--on-accent)}
.snapbar .btn:disabled,.rgrid .btn:disabled{opacity:.45;cursor:not-allowed;filter:none}
.snapbar input[type=text]{background:var(--panel2);color:var(--ink);border:1px solid var(--btn-line);border-radius:6px;padding:6px 9px;
  font:13px "Segoe UI",system-ui,sans-serif;min-width:240px}
.snapbar input[type=text]:focus{outline:none;border-color:var(--cyan)}
.cmpsum{display:flex;gap:16px;align-items:center;flex-wrap:wrap;margin:16px 0 8px;font-size:13px}
.cmpsum b{font-size:16px}
.cmpsum label{color:var(--muted);font-size:12.5px;display:flex;gap:6px;align-items:center;cursor:pointer}
.chg td{text-align:left;vertical-align:top} .chg td.k{width:26px;font-weight:700;text-align:center}
.chg tr.added td.k{color:var(--good)} .chg tr.removed td.k{color:var(--hot)} .chg tr.changed td.k{color:var(--warn)}
.chg td.p{color:var(--muted);font:12px ui-monospace,Consolas,monospace;width:40%}
.chg del{color:var(--hot)} .chg ins{color:var(--good);text-decoration:none}
.cmpmsg{color:var(--warn);font-size:12.5px;margin:6px 0}
/* Benchmarks */
.bcard{background:var(--panel);border:1px solid var(--line);border-radius:12px;padding:16px;margin-bottom:14px}
.bcard h5{margin:0 0 4px;font-size:14px}
.bar{height:8px;border-radius:4px;background:var(--track);overflow:hidden;margin:10px 0 6px}
.bar>i{display:block;height:100%;background:var(--cyan);transition:width .4s}
.bopts{display:flex;flex-wrap:wrap;gap:14px;align-items:center;margin:10px 0;font-size:13px}
.bopts select{background:var(--panel2);color:var(--ink);border:1px solid var(--btn-line);border-radius:6px;padding:5px 8px}
.bopts label{display:flex;gap:6px;align-items:center;cursor:pointer}
.bopts input[type=checkbox]{accent-color:var(--cyan)}
.bnum{display:grid;grid-template-columns:repeat(auto-fit,minmax(150px,1fr));gap:10px;margin-top:10px}
.bnum div{background:var(--panel2);border:1px solid var(--line);border-radius:8px;padding:9px 11px}
.bnum b{display:block;font:600 19px ui-monospace,Consolas,monospace} .bnum span{font-size:11px;color:var(--muted)}
.verdict{display:inline-block;font-weight:800;padding:2px 9px;border-radius:6px;color:#fff;font-size:12px}
.verdict.PASS{background:var(--good)} .verdict.WARNING{background:var(--warn)} .verdict.FAIL{background:var(--hot)}
/* Inventory search */
.invsearch input{width:100%;background:var(--panel2);color:var(--ink);border:1px solid var(--btn-line);border-radius:8px;padding:9px 12px;
  font:14px "Segoe UI",system-ui,sans-serif;margin-bottom:12px}
.invsearch input:focus{outline:none;border-color:var(--cyan)}
mark{background:color-mix(in srgb,var(--warn) 35%,transparent);color:inherit;border-radius:2px;padding:0 1px}
/* Fleet */
.fdot{display:inline-block;width:9px;height:9px;border-radius:50%;margin-right:6px;vertical-align:middle}
.fdot.on{background:var(--good)} .fdot.off{background:var(--hot)} .fdot.new{background:var(--faint)}
.fleet tr{cursor:pointer} .fleet tr.sel td{background:color-mix(in srgb,var(--cyan) 10%,transparent)}
.fleet td{text-align:left}
.fdetail{margin-top:12px} .fdetail td{text-align:left}
.ferr{color:var(--hot);font-size:12.5px}
/* Reports */
.certnote{width:100%;min-height:60px;background:var(--panel2);color:var(--ink);border:1px solid var(--btn-line);border-radius:6px;padding:8px 10px;
  font:13px "Segoe UI",system-ui,sans-serif;resize:vertical}
.certnote:focus{outline:none;border-color:var(--cyan)}
.grade{display:inline-block;padding:3px 12px;border-radius:999px;color:#fff;font-weight:700;font-size:13px}
.grade.Good{background:var(--good)} .grade.Fair{background:var(--warn)} .grade.Attention{background:var(--hot)}
.certsec h6{margin:12px 0 4px;font-size:11px;letter-spacing:.08em;text-transform:uppercase;color:var(--cyan)}
.certsec td{text-align:left;padding:3px 6px} .certsec td.k{color:var(--muted);width:30%}
.issued{font:700 18px ui-monospace,Consolas,monospace;letter-spacing:.05em}
.rgrid{display:grid;grid-template-columns:1fr 1fr;gap:10px;margin-top:10px}
.rgrid label{display:block;font-size:11px;color:var(--muted);text-transform:uppercase;letter-spacing:.06em;margin-bottom:3px}
.rgrid input[type=text],.rgrid select{width:100%;background:var(--panel2);color:var(--ink);border:1px solid var(--btn-line);border-radius:6px;padding:6px 9px;font:13px "Segoe UI",system-ui,sans-serif}
.rgrid input[type=text]:focus{outline:none;border-color:var(--cyan)}
.logo{max-height:56px;max-width:200px;background:#fff;border-radius:6px;padding:4px;border:1px solid var(--line)}
.hfoot{font:11px ui-monospace,Consolas,monospace;color:var(--muted);margin-top:8px;display:flex;gap:14px;flex-wrap:wrap}
.hpro{margin:0 0 12px;padding:10px 12px;border:1px solid color-mix(in srgb,var(--warn) 45%,transparent);border-radius:8px;
  font-size:12.5px;color:var(--ink);background:color-mix(in srgb,var(--warn) 8%,transparent)}
.hpro a{color:var(--cyan)}
.card .ch h6{flex:1}
.thbar{display:flex;align-items:center;gap:8px;flex-wrap:wrap;margin:18px 0 10px}
.thbar h5{margin:0;flex:1}
.thbar .btn,.modal .btn{background:var(--btn);color:var(--ink);border:1px solid var(--btn-line);border-radius:6px;
  padding:6px 12px;font:inherit;font-size:12.5px;cursor:pointer}
.thbar .btn:hover,.modal .btn:hover{background:var(--btn-hover);border-color:var(--cyan);color:var(--cyan)}
/* The one action a dialog is about: filled, not outlined, so it cannot be missed. */
.modal .btn.primary{background:var(--cyan);border-color:var(--cyan);color:var(--on-accent);font-weight:600}
.modal .btn.primary:hover{background:var(--cyan);color:var(--on-accent);filter:brightness(1.1)}
.modal .btn:disabled,.modal .btn:disabled:hover{opacity:.45;cursor:not-allowed;filter:none}
td.act{white-space:nowrap}
td.act button{margin-left:4px}
.modal{position:fixed;inset:0;background:rgba(0,0,0,.55);display:flex;align-items:center;justify-content:center;z-index:50}
.modal[hidden]{display:none}
.modal .box{background:var(--panel);border:1px solid var(--line);border-radius:12px;padding:20px 22px;width:min(440px,92vw);box-shadow:0 20px 60px rgba(0,0,0,.5)}
.modal h5{margin:0 0 6px;font-size:15px}
.modal .why{color:var(--muted);font-size:12px;margin:0 0 14px;line-height:1.5}
.modal label{display:block;font-size:11px;letter-spacing:.06em;text-transform:uppercase;color:var(--faint);margin:10px 0 4px}
.modal select,.modal input{width:100%;box-sizing:border-box;background:var(--panel2,rgba(255,255,255,.04));color:var(--ink);border:1px solid var(--line);
  border-radius:4px;padding:0 10px;height:36px;font:inherit;font-size:13px}
/* The closed list drawn like the Settings window's ComboBox: the system arrow replaced by the same
   thin chevron, in the muted ink. The open list is Chromium's own, and color-scheme above puts it in
   the right theme; its rows take the panel and ink below. */
.modal select{appearance:none;-webkit-appearance:none;padding-right:30px;cursor:pointer;
  background-image:url("data:image/svg+xml,%3Csvg xmlns='http://www.w3.org/2000/svg' width='10' height='6'%3E%3Cpath d='M1 1l4 4 4-4' fill='none' stroke='%2393a1aa' stroke-width='1.5'/%3E%3C/svg%3E");
  background-repeat:no-repeat;background-position:right 11px center}
.modal select:hover,.modal input:hover{border-color:var(--sb-hover)}
.modal select option{background:var(--panel);color:var(--ink)}
.modal select:focus,.modal input:focus{outline:none;border-color:var(--cyan)}
.modal .row{display:flex;gap:8px;align-items:center}
.modal .row input{flex:1}
.modal .unit{color:var(--muted);font-family:ui-monospace,monospace;font-size:12px;min-width:28px}
.modal .now{font-family:ui-monospace,monospace;font-size:11.5px;color:var(--muted);margin-top:6px}
.modal .err{color:var(--hot);font-size:12px;margin-top:8px;min-height:16px}
.modal .acts{display:flex;justify-content:flex-end;gap:8px;margin-top:16px}

/* ---------- licence ---------- */
.lic{display:flex;align-items:center;gap:8px;margin:2px 4px 8px;padding:8px 10px;border-radius:8px;
  border:1px solid var(--line);background:var(--panel);font-size:12px;color:var(--muted);cursor:pointer}
.lic:hover{border-color:var(--cyan)}
.lic b{color:var(--ink);font-weight:600}
.lic .up{margin-left:auto;color:var(--cyan);font-weight:600;white-space:nowrap}
.tierpill{font-size:10px;font-weight:700;letter-spacing:.04em;padding:1px 6px;border-radius:10px;
  color:var(--on-accent);background:var(--cyan);vertical-align:1px;margin-left:6px}
.prolock{display:flex;align-items:center;gap:14px;margin:0 0 14px;padding:14px 16px;border-radius:12px;
  border:1px dashed var(--btn-line);background:var(--panel)}
.prolock .t{flex:1;font-size:13px;color:var(--muted);line-height:1.5}
.prolock .t b{color:var(--ink)}
.prolock .btn{background:var(--cyan);color:var(--on-accent);border:1px solid var(--cyan);border-radius:6px;
  padding:6px 12px;font:inherit;font-size:12.5px;font-weight:600;cursor:pointer;white-space:nowrap}
.modal .pronote{font-size:12px;color:var(--warn);margin-top:8px}

/* ---------- inventory tree ---------- */
details.top{border:1px solid var(--line);border-radius:11px;background:var(--panel);margin-top:12px;overflow:hidden}
details.top>summary{cursor:pointer;padding:12px 15px;font-weight:700;font-size:15px;list-style:none}
details.top>summary::-webkit-details-marker{display:none}
details.top>summary::before{content:"\25B8";color:var(--cyan);margin-right:9px;font-size:11px}
details.top[open]>summary::before{content:"\25BE"}
.body{padding:2px 15px 12px}
.sec2{margin:8px 0 2px}
.sec2>.st2{color:var(--cyan);font-family:ui-monospace,monospace;font-size:11px;margin:12px 0 3px;
  border-top:1px dashed var(--line);padding-top:8px}
table.inv{margin-top:2px;font-size:12px}
table.inv td{border:0;padding:2px 8px;text-align:left}
table.inv td.k{color:var(--muted);width:230px;white-space:nowrap}
table.inv td.v{color:var(--ink)}
table.inv td.note{color:var(--faint);font-style:italic}
.subsec{margin-left:14px;border-left:1px solid var(--line);padding-left:10px}
.cogbtn{display:flex;align-items:center;gap:9px;padding:8px 12px;border-radius:8px;font-size:13px;
  color:var(--muted);cursor:pointer;background:transparent;border:0;width:100%;font-family:inherit;text-align:left}
.cogbtn:hover{background:color-mix(in srgb,var(--cyan) 7%,transparent);color:var(--ink)}
.redcount{margin-left:auto;min-width:18px;height:18px;padding:0 5px;border-radius:9px;background:#d93025;color:#fff;
  font-size:11px;font-weight:700;display:inline-flex;align-items:center;justify-content:center}
/* An author display rule beats the hidden attribute, so the zero count showed as a red "0". */
.redcount[hidden]{display:none}
</style></head><body>

<div class="app">
  <aside class="side">
    <div class="brand"><svg viewBox="0 0 100 100" aria-hidden="true">
      <rect x="14" y="48" width="9" height="46" rx="4.5" fill="#2ea9d6"/>
      <rect x="29" y="26" width="9" height="68" rx="4.5" fill="#33c2a8"/>
      <rect x="44" y="40" width="9" height="54" rx="4.5" fill="#46b57a"/>
      <rect x="59" y="10" width="9" height="84" rx="4.5" fill="#d9a52c"/>
      <rect x="74" y="32" width="9" height="62" rx="4.5" fill="#e2543b"/>
    </svg><span><b>TORMERO</b></span><span class="edpill" id="edpill" hidden></span></div>

    <div class="grp">System</div>
    <a data-p="overview" class="on"><span class="ic">&#9673;</span> Overview</a>
    <a data-p="sensors"><span class="ic">&#9636;</span> Sensors<span class="bd"></span></a>

    <div class="grp">Components</div>
    <a data-p="processor"><span class="ic">&#9635;</span> Processor<span class="bd"></span></a>
    <a data-p="memory"><span class="ic">&#9638;</span> Memory<span class="bd"></span></a>
    <a data-p="graphics"><span class="ic">&#9672;</span> Graphics<span class="bd"></span></a>
    <a data-p="storage"><span class="ic">&#9639;</span> Storage<span class="bd"></span></a>
    <a data-p="motherboard"><span class="ic">&#9639;</span> Motherboard<span class="bd"></span></a>
    <a data-p="network"><span class="ic">&#8961;</span> Network<span class="bd"></span></a>

    <div class="grp">Data</div>
    <a data-p="history"><span class="ic">&#9719;</span> History</a>
    <a data-p="compare"><span class="ic">&#8646;</span> Compare</a>
    <a data-p="bench"><span class="ic">&#9201;</span> Benchmarks</a>
    <a data-p="reports"><span class="ic">&#9998;</span> Reports</a>
    <a data-p="fleet"><span class="ic">&#9783;</span> Fleet<span class="bd"></span></a>
    <a data-p="alerts"><span class="ic">&#9873;</span> Alerts<span class="bd"></span></a>

    <div class="sidefoot">
      <div class="lic" id="lic" hidden onclick="buyPro('EditionPill')"></div>
      <a data-p="system"><span class="ic">&#8801;</span> Full inventory</a>
      <button class="cogbtn" id="cog" style="display:none"><span class="ic">&#9881;</span> Settings<span class="redcount" id="cogcount" hidden></span></button>
    </div>
  </aside>

  <main class="main">
    <div class="h"><h4 id="ttl">Overview</h4>
      <div class="st"><span class="pulse"></span><span id="stx">connecting...</span></div>
      <button class="themebtn" id="themebtn" onclick="toggleTheme()" aria-label="Switch to the light theme" title="Switch to the light theme">
        <svg class="sun" viewBox="0 0 24 24" aria-hidden="true"><circle cx="12" cy="12" r="4.2"/><path d="M12 2.5v2.6M12 18.9v2.6M2.5 12h2.6M18.9 12h2.6M5.3 5.3l1.8 1.8M16.9 16.9l1.8 1.8M5.3 18.7l1.8-1.8M16.9 7.1l1.8-1.8"/></svg>
        <svg class="moon" viewBox="0 0 24 24" aria-hidden="true"><path d="M20.2 14.6A8.3 8.3 0 0 1 9.4 3.8a8.3 8.3 0 1 0 10.8 10.8z"/></svg>
      </button></div>
    <div class="sub" id="sub">-</div>
    <div id="page"></div>
  </main>
</div>

<div class="modal" id="modal" hidden>
  <div class="box">
    <h5 id="m-title">Add an alert</h5>
    <p class="why">TORMERO notifies you the moment this reading goes above the limit, and lists it on the Alerts page.</p>
    <label for="m-sensor">Sensor</label>
    <select id="m-sensor"></select>
    <label for="m-limit">Alert when above</label>
    <div class="row"><input id="m-limit" type="number" step="any" min="0" inputmode="decimal"><span class="unit" id="m-unit"></span></div>
    <div class="now" id="m-now"></div>
    <div class="pronote" id="m-pro" hidden>Alerts on this sensor are part of TORMERO Pro - Free includes the nine built-in ones. <a href="#" onclick="buyPro('CustomAlerts');return false">See Pro</a></div>
    <div class="err" id="m-err"></div>
    <div class="acts">
      <button class="btn" id="m-cancel">Cancel</button>
      <button class="btn primary" id="m-save">Save</button>
    </div>
  </div>
</div>

<script>
const $ = id => document.getElementById(id);
// ---------- language ----------
// The catalog the server put in the page: "English": "translation". t('...') answers the translation or the
// English itself; keys with {0} {1} holes also translate text built at run time ("Core 3 (P)").
const I18N = window.__I18N || {};
const I18T = Object.keys(I18N).filter(k => k.indexOf('{0}') >= 0).map(k => [new RegExp('^' + k.split(/\{\d+\}/).map(p => p.replace(/[.*+?^${}()|[\]\\]/g, '\\$&')).join('([\\s\\S]+?)') + '$'), I18N[k]]);
function fill(r, a){ for(let i = 0; i < a.length; i++) r = r.split('{' + i + '}').join(a[i]); return r; }
function t(s, ...a){
  if(s == null || s === '') return s;
  const r = I18N[s];
  if(r !== undefined) return fill(r, a);
  for(const [re, tr] of I18T){ const m = re.exec(s); if(m){ let x = tr; for(let i = 1; i < m.length; i++) x = x.split('{' + (i - 1) + '}').join(m[i]); return fill(x, a); } }
  return fill(s, a);
}
// The page's fixed text (navigation, headings, buttons, tooltips) is written in English in the HTML; this
// pass swaps each exact match for its translation once, at start.
function translateDom(root){
  if(!Object.keys(I18N).length) return;
  const w = document.createTreeWalker(root, NodeFilter.SHOW_TEXT);
  for(let n = w.nextNode(); n; n = w.nextNode()){
    const s = n.nodeValue.trim();
    if(s && I18N[s] !== undefined) n.nodeValue = n.nodeValue.replace(s, I18N[s]);
  }
  root.querySelectorAll('[title],[placeholder],[aria-label]').forEach(e => {
    for(const a of ['title', 'placeholder', 'aria-label']){ const v = e.getAttribute(a); if(v && I18N[v] !== undefined) e.setAttribute(a, I18N[v]); }
  });
}
translateDom(document.body);
const esc = s => (s==null?'':(''+s)).replace(/&/g,'&amp;').replace(/</g,'&lt;').replace(/>/g,'&gt;').replace(/"/g,'&quot;');
function fmt(v){ if(v===undefined||v===null) return '-'; return Math.abs(v)>=100?Math.round(v):(Math.round(v*100)/100); }
function num(n){ return n==null?'-':Number(n).toLocaleString(); }

let page = 'overview';
let snap = null;          // last /api/sensors payload
let inv = null;           // cached inventory
const cache = {};         // per-page fetched payloads
const clockHist = [];     // client-side rolling series for CPU clock (not a server sensor)

// ---------- drawing helpers ----------
function spark(arr,w,h,col){
  if(!arr||arr.length<2) return '';
  let lo=Math.min(...arr), hi=Math.max(...arr); if(hi-lo<1e-9){ if(lo===0) hi=1; else {lo-=1;hi+=1;} }
  const n=arr.length, sx=w/(n-1), sp=hi-lo, pad=2;
  let d=''; for(let i=0;i<n;i++){const x=(i*sx).toFixed(1);const y=(pad+(h-2*pad)-((arr[i]-lo)/sp)*(h-2*pad)).toFixed(1);d+=(i?'L':'M')+x+' '+y;}
  return `<svg viewBox="0 0 ${w} ${h}" preserveAspectRatio="none"><path d="${d}L${w} ${h}L0 ${h}Z" fill="${col}" opacity=".13"/><path class="spk" d="${d}" stroke="${col}"/></svg>`;
}
function linePath(arr,w,h,lo,hi,pad){
  if(!arr||arr.length<2) return '';
  const n=arr.length, sx=w/(n-1), sp=(hi-lo)||1;
  let d=''; for(let i=0;i<n;i++){
    const x=(i*sx).toFixed(1);
    const y=(pad+(h-2*pad)-((arr[i]-lo)/sp)*(h-2*pad)).toFixed(1);
    d+=(i?'L':'M')+x+' '+y;
  }
  return d;
}
// Colour by how close a value sits to its ceiling; temperatures fall back to a 30-90 band
// so a gauge still reads sensibly before any threshold is configured.
function statusOf(s){
  const lim = s.threshold;
  if(lim==null) return 'none';
  if(s.current > lim) return 'hot';
  if(s.current > lim*0.9) return 'warn';
  return 'ok';
}
function colorFor(st){ return st==='hot'?'var(--hot)':st==='warn'?'var(--warn)':st==='ok'?'var(--good)':'var(--cyan)'; }

function gauge(s){
  // An alert the person set wins; otherwise a drive's own warning temperature.
  const lim = s.threshold!=null ? s.threshold : s.limit, lo = 30, hi = lim || 95;
  const pct=Math.max(0,Math.min(1,(s.current-lo)/((hi-lo)||1)));
  const st = statusOf(s);
  const col = st==='none' ? (pct<0.5?'var(--good)':pct<0.78?'var(--warn)':'var(--hot)') : colorFor(st);
  const C=Math.PI*54, dash=C*pct;
  return `<div class="gauge"><div class="lab">${esc(t(s.label))}</div>
    <svg viewBox="0 0 140 92" style="height:80px">
      <path d="M16 78 A54 54 0 0 1 124 78" fill="none" stroke="var(--line)" stroke-width="10" stroke-linecap="round"/>
      <path d="M16 78 A54 54 0 0 1 124 78" fill="none" stroke="${col}" stroke-width="10" stroke-linecap="round" stroke-dasharray="${dash} ${C-dash}"/>
      <text x="70" y="70" text-anchor="middle" fill="var(--ink)" style="font-family:ui-monospace,monospace;font-weight:600;font-size:24px">${fmt(s.current)}<tspan style="font-size:12px;fill:var(--muted)"> ${esc(s.unit)}</tspan></text>
    </svg>
    <div class="meta">${t('min {0} / max {1}', fmt(s.min), fmt(s.max))}${lim?` &middot; ${t('limit {0}', lim)}`:''}</div></div>`;
}
function tile(s,col,note){
  return `<div class="tile"><div class="tl">${esc(t(s.label))}</div>
    <div class="tv">${fmt(s.current)} <small>${esc(s.unit)}</small></div>${note?`<div class="mm who" title="${esc(note)}">${esc(note)}</div>`:''}
    ${spark(s.spark,200,26,col)}
    <div class="mm">${t('min {0} / max {1} / avg {2}', fmt(s.min), fmt(s.max), fmt(s.avg))}</div></div>`;
}
function kv(rows){
  return '<table class="kv">' + rows.filter(r=>r[1]!=null&&r[1]!=='')
    .map(r=>`<tr><td class="k">${esc(r[0])}</td><td class="v">${esc(r[1])}</td></tr>`).join('') + '</table>';
}

// ---------- sensor helpers ----------
function byId(id){ return snap && snap.sensors ? snap.sensors.find(s=>s.id===id) : null; }
function byPrefix(p){ return snap && snap.sensors ? snap.sensors.filter(s=>s.id.indexOf(p)===0) : []; }
function inGroup(g){ return snap && snap.sensors ? snap.sensors.filter(s=>s.group===g||s.group.indexOf(g)===0) : []; }
function temps(){ return snap && snap.sensors ? snap.sensors.filter(s=>s.kind==='Temperature') : []; }
// Drives: disk{N}.temp, disk{N}.read.mbs ... - N is Windows' disk number, as on the Storage page.
function diskNo(id){ const m=/^disk(\d+)\./.exec(id); return m?m[1]:null; }
function diskName(n){ return snap && snap.disks && snap.disks[n] ? snap.disks[n] : 'Disk '+n; }
// The disk with the highest current value of a per-disk metric ('resp.ms', 'active.pct'), when there is more than one.
function worstDisk(metric){
  const l = snap && snap.sensors ? snap.sensors.filter(s=>diskNo(s.id)!=null && s.id.endsWith('.'+metric)) : [];
  if(l.length<2) return null;
  const w = l.reduce((a,b)=>b.current>a.current?b:a);
  return w.current>0 ? diskNo(w.id) : null;
}
// A drive card's live readings. Folded while the drive has been idle for the last minute, unless
// the person opened it (DL remembers their choice across redraws). Drives with no counters - RAID
// members behind the controller, empty card readers - get none.
const DL = {};
function diskLive(n){
  if(n==null) return '';
  const S = ['read.mbs','write.mbs','resp.ms','active.pct'].map(m=>byId('disk'+n+'.'+m));
  if(!S[0]) return '';
  const top = s => s && s.spark && s.spark.length ? Math.max(...s.spark) : 0;
  const idle = top(S[0]) + top(S[1]) < 0.01 && top(S[3]) < 0.5;
  const open = DL[n]!=null ? DL[n] : !idle;
  const names = [t('Read'), t('Write'), t('Response time'), t('Active time')];
  const m = (s,i) => !s ? '' : `<div class="m" data-hid="${esc(s.id)}" onclick="histFrom(this.dataset.hid)" title="${t('Open its history chart')}">
    <div class="k">${names[i]}</div><div class="v">${fmt(s.current)}<small>${esc(s.unit)}</small></div>
    ${spark(s.spark,200,20,'var(--glow)')}<div class="x">${t('max {0} / avg {1}', fmt(s.max), fmt(s.avg))}</div></div>`;
  const ft = histPro() ? t('Click a reading for its history - kept on this PC for {0} days.', snap.historyDays||30)
    : `${pw('LongHistory')}${t('Click a reading for the last five minutes; longer history is part of TORMERO Pro.')} <a href="#" onclick="buyPro('LongHistory');return false">${t('See Pro')}</a>`;
  return `<details class="dlive"${open?' open':''}><summary onclick="DL[${n}]=!this.parentNode.open"><span>${t('Live')} &middot; ${esc(diskName(n))}</span>${idle?`<span>${t('idle')}</span>`:''}</summary>
    <div class="g">${S.map(m).join('')}</div><div class="ft">${ft}</div></details>`;
}
function histFrom(id){ showPage('history').then(()=>openHist(id)); }

// Worst status across a set of sensors - drives the sidebar status dots.
function worst(list){
  let w='none';
  for(const s of list){ const st=statusOf(s);
    if(st==='hot') return 'hot';
    if(st==='warn') w='warn';
    else if(st==='ok'&&w==='none') w='ok'; }
  return w;
}

// ---------- pages ----------
const PAGES = {

overview(){
  // Four temperatures of the PC itself, then the drives' - the hottest four, named by letter and model.
  const all = temps(), drive = s=>/^disk\d+\.temp$/.test(s.id);
  const tt = all.filter(s=>!drive(s)).slice(0,4).concat(all.filter(drive).sort((a,b)=>b.current-a.current).slice(0,4)
    .map(s=>Object.assign({}, s, {label: diskName(diskNo(s.id)), limit: snap.driveLimits ? snap.driveLimits[diskNo(s.id)] : null})));
  const keys = ['cpu.load.total','mem.used.pct','gpu0.load','net.rx.kbs','net.tx.kbs']
    .concat(byId('disk.read.mbs') ? ['disk.read.mbs','disk.write.mbs','disk.resp.ms','disk.active.pct'] : ['disk.bytes.mbs']);
  const palette = {'cpu.load.total':'var(--cyan)','mem.used.pct':'var(--good)','gpu0.load':'var(--glow)',
                   'net.rx.kbs':'var(--warn)','net.tx.kbs':'var(--cool)','disk.bytes.mbs':'var(--glow)',
                   'disk.read.mbs':'var(--glow)','disk.write.mbs':'var(--glow)','disk.resp.ms':'var(--glow)','disk.active.pct':'var(--glow)'};
  const note = id => { const n = id==='disk.resp.ms' ? worstDisk('resp.ms') : id==='disk.active.pct' ? worstDisk('active.pct') : null;
    return n==null ? null : (id==='disk.resp.ms' ? t('slowest now: {0}', diskName(n)) : t('busiest now: {0}', diskName(n))); };
  const tl = keys.map(byId).filter(Boolean);
  let h=driverStuckNote();
  if(tt.length) h += `<h5 class="sec">${t('Temperatures')}</h5><div class="gauges">${tt.map(gauge).join('')}</div>`;
  h += `<h5 class="sec">${t('Live')}</h5><div class="tiles">${tl.map(s=>tile(s,palette[s.id]||'var(--cyan)',note(s.id))).join('')}</div>`;
  if(!tt.length) h += `<div class="empty">${t('No temperature sensor is readable yet. GPU and drive temperatures appear as soon as a vendor library or S.M.A.R.T. reports one; CPU and board temperatures need the signed kernel driver.')}</div>`;
  return h;
},

sensors(){
  const list = snap ? snap.sensors : [];
  if(!list.length) return lockedPanels() + '<div class="empty">'+t('No sensors yet.')+'</div>';
  let group=null, rows='';
  for(const s of list){
    if(s.group!==group){ group=s.group; rows+=`<tr class="grp2"><td colspan="8">${esc(t(group))}</td></tr>`; }
    const st=statusOf(s);
    const label = st==='hot'?t('over limit'):st==='warn'?t('near max'):st==='ok'?t('nominal'):t('no limit');
    rows+=`<tr><td>${esc(t(s.label))}</td>
      <td class="cur">${fmt(s.current)} <span class="dim">${esc(s.unit)}</span></td>
      <td>${fmt(s.min)}</td><td>${fmt(s.max)}</td><td>${fmt(s.avg)}</td>
      <td style="width:90px">${spark(s.spark,80,20,colorFor(st))}</td>
      <td><span class="pill ${st}">${label}</span></td>
      <td class="act">${plusBtn(s)}</td></tr>`;
  }
  return lockedPanels() + `<div class="scroll"><table><thead><tr><th>${t('Sensor')}</th><th>${t('Current')}</th><th>${t('Min')}</th><th>${t('Max')}</th>
    <th>${t('Avg')}</th><th>${t('Trend')}</th><th>${t('Status')}</th><th>${t('Alert')}</th></tr></thead><tbody>${rows}</tbody></table></div>`;
},

processor(){
  const c = cache.cpu;
  if(!c) return '<div class="empty">'+t('reading processor...')+'</div>';
  if(c.error) return `<div class="empty">${t('Processor details unavailable: {0}', esc(c.error))}</div>`;

  const cores = c.coreStates || [];
  const grid = cores.map(s=>{
    const col = s.load<50?'var(--good)':s.load<80?'var(--warn)':'var(--hot)';
    return `<div class="core"><div class="cn">C${s.index}</div>
      <div class="cf">${s.mhz?(s.mhz/1000).toFixed(2):fmt(s.load)+'%'}</div>
      <div class="cbar"><i style="width:${Math.max(3,s.load)}%;background:${col}"></i></div></div>`;
  }).join('');

  // Package temperature if any source exposes one, plus the clock series accumulated here.
  const tempSensor = byId('cpu.pkg.temp') || byId('cpu.tctl.temp') || byId('thermal.zone.c');
  const load = byId('cpu.load.total');
  const W=720,H=150;
  let chart='';
  for(let gy=0; gy<=H; gy+=30) chart+=`<line x1="0" y1="${gy}" x2="${W}" y2="${gy}" stroke="var(--grid)" stroke-width="1"/>`;
  for(let gx=0; gx<=W; gx+=60) chart+=`<line x1="${gx}" y1="0" x2="${gx}" y2="${H}" stroke="var(--grid)" stroke-width="1"/>`;
  const legend=[];
  if(tempSensor && tempSensor.spark && tempSensor.spark.length>1){
    const a=tempSensor.spark, lo=Math.min(...a)-2, hi=Math.max(...a)+2;
    chart+=`<path d="${linePath(a,W,H,lo,hi,6)}L${W} ${H}L0 ${H}Z" fill="var(--hot)" opacity=".12"/>`;
    chart+=`<path d="${linePath(a,W,H,lo,hi,6)}" fill="none" stroke="var(--hot)" stroke-width="2"/>`;
    legend.push(`<span><span class="dot" style="background:var(--hot)"></span> ${esc(t(tempSensor.label))} &deg;C</span>`);
  } else if(load && load.spark && load.spark.length>1){
    chart+=`<path d="${linePath(load.spark,W,H,0,100,6)}L${W} ${H}L0 ${H}Z" fill="var(--cyan)" opacity=".12"/>`;
    chart+=`<path d="${linePath(load.spark,W,H,0,100,6)}" fill="none" stroke="var(--cyan)" stroke-width="2"/>`;
    legend.push('<span><span class="dot" style="background:var(--cyan)"></span> '+t('CPU load')+' %</span>');
  }
  if(clockHist.length>1){
    const lo=Math.min(...clockHist)*0.97, hi=Math.max(...clockHist)*1.03;
    chart+=`<path d="${linePath(clockHist,W,H,lo,hi,6)}" fill="none" stroke="var(--glow)" stroke-width="1.6" opacity=".9"/>`;
    legend.push('<span><span class="dot" style="background:var(--glow)"></span> '+t('Core clock')+' GHz</span>');
  }

  const specs = kv([
    [t('Vendor'), c.vendor], [t('Signature'), c.signature], [t('Socket'), c.socket],
    [t('Cores / threads'), c.cores && c.threads ? `${c.cores} / ${c.threads}` : null],
    [t('Base clock'), c.maxClockMhz ? `${num(c.maxClockMhz)} MHz` : null],
    [t('L3 cache'), c.l3CacheMb ? `${c.l3CacheMb} MB` : null],
  ]);

  return `<div class="cores">${grid}</div>
    <div class="bigchart"><div class="cl">${legend.join('')}
      <span style="margin-left:auto">${t('last {0} samples', (tempSensor||load)?((tempSensor||load).spark||[]).length:0)}</span></div>
      <svg viewBox="0 0 ${W} ${H}" preserveAspectRatio="none">${chart}</svg></div>
    <h5 class="sec">${t('Specification')}</h5><div class="cards"><div class="card">${specs}</div></div>
    ${invSectionHtml('processor')}`;
},

memory(){
  const used = byId('mem.used.pct'), avail = byId('mem.avail.gb');
  let h = '<div class="tiles">' +
    [used,avail].filter(Boolean).map(s=>tile(s,'var(--good)')).join('') + '</div>';
  h += invSectionHtml('memory');
  return h;
},

graphics(){
  const g = cache.gpu;
  if(!g) return '<div class="empty">'+t('reading graphics...')+'</div>';
  const list = g.adapters || [];
  let h='';
  // Windows' stand-in driver: no acceleration and no sensors until the real one is installed.
  if(list.some(a=>/Basic Display Adapter/i.test(a.name||'')))
    h += `<div class="hpro" style="margin-bottom:14px">${t('Windows is using its <b>Microsoft Basic Display Adapter</b>: the graphics card\'s own driver is not installed. Install it from the card or PC maker (or Windows Update &gt; Optional updates) - games, video and the GPU readings here all need it.')}</div>`;
  if(list.length){
    h += '<div class="cards">' + list.map(a=>{
      const rows = kv([
        [t('Source'), a.source], [t('Vendor'), a.vendor],
        [t('Temperature'), a.temperatureC!=null?`${fmt(a.temperatureC)} °C`+(a.temperatureFromCpu?' '+t('(the CPU die it shares)'):''):null],
        [t('Hotspot'), a.hotspotC!=null?`${fmt(a.hotspotC)} °C`:null],
        [t('Memory temp'), a.memoryTempC!=null?`${fmt(a.memoryTempC)} °C`:null],
        [t('Load'), a.load!=null?`${fmt(a.load)}%`:null],
        [t('Core clock'), a.coreClockMhz!=null?`${num(Math.round(a.coreClockMhz))} MHz`:null],
        [t('Memory clock'), a.memoryClockMhz!=null?`${num(Math.round(a.memoryClockMhz))} MHz`:null],
        [t('Power'), a.powerWatts!=null?`${fmt(a.powerWatts)} W`:null],
        [t('Fan'), a.fanRpm!=null?`${num(Math.round(a.fanRpm))} RPM`:(a.fanPercent!=null?`${fmt(a.fanPercent)}%`:null)],
        [t('Core voltage'), a.voltageMv!=null?`${fmt(a.voltageMv)} mV`:null],
        ['VRAM', a.memoryUsedMb!=null?(a.memoryTotalMb?`${num(Math.round(a.memoryUsedMb))} / ${num(Math.round(a.memoryTotalMb))} MB`:`${num(Math.round(a.memoryUsedMb))} MB`):null],
      ]);
      return `<div class="card"><h6>${esc(a.name)}</h6>${rows}</div>`;
    }).join('') + '</div>';
  } else {
    h += '<div class="empty">'+t('No GPU reported live values.')+'</div>';
  }
  if(g.diagnostics) h += `<div class="empty">${esc(t(g.diagnostics))}</div>`;
  h += invSectionHtml('graphics');
  return h;
},

storage(){
  const st = cache.storage;
  if(!st) return '<div class="empty">'+t('reading S.M.A.R.T. ...')+'</div>';
  const drives = st.drives || [];
  if(!drives.length) return `<div class="empty">${t('No physical drives reported health data.')}${st.error?' '+esc(st.error):''}</div>`;

  const cards = drives.map(d=>{
    const health = d.healthPercent;
    const failing = d.predictFailure === true;
    const col = failing ? 'var(--hot)'
      : health==null ? 'var(--cyan)'
      : health>=97 ? 'var(--good)' : health>=90 ? 'var(--warn)' : 'var(--hot)';
    const headline = failing ? t('FAILURE PREDICTED')
      : health!=null ? t('{0}% healthy', Math.round(health))
      : d.predictFailure===false ? t('OK') : t('unknown');
    const cap = d.capacityBytes ? (d.capacityBytes/1e9).toFixed(0)+' GB' : null;
    const rows = [
      [t('Interface'), [d.bus, d.protocol!=='none'?d.protocol:null].filter(Boolean).join(' · ')],
      [t('Read by'), d.via==='service' ? t('sensor service (SYSTEM)') : t('this process')],
      [t('Capacity'), cap],
      [t('Temperature'), d.temperatureC!=null?`${fmt(d.temperatureC)} °C`:null],
      [t('Wear used'), d.percentUsed!=null?`${Math.round(d.percentUsed)}%`:null],
      [t('Spare available'), d.spareAvailablePct!=null?`${Math.round(d.spareAvailablePct)}%`:null],
      [t('Power-on hours'), d.powerOnHours!=null?num(d.powerOnHours)+' h':null],
      [t('Power cycles'), d.powerCycles!=null?num(d.powerCycles):null],
      [t('Written'), d.dataWrittenGb!=null?(d.dataWrittenGb>=1000?(d.dataWrittenGb/1000).toFixed(2)+' TB':fmt(d.dataWrittenGb)+' GB'):null],
      [t('Reallocated'), d.reallocatedSectors!=null?num(d.reallocatedSectors):null],
      [t('Pending'), d.pendingSectors!=null?num(d.pendingSectors):null],
      [t('CRC errors'), d.crcErrors!=null?num(d.crcErrors):null],
    ].filter(r=>r[1]!=null&&r[1]!=='');

    const wear = d.percentUsed!=null ? d.percentUsed : (health!=null ? 100-health : null);
    const attrs = (d.attributes||[]).length ? `<details><summary>${t('{0} S.M.A.R.T. attributes', d.attributes.length)}</summary>
      <table><thead><tr><th>${t('ID')}</th><th>${t('Attribute')}</th><th>${t('Raw')}</th><th>${t('Cur')}</th><th>${t('Thr')}</th></tr></thead><tbody>${
        d.attributes.map(a=>`<tr><td>${a.id.toString(16).toUpperCase().padStart(2,'0')}</td>
          <td style="text-align:left;color:${a.failing?'var(--hot)':'var(--muted)'}">${esc(t(a.name))}</td>
          <td>${num(a.raw)}</td><td>${a.current}</td><td>${a.threshold||'-'}</td></tr>`).join('')
      }</tbody></table></details>` : '';

    return `<div class="disk">
      <div class="dh"><span class="dot" style="background:${col}"></span>
        <span class="dn" title="${esc(d.model)}">${esc(d.model)}</span>
        <span class="health" style="color:${col}">${headline}</span></div>
      ${diskLive(d.index)}
      ${rows.map(r=>`<div class="row"><span>${esc(r[0])}</span><b>${esc(r[1])}</b></div>`).join('')}
      ${wear!=null?`<div class="wear"><i style="width:${Math.max(2,Math.min(100,wear))}%;background:${col}"></i></div>`:''}
      ${d.life?`<div class="row" title="${esc(t(d.lifeDetail||''))}"><span>${t('Life left')}</span><b>${esc(t(d.life))}</b></div>`:''}
      ${d.lifeDetail?`<div class="note">${esc(t(d.lifeDetail))}</div>`:''}
      ${d.wearWarning?`<div class="note" style="color:var(--hot)">${esc(t(d.wearWarning))}</div>`:''}
      ${d.note?`<div class="note">${esc(t(d.note))}</div>`:''}
      ${attrs}</div>`;
  }).join('');

  return `<div class="smart">${cards}</div>${invSectionHtml('storage')}`;
},

motherboard(){ const fc = fansHtml(); return driverStuckNote() + lockedPanels('LiveBoardSensors') + boardNote() + fc + (invSectionHtml('motherboard', fc ? 'Fan control' : null) || '<div class="empty">'+t('No motherboard data.')+'</div>'); },

network(){
  const rx = byId('net.rx.kbs'), tx = byId('net.tx.kbs');
  let h = '<div class="tiles">' + [rx,tx].filter(Boolean)
    .map(s=>tile(s,s.id==='net.rx.kbs'?'var(--warn)':'var(--cool)')).join('') + '</div>';
  h += invSectionHtml('network');
  return h;
},

history(){
  if(H.sel) return histDetail();
  if(RP.on) return replayView();
  const list = snap ? snap.sensors.filter(s=>s.spark && s.spark.length>2) : [];
  if(!list.length) return lockedPanels() + '<div class="empty">'+t('Not enough samples yet.')+'</div>';
  return lockedPanels() + `<div class="hbar" style="margin:-6px 0 10px"><button class="btn" onclick="replayOpen()" title="${t('Every sensor at a past moment, played back')}">&#9654; ${t('Replay a past session')}</button></div><div class="sub" style="margin:-4px 0 12px">${histPro()?t('Click a sensor for its chart - kept on this PC for {0} days.', snap.historyDays||30):t('Click a sensor for its chart - the last five minutes; longer history is part of TORMERO Pro.')}</div>` +
    '<div class="cards">' + list.map(s=>{
    const st=statusOf(s);
    return `<div class="card hcard" data-hid="${esc(s.id)}" onclick="if(!event.target.closest('button'))openHist(this.dataset.hid)"><div class="ch"><h6>${esc(t(s.label))}</h6>${plusBtn(s)}</div>
      <div class="tl" style="font-family:ui-monospace,monospace;font-size:10px;color:var(--muted)">
        ${fmt(s.current)} ${esc(s.unit)} &middot; ${t('min {0} / max {1} / avg {2}', fmt(s.min), fmt(s.max), fmt(s.avg))}${s.threshold!=null?` &middot; ${t('alert above {0}', fmt(s.threshold))}`:''}</div>
      ${spark(s.spark,300,60,colorFor(st))}</div>`;
  }).join('') + '</div>';
},

compare(){
  const s = cache.snaps;
  if(!s) return '<div class="empty">'+t('loading...')+'</div>';
  const pro = s.pro;
  const radio = (side,name) => `<input type="radio" name="side${side}" ${C[side]===name?'checked':''} onchange="C.${side}=${esc(jsq(name))};C.result=null;render(true)" aria-label="${side==='a'?t('Before'):t('After')}">`;
  let rows = `<tr><td class="c">${radio('a','now')}</td><td class="c">${radio('b','now')}</td><td><b>${t('Now')}</b> <span class="dim">- ${t('this PC as it is at the moment')}</span></td><td>${esc(s.machine)}</td><td></td><td></td></tr>`;
  for(const x of s.snapshots){
    rows += `<tr><td class="c">${radio('a',x.name)}</td><td class="c">${radio('b',x.name)}</td>
      <td>${x.label?esc(x.label):'<span class="dim">'+t('(no name)')+'</span>'}${x.imported?'<span class="tierpill" style="background:var(--cool)">'+t('IMPORTED')+'</span>':''}</td>
      <td>${esc(x.machine)}</td><td style="white-space:nowrap">${esc(x.taken)}</td>
      <td class="act" style="white-space:nowrap"><button class="plus" title="${t('Rename')}" onclick="snapRename(${esc(jsq(x.name))})">&#9998;</button>
        <button class="plus" title="${t('Delete this snapshot')}" onclick="snapOp({op:'delete',name:${esc(jsq(x.name))}})">&times;</button></td></tr>`;
  }
  let h = `<div class="sub" style="margin:-8px 0 12px">${t('Take a snapshot before you change something - a BIOS update, a new part, a repair - and compare it with the PC afterwards. Snapshots are plain inventory exports, so one made on another PC can be imported and compared too.')}</div>
    <div class="snapbar"><input type="text" id="snaplabel" placeholder="${t('Name, e.g. Before the BIOS update')}" maxlength="80" value="${esc(C.label||'')}" oninput="C.label=this.value" onkeydown="if(event.key==='Enter')snapTake()">
      <button class="btn primary" onclick="snapTake()" ${C.busy?'disabled':''}>${C.busy==='take'?t('Scanning...'):t('Take snapshot')}</button>
      <button class="btn" onclick="$('snapfile').click()">${t('Import a file...')}</button><input type="file" id="snapfile" accept=".json,application/json" hidden onchange="snapImport(this)"></div>
    ${C.msg?`<div class="cmpmsg">${esc(C.msg)}</div>`:''}
    <div class="scroll"><table class="snaps"><thead><tr><th class="c">${t('Before')}</th><th class="c">${t('After')}</th><th>${t('Snapshot')}</th><th>${t('PC')}</th><th>${t('Taken')}</th><th></th></tr></thead><tbody>${rows}</tbody></table></div>`;
  if(!s.snapshots.length) h += '<div class="empty" style="margin-top:10px">'+t('No snapshots yet. Take one now, then compare it with "Now" whenever something has changed.')+'</div>';
  h += `<div class="snapbar" style="margin-top:14px"><button class="btn primary" onclick="runCompare()" ${(!pro||C.busy||C.a===C.b)?'disabled':''}>${C.busy==='cmp'?t('Comparing...'):t('Compare')}</button>
    ${C.a===C.b?'<span class="dim">'+t('Pick a different snapshot for Before and After.')+'</span>':''}</div>`;
  if(!pro) h += `<div class="hpro">${pw('SnapshotCompare')}${t('Comparing snapshots is part of TORMERO Pro - taking and keeping them is free.')} <a href="#" onclick="buyPro('SnapshotCompare');return false">${t('See Pro')}</a></div>`;
  const r = C.result;
  if(r && r.error) h += `<div class="cmpmsg">${esc(r.error)}</div>`;
  else if(r){
    h += `<div class="cmpsum"><span>${t('<b>{0}</b> changed', r.summary.changed)}</span><span>${t('<b>{0}</b> added', r.summary.added)}</span><span>${t('<b>{0}</b> removed', r.summary.removed)}</span>
      <label><input type="checkbox" ${C.all?'checked':''} onchange="C.all=this.checked;runCompare()"> ${t('Show what changes by itself')}${r.hidden?' '+t('({0} hidden)', r.hidden):''}</label>
      <span style="flex:1"></span><button class="btn" onclick="saveCompare()">${t('Save as HTML report')}</button></div>`;
    if(!r.changes.length) h += '<div class="empty">'+t('No differences.')+'</div>';
    let grp=null, body='';
    for(const c of r.changes){
      const g=c.path.split(' / ')[0];
      if(g!==grp){ grp=g; body+=`<tr class="grp2"><td colspan="3">${esc(t(g))}</td></tr>`; }
      const path=c.path.slice(g.length+3)||c.path;
      const v = c.kind==='added'?`<ins>${esc(c.new)}</ins>`:c.kind==='removed'?`<del>${esc(c.old)}</del>`:`<del>${esc(c.old)}</del> &rarr; <ins>${esc(c.new)}</ins>`;
      body+=`<tr class="${c.kind}"><td class="k">${c.kind==='added'?'+':c.kind==='removed'?'&minus;':'~'}</td><td class="p">${esc(path)}</td><td>${v}</td></tr>`;
    }
    if(body) h += `<div class="scroll"><table class="chg"><tbody>${body}</tbody></table></div>`;
  }
  return h;
},

bench(){
  const d = cache.bench;
  if(!d) return '<div class="empty">'+t('loading...')+'</div>';
  const run = d.running, busy = !!run;
  let h = d.pro ? '' : `<div class="hpro">${pw('Benchmarks')}${t('Benchmarks and the stress test are part of TORMERO Pro.')} <a href="#" onclick="buyPro('Benchmarks');return false">${t('See Pro')}</a></div>`;
  const btn = (label, js, primary, off) => `<button class="btn${primary?' primary':''}" onclick="${js}" ${off?'disabled':''}>${label}</button>`;
  // ---- benchmark
  h += `<div class="bcard"><h5>${t('Benchmark')}</h5><div class="sub" style="margin:0">${t('CPU on one thread and on all of them, memory bandwidth and latency, and the system drive. About a minute; keep other programs quiet while it runs. Each result is set beside the previous one.')}</div>`;
  if(run && run.kind==='bench'){
    h += `<div class="bar"><i style="width:${Math.round(run.progress*100)}%"></i></div><div class="sub" style="margin:0">${esc(t(run.phase))}...</div>`;
    h += `<div class="snapbar" style="margin:8px 0 0">${btn(t('Stop'),"benchOp({op:'stop'})")}</div>`;
  } else h += `<div class="snapbar" style="margin:12px 0 0">${btn(t('Run the benchmark'),"benchOp({op:'bench'})",true,busy||!d.pro)}${btn(t('Quick run'),"benchOp({op:'bench',quick:true})",false,busy||!d.pro)}</div>`;
  const lastB = d.results.find(r=>r.kind==='bench'), prevB = lastB && d.results.filter(r=>r.kind==='bench')[1];
  const scores = run && run.kind==='bench' && run.scores.length ? run.scores : lastB ? lastB.scores : null;
  if(scores){
    const prev = {}; if(prevB && !(run && run.kind==='bench')) prevB.scores.forEach(s=>prev[s.id]=s);
    h += '<div class="bnum">' + scores.map(s=>{
      const p = prev[s.id]; let d2='';
      if(p && p.value){ const pct=(s.value-p.value)/p.value*100, better=s.higherIsBetter?pct>0:pct<0;
        d2 = Math.abs(pct)<2 ? ' <span class="dim">'+t('same as last')+'</span>' : ` <span style="color:var(${better?'--good':'--hot'})">${pct>0?'+':''}${pct.toFixed(0)} %</span>`; }
      return `<div title="${esc(t(s.detail))}"><span>${esc(t(s.name))}</span><b>${num(s.value)}</b><span>${esc(s.unit)}${d2}</span></div>`;
    }).join('') + '</div>';
  }
  h += '</div>';
  // ---- stress test
  h += `<div class="bcard"><h5>${t('Stress test')}</h5><div class="sub" style="margin:0">${t('Every CPU thread on work whose answers are checked, and memory written and read back, while every sensor is recorded. Wrong answers mean instability; heat and falling clocks are reported too. The PC stays usable, but slow.')}</div>`;
  if(run && run.kind==='stress'){
    const m=Math.floor(run.elapsed/60), s=run.elapsed%60;
    h += `<div class="bar"><i style="width:${Math.round(run.progress*100)}%"></i></div>
      <div class="bnum"><div><span>${t('Running')}</span><b>${m}:${(''+s).padStart(2,'0')}</b><span>${t('of {0} min', run.minutes)}</span></div>
      <div><span>${t('Work checked')}</span><b>${num(run.units)}</b><span>${t('units')}</span></div>
      <div><span>${t('Errors')}</span><b style="color:var(${run.cpuErrors+run.memoryErrors?'--hot':'--good'})">${num(run.cpuErrors+run.memoryErrors)}</b><span>${run.memoryPasses?t('{0} memory passes', num(run.memoryPasses)):'CPU'}</span></div>
      ${run.hottest?`<div><span>${t('{0}, highest', esc(t(run.hottest.label)))}</span><b>${fmt(run.hottest.max)}</b><span>&deg;C</span></div>`:''}</div>
      ${run.firstError?`<div class="cmpmsg">${esc(run.firstError)}</div>`:''}
      <div class="snapbar" style="margin:12px 0 0">${btn(t('Stop the test'),"benchOp({op:'stop'})",true)}</div>`;
  } else {
    const memMb = Math.min(8192, Math.floor((d.memoryFreeMb||0)/2/64)*64);
    h += `<div class="bopts"><label>${t('Run for')} <select onchange="B.minutes=+this.value">${[5,15,30,60,120].map(x=>`<option value="${x}" ${B.minutes===x?'selected':''}>${t('{0} minutes', x)}</option>`).join('')}</select></label>
      <label><input type="checkbox" ${B.cpu?'checked':''} onchange="B.cpu=this.checked"> ${t('CPU, every thread')}</label>
      <label title="${t('Half the free memory, at most 8 GB')}"><input type="checkbox" ${B.mem?'checked':''} onchange="B.mem=this.checked"> ${t('Memory, {0} MB', num(memMb))}</label></div>
      <div class="snapbar" style="margin:0">${btn(t('Start the stress test'),`benchOp({op:'stress',minutes:B.minutes,cpu:B.cpu,memoryMb:B.mem?${memMb}:0})`,true,busy||!d.pro)}</div>`;
  }
  if(B.msg) h += `<div class="cmpmsg">${esc(B.msg)}</div>`;
  h += '</div>';
  // ---- past runs
  if(d.results.length){
    h += `<h5 class="sec">${t('Past runs')}</h5><div class="scroll"><table><thead><tr><th style="text-align:left">${t('When')}</th><th style="text-align:left">${t('Test')}</th><th style="text-align:left">${t('Result')}</th><th></th></tr></thead><tbody>` +
      d.results.map(r=>{
        const res = r.kind==='stress'
          ? `<span class="verdict ${esc(r.verdict)}">${esc(t(r.verdict))}</span> <span class="dim">${esc(t((r.findings||[])[0]||''))}</span>`
          : (r.scores||[]).filter(s=>s.id.startsWith('cpu.')).map(s=>`${esc(t(s.name))} <b>${num(s.value)}</b>`).join(' &middot; ');
        return `<tr><td style="text-align:left;white-space:nowrap">${esc(r.when)}</td><td style="text-align:left">${r.kind==='stress'?t('Stress, {0} min', Math.round((r.elapsed||0)/60)):t('Benchmark')}</td>
          <td style="text-align:left;max-width:460px;overflow:hidden;text-overflow:ellipsis;white-space:nowrap">${res}</td>
          <td class="act"><button class="plus" title="${t('Save the report')}" onclick="saveBench(${esc(jsq(r.id))})">&#8681;</button>
          <button class="plus" title="${t('Delete')}" onclick="benchOp({op:'delete',id:${esc(jsq(r.id))}})">&times;</button></td></tr>`;
      }).join('') + '</tbody></table></div>';
  }
  return h;
},

fleet(){
  const d = cache.fleet;
  if(!d) return '<div class="empty">'+t('loading...')+'</div>';
  let h = '';
  if(!d.business) h += `<div class="hpro">${pw('Fleet')}${t('The fleet console is part of TORMERO Business: watch every PC\'s sensors and alerts from one place, see hardware changes as they happen, and keep an asset register.')} <a href="#" onclick="buyPro('Fleet');return false">${t('See Business')}</a></div>`;
  h += `<div class="bcard"><h5>${t('Add a machine')}</h5><div class="sub" style="margin:0">${t('On that PC: Settings &gt; Remote access, switch it on, and copy its address and access token here. TORMERO then reads it every minute and its inventory every six hours; nothing goes through our servers.')}</div>
    <div class="rgrid"><div><label>${t('Address')}</label><input type="text" id="fl-addr" placeholder="192.168.1.20:9182" value="${esc(F.addr)}" oninput="F.addr=this.value"></div>
      <div><label>${t('Access token')}</label><input type="text" id="fl-token" placeholder="spr_..." value="${esc(F.token)}" oninput="F.token=this.value"></div></div>
    <div class="rgrid"><div><label>${t('Name (optional)')}</label><input type="text" id="fl-name" placeholder="${t('Reception PC')}" value="${esc(F.name)}" oninput="F.name=this.value"></div>
      <div><label>&nbsp;</label><button class="btn primary" onclick="fleetAdd()" ${d.business?'':'disabled'}>${t('Add to the fleet')}</button></div></div>
    ${F.msg?`<div class="cmpmsg">${esc(F.msg)}</div>`:''}</div>
    <div id="fl-dyn">${fleetDyn()}</div>
    <div class="bcard"><h5>${t('Fleet policy')}</h5><div class="sub" style="margin:0">${t('Publish this PC\'s alert rules and monitoring settings for the machines that follow it (on each: Settings &gt; Remote access &gt; Follow a fleet policy, with this PC\'s address and token). They check every 15 minutes and apply a new version as soon as they see one.')}</div>
      ${d.policy?`<div class="bnum"><div><span>${t('Published')}</span><b>${t('version {0}', d.policy.version)}</b><span>${esc((d.policy.updated||'').replace('T',' ').replace('Z',' UTC'))}</span></div>
        <div><span>${t('Contains')}</span><b style="font-size:13px;font-family:inherit">${[d.policy.rules!=null?t('{0} alert rules', d.policy.rules):null, d.policy.interval?t('sampling {0} ms', d.policy.interval):null, d.policy.keepDays!=null?t('history {0} days', d.policy.keepDays):null, d.policy.csv!=null?(d.policy.csv?t('CSV logging on'):t('CSV logging off')):null, d.policy.cooldown!=null?t('quiet period {0} min', d.policy.cooldown):null].filter(Boolean).join(', ')}</b></div></div>`:''}
      ${d.remoteOn?'':'<div class="cmpmsg">'+t('Machines reach the policy through this PC\'s remote API: switch it on in Settings &gt; Remote access.')+'</div>'}
      <div class="bopts"><label><input type="checkbox" ${P.rules?'checked':''} onchange="P.rules=this.checked"> ${t('This PC\'s alert rules')}</label>
        <label><input type="checkbox" ${P.sampling?'checked':''} onchange="P.sampling=this.checked"> ${t('Sampling interval')}</label>
        <label><input type="checkbox" ${P.history?'checked':''} onchange="P.history=this.checked"> ${t('History kept')}</label>
        <label><input type="checkbox" ${P.csv?'checked':''} onchange="P.csv=this.checked"> ${t('CSV logging')}</label></div>
      <div class="snapbar" style="margin:0"><button class="btn primary" onclick="fleetOp({op:'publish',rules:P.rules,sampling:P.sampling,history:P.history,csv:P.csv})" ${d.business?'':'disabled'}>${d.policy?t('Publish version {0}', d.policy.version+1):t('Publish the policy')}</button>
        ${d.policy?`<button class="btn" onclick="if(confirm(t('Stop publishing a policy? Machines keep what they last applied.')))fleetOp({op:'unpublish'})">${t('Stop publishing')}</button>`:''}</div></div>
    <div class="bcard"><h5>${t('Asset register and audits')}</h5><div class="sub" style="margin:0">${t('Every machine and its hardware as a spreadsheet, and the changes seen. On a schedule, TORMERO writes both to a folder by itself.')}</div>
      <div class="snapbar" style="margin:10px 0 0"><button class="btn" onclick="fleetExport('format=xlsx')" ${d.business?'':'disabled'}>Excel (.xlsx)</button>
        <button class="btn" onclick="fleetExport('what=assets')" ${d.business?'':'disabled'}>${t('Assets CSV')}</button>
        <button class="btn" onclick="fleetExport('what=changes&days=30')" ${d.business?'':'disabled'}>${t('Changes CSV (30 days)')}</button></div>
      <div class="rgrid"><div><label>${t('Scheduled audit')}</label><select id="fl-every" onchange="F.every=this.value">${[['off',t('off')],['daily',t('daily')],['weekly',t('weekly')]].map(([x,l])=>`<option value="${x}" ${(F.every??d.audit.every)===x?'selected':''}>${l}</option>`).join('')}</select></div>
        <div><label>${t('Into the folder')}</label><input type="text" id="fl-folder" placeholder="${esc(d.audit.folderNow)}" value="${esc(F.folder ?? d.audit.folder)}" oninput="F.folder=this.value"></div></div>
      <div class="snapbar" style="margin:8px 0 0"><button class="btn" onclick="fleetAudit()" ${d.business?'':'disabled'}>${t('Save the schedule')}</button>
        <button class="btn" onclick="fleetOp({op:'audit-now'},t('Written: '))" ${d.business?'':'disabled'}>${t('Run an audit now')}</button>
        <span class="dim">${d.audit.last?t('Last audit {0}', esc(d.audit.last.replace('T',' ').replace('Z',' UTC'))):t('No audit yet')}</span></div></div>`;
  return h;
},

reports(){
  const d = cache.reports;
  if(!d) return '<div class="empty">'+t('loading...')+'</div>';
  let h = '';
  if(!d.technician) h += `<div class="hpro">${pw('HealthCertificate')}${t('Health certificates are part of TORMERO Technician - the preview below shows what one would say.')} <a href="#" onclick="buyPro('HealthCertificate');return false">${t('See Technician')}</a></div>`;
  else if(!d.activated) h += `<div class="hpro">${t('Issuing a certificate needs the Technician licence activated on this PC (Settings &gt; About).')}</div>`;
  h += `<div class="bcard"><h5>${t('PC health certificate')}</h5><div class="sub" style="margin:0">${t('One page to hand over with a PC you checked, repaired or are selling: what it is, its drives and battery, the last stress test - with a number and a QR code that open our copy, so the buyer can see it is genuine. No serial numbers, keys or user names are on it.')}</div>
    <textarea class="certnote" id="certnote" placeholder="${t('Technician\'s note (optional) - e.g. Cleaned, new thermal paste, Windows reinstalled')}" maxlength="1000" oninput="R.note=this.value">${esc(R.note)}</textarea>
    <div class="snapbar" style="margin:10px 0 0"><button class="btn" onclick="certPreview()" ${R.busy?'disabled':''}>${R.busy==='preview'?t('Checking the PC...'):t('Preview')}</button>
      <button class="btn primary" onclick="certIssue()" ${(R.busy||!d.technician||!d.activated)?'disabled':''}>${R.busy==='issue'?t('Issuing...'):t('Issue the certificate')}</button></div>
    ${R.msg?`<div class="cmpmsg">${esc(R.msg)}</div>`:''}`;
  if(R.issued) h += `<div class="bnum"><div><span>${t('Issued - certificate number')}</span><b class="issued">${esc(R.issued.id)}</b><span>${esc(R.issued.url)}</span></div></div>
    <div class="snapbar" style="margin:8px 0 0"><button class="btn primary" onclick="certSave(${esc(jsq(R.issued.id))})">${t('Save the printable certificate')}</button>
    <button class="btn" onclick="navigator.clipboard&&navigator.clipboard.writeText(${esc(JSON.stringify(R.issued.url))})">${t('Copy the link')}</button></div>`;
  const p = R.preview;
  if(p){
    h += `<div class="certsec" style="margin-top:14px"><span class="grade ${esc(p.overall)}">${esc(t(p.overall))}</span> <b style="margin-left:8px">${esc(p.computer)}</b>
      <ul>${p.findings.map(f=>`<li>${esc(t(f))}</li>`).join('')}</ul>` +
      p.sections.map(s=>`<h6>${esc(t(s.title))}</h6><table>${s.rows.map(r=>`<tr><td class="k">${esc(t(r[0]))}</td><td>${esc(r[1])}</td></tr>`).join('')}</table>`).join('') + '</div>';
  }
  h += '</div>';
  // ---- the client report, with the before/after
  const B2 = d.branding || {};
  h += `<div class="bcard"><h5>${t('Client report')}</h5><div class="sub" style="margin:0">${t('The page you hand the customer with the PC: your logo and details, the job, the work done, what changed since a "before" snapshot (take one on the Compare page when the PC comes in), and the state it leaves in.')}</div>`;
  if(!d.branded) h += `<div class="hpro" style="margin-top:10px">${pw('BrandedReports')}${t('Client reports with your logo are part of TORMERO Technician.')} <a href="#" onclick="buyPro('BrandedReports');return false">${t('See Technician')}</a></div>`;
  h += `<div class="rgrid"><div><label>${t('Your business')}</label><input type="text" id="br-name" maxlength="100" placeholder="${t('Shop name')}" value="${esc(R.brName ?? B2.shopName ?? '')}" oninput="R.brName=this.value"></div>
      <div><label>${t('Logo')}</label>${(R.brLogo ?? B2.logo) ? `<img class="logo" src="${esc(R.brLogo ?? B2.logo)}" alt=""> <button class="btn" onclick="R.brLogo='';render(true)">${t('Remove')}</button>` : ''}
        <button class="btn" onclick="$('br-file').click()">${t('Choose an image...')}</button><input type="file" id="br-file" accept="image/png,image/jpeg,image/svg+xml" hidden onchange="brandLogo(this)"></div></div>
    <div style="margin-top:8px"><label class="dim" style="font-size:11px;text-transform:uppercase;letter-spacing:.06em">${t('Contact lines')}</label>
      <textarea class="certnote" id="br-contact" maxlength="400" placeholder="${t('Street, town&#10;Phone, e-mail, website')}" oninput="R.brContact=this.value">${esc(R.brContact ?? B2.contact ?? '')}</textarea></div>
    <div class="snapbar" style="margin:8px 0 0"><button class="btn" onclick="brandSave()" ${d.branded?'':'disabled'}>${t('Save your details')}</button></div>
    <div class="rgrid"><div><label>${t('Customer')}</label><input type="text" id="cr-customer" maxlength="120" value="${esc(R.customer)}" oninput="R.customer=this.value"></div>
      <div><label>${t('Job number')}</label><input type="text" id="cr-job" maxlength="60" value="${esc(R.job)}" oninput="R.job=this.value"></div></div>
    <div style="margin-top:8px"><textarea class="certnote" id="cr-notes" maxlength="5000" placeholder="${t('Work carried out - e.g. Replaced the 500 GB hard disk with a 1 TB SSD, cloned Windows, cleaned the fans')}" oninput="R.notes=this.value">${esc(R.notes)}</textarea></div>
    <div class="rgrid"><div><label>${t('Compare with (before)')}</label><select id="cr-before" onchange="R.before=this.value"><option value="">${t('No before/after section')}</option>${d.snapshots.map(s=>`<option value="${esc(s.name)}" ${R.before===s.name?'selected':''}>${esc((s.label||t('(no name)'))+' - '+s.taken)}</option>`).join('')}</select></div>
      <div><label>&nbsp;</label><label style="text-transform:none;font-size:13px;color:var(--ink);display:flex;gap:6px;align-items:center;letter-spacing:0"><input type="checkbox" ${R.inventory?'checked':''} onchange="R.inventory=this.checked"> ${t('Add the full inventory as an appendix')}</label></div></div>
    <div class="snapbar" style="margin:12px 0 0"><button class="btn primary" onclick="clientReport('html')" ${(R.busy||!d.branded)?'disabled':''}>${R.busy==='client'?t('Making it...'):t('Save as HTML')}</button>
      <button class="btn primary" onclick="clientReport('pdf')" ${(R.busy||!d.branded)?'disabled':''}>${t('Save as PDF')}</button></div>
    ${R.cmsg?`<div class="cmpmsg">${esc(R.cmsg)}</div>`:''}</div>`;
  if(d.certificates.length){
    h += `<h5 class="sec">${t('Issued from this PC')}</h5><div class="scroll"><table><thead><tr><th style="text-align:left">${t('Number')}</th><th style="text-align:left">${t('Computer')}</th><th style="text-align:left">${t('Issued')}</th><th style="text-align:left">${t('Grade')}</th><th></th></tr></thead><tbody>` +
      d.certificates.map(c=>`<tr${c.withdrawn?' style="opacity:.5"':''}><td style="text-align:left;font-family:ui-monospace,monospace">${esc(c.id)}</td><td style="text-align:left">${esc(c.computer)}</td>
        <td style="text-align:left">${esc((c.issued||'').slice(0,10))}</td><td style="text-align:left">${c.withdrawn?t('withdrawn'):`<span class="grade ${esc(c.overall)}">${esc(t(c.overall))}</span>`}</td>
        <td class="act"><button class="plus" title="${t('Save the printable certificate')}" onclick="certSave(${esc(jsq(c.id))})">&#8681;</button>
        ${c.withdrawn?'':`<button class="plus" title="${t('Withdraw it')}" onclick="certWithdraw(${esc(jsq(c.id))})">&times;</button>`}</td></tr>`).join('') + '</tbody></table></div>';
  }
  return h;
},

alerts(){
  const a = cache.alerts;
  if(!a) return '<div class="empty">'+t('loading...')+'</div>';
  const list = a.alerts || [];
  let h = '';
  if(!list.length) h += '<div class="empty">'+t('No alert has fired this session.')+'</div>';
  else h += `<div class="scroll"><table><thead><tr><th>${t('When')}</th><th>${t('Sensor')}</th><th>${t('Value')}</th><th>${t('Limit')}</th></tr></thead>
    <tbody>${list.map(x=>`<tr><td>${esc(x.date)} ${esc(x.time)}</td><td style="text-align:left">${esc(t(x.label))}</td>
      <td class="cur">${fmt(x.value)} <span class="dim">${esc(x.unit)}</span></td>
      <td>${fmt(x.limit)}</td></tr>`).join('')}</tbody></table></div>`;

  const thr = cache.thresholds;
  h += `<div class="thbar"><h5 class="sec" style="margin:0">${t('Alert rules')}</h5>
    <button class="btn" onclick="openAlertDialog(null)">+ ${t('Add alert')}</button>
    <button class="btn" onclick="thresholdOp({op:'defaults'})" title="${t('Put the built-in alerts back; your own rules stay')}">${t('Restore defaults')}</button></div>`;
  if(!thr) return h + '<div class="empty">'+t('loading...')+'</div>';
  const rules = thr.thresholds || [];
  if(!rules.length) return h + '<div class="empty">'+t('No alert rules. Add one here, or with the + next to any sensor on the Sensors and History pages.')+'</div>';
  let group=null, rows='';
  for(const r of rules){
    const g = r.live ? (r.group||'') : t('Waiting for the sensor');
    if(g!==group){ group=g; rows+=`<tr class="grp2"><td colspan="5">${esc(t(group))}</td></tr>`; }
    const live = byId(r.id);
    const st = live ? statusOf(live) : 'none';
    const label = r.locked ? t('kept for Pro') : !r.live ? t('not reporting yet') : st==='hot'?t('over limit'):st==='warn'?t('near limit'):t('nominal');
    rows+=`<tr${r.locked?' style="opacity:.55"':''}><td>${esc(t(r.label))}${r.locked?'<span class="tierpill">PRO</span>':''}</td>
      <td class="cur">${r.live?fmt(r.current):'-'} <span class="dim">${esc(r.unit)}</span></td>
      <td>${fmt(r.limit)} <span class="dim">${esc(r.unit)}</span></td>
      <td><span class="pill ${r.live?st:'none'}">${label}</span></td>
      <td class="act"><button class="plus" title="${t('Change the limit')}" onclick="openAlertDialog(${jsq(r.id)})">&#9998;</button>
        <button class="plus" title="${t('Remove this alert')}" onclick="thresholdOp({op:'remove',id:${jsq(r.id)}})">&times;</button></td></tr>`;
  }
  return h + `<div class="scroll"><table><thead><tr><th>${t('Sensor')}</th><th>${t('Current')}</th><th>${t('Alert above')}</th><th>${t('Status')}</th><th></th></tr></thead>
    <tbody>${rows}</tbody></table></div>`;
},

system(){
  const bar = `<div class="exportbar"><span>${t('Export the full inventory:')}</span>` +
    [['json','JSON'],['txt',t('Text')],['html',t('HTML report')]]
      .map(([f,l])=>`<button class="btn" onclick="exportInv('${f}')">${l}</button>`).join('') + `</div>`;
  if(!inv) return bar + '<div class="empty">'+t('scanning...')+'</div>';
  return bar + `<div class="invsearch"><input type="search" id="invq" placeholder="${t('Search the inventory - a model, a driver version, a serial, a setting...')}" value="${esc(INVQ)}" oninput="INVQ=this.value;paintInvResults()" aria-label="${t('Search the inventory')}"></div>
    <div id="inv-res">${invResults()}</div>`;
},

};

// Export: inside the desktop app the host shows a Save dialog (it owns the window); in a
// plain browser the endpoint is a download.
function exportInv(fmt){
  if(window.chrome && window.chrome.webview){ window.chrome.webview.postMessage('export:'+fmt); return; }
  window.location.href = '/api/export?format=' + fmt;
}

// ---------- inventory rendering ----------
// ---------- inventory search ----------
// Every word must appear somewhere in an entry, its title or the sections above it; a section
// whose own title matches keeps everything under it. Matches are marked.
let INVQ = '';
function invMatch(text, words){ text=(text||'').toLowerCase(); return words.every(w=>text.indexOf(w)>=0); }
function invFilter(s, words, trail){
  const here = trail + ' ' + s.title;
  if(invMatch(here, words)) return s;
  const entries = (s.entries||[]).filter(e => invMatch(here + ' ' + (e.title||'') + ' ' + (e.value||''), words));
  const sections = (s.sections||[]).map(c => invFilter(c, words, here)).filter(Boolean);
  return entries.length || sections.length ? {title:s.title, entries, sections} : null;
}
function invCount(s){ return (s.entries||[]).length + (s.sections||[]).reduce((a,c)=>a+invCount(c),0); }
function invResults(){
  const words = INVQ.toLowerCase().split(/\s+/).filter(Boolean);
  if(!words.length) return inv.sections.map(s=>invSection(s,true)).join('');
  const hits = inv.sections.map(s=>invFilter(s, words, '')).filter(Boolean);
  if(!hits.length) return `<div class="empty">${t('Nothing in the inventory matches "{0}".', esc(INVQ))}</div>`;
  const n = hits.reduce((a,s)=>a+invCount(s),0);
  return `<div class="sub" style="margin:0 0 10px">${n===1?t('{0} match', n):t('{0} matches', n)} ${hits.length===1?t('in {0} section', hits.length):t('in {0} sections', hits.length)}</div>` + hits.map(s=>invSection(s,true,words)).join('');
}
function paintInvResults(){ const el=$('inv-res'); if(el) el.innerHTML = invResults(); }
// Marks on the raw text, escaping each piece after - marking escaped text would let a search
// for "amp" or "lt" cut an entity in half.
function mark(text, words){
  text = text==null ? '' : ''+text;
  if(!words || !words.length) return esc(text);
  const rx = new RegExp('(' + words.map(w=>w.replace(/[.*+?^${}()|[\]\\]/g,'\\$&')).join('|') + ')', 'gi');
  return text.split(rx).map((part,i) => i % 2 ? '<mark>'+esc(part)+'</mark>' : esc(part)).join('');
}

function invSection(s, top, words){
  let inner='';
  if(s.entries && s.entries.length){
    inner+='<table class="inv">';
    s.entries.forEach(e=>{ inner += (e.title!=null)
      ? `<tr><td class="k">${mark(t(e.title),words)}</td><td class="v">${mark(t(e.value),words)}</td></tr>`
      : `<tr><td class="note" colspan="2">${mark(t(e.value||''),words)}</td></tr>`; });
    inner+='</table>';
  }
  if(s.sections && s.sections.length)
    inner += '<div class="subsec">' + s.sections.map(c=>invSection(c,false,words)).join('') + '</div>';
  return top
    ? `<details class="top" open><summary>${mark(t(s.title),words)}</summary><div class="body">${inner}</div></details>`
    : `<div class="sec2"><div class="st2">${mark(t(s.title),words)}</div>${inner}</div>`;
}
// One top-level inventory section, for the component pages. The collectors title these
// "CPU" and "RAM" rather than "Processor" and "Memory", so the page name is mapped rather
// than assumed - a silent mismatch here just renders nothing.
const INV_SECTION = {processor:'CPU', memory:'RAM', graphics:'Graphics', storage:'Storage',
                     motherboard:'Motherboard', network:'Network'};
function invSectionHtml(pageName, skip){
  const title = INV_SECTION[pageName] || pageName;
  if(!inv) return '<div class="empty">'+t('scanning inventory...')+'</div>';
  let s = inv.sections.find(x=>x.title===title);
  if(!s) return `<div class="empty">${t('No "{0}" section in the inventory.', esc(t(title)))}</div>`;
  // A sub-section the page already draws better (the fan cards) is left out here; exports keep it.
  if(skip && s.sections) s = Object.assign({}, s, { sections: s.sections.filter(c=>c.title!==skip) });
  return `<h5 class="sec">${t('Inventory')}</h5>` + invSection(s, true);
}

// ---------- fan control (Motherboard) ----------
// Each fan output as the BIOS set it in the board's hardware monitor - read only - drawn as a card:
// its speed, the temperature it follows, and its curve (temperature across, duty up) with where it
// runs now. Hovering a chart reads the curve at that temperature.
const FC = { W:300, H:140, L:30, R:8, T:8, B:22, X0:20, X1:100 };
const fcx = t => FC.L + (t-FC.X0)/(FC.X1-FC.X0)*(FC.W-FC.L-FC.R);
const fcy = d => FC.T + (1-d/100)*(FC.H-FC.T-FC.B);
function fanDutyAt(f, t){
  if(f.kind==='fixed') return f.fixedDuty;
  if(f.kind!=='curve' || !f.points.length) return null;
  if(f.criticalC!=null && t>=f.criticalC) return 100;
  const p = f.points;
  if(t<=p[0].t) return p[0].d;
  if(t>=p[p.length-1].t) return p[p.length-1].d;
  for(let i=1;i<p.length;i++) if(t<=p[i].t){ const a=p[i-1], b=p[i]; return b.t===a.t ? b.d : a.d + (b.d-a.d)*(t-a.t)/(b.t-a.t); }
  return null;
}
function fanChart(f, i, col){
  let g = '';
  for(let d=0; d<=100; d+=25) g += `<line x1="${FC.L}" x2="${FC.W-FC.R}" y1="${fcy(d)}" y2="${fcy(d)}" class="fgl"/><text x="${FC.L-5}" y="${fcy(d)+3}" text-anchor="end">${d}</text>`;
  for(let t=20; t<=100; t+=20) g += `<text x="${fcx(t)}" y="${FC.H-6}" text-anchor="middle">${t}°</text>`;
  if(f.criticalC!=null && f.criticalC < FC.X1){
    const cx = fcx(Math.max(FC.X0, f.criticalC));
    g += `<rect x="${cx}" y="${FC.T}" width="${FC.W-FC.R-cx}" height="${FC.H-FC.T-FC.B}" class="fcrit"/><text x="${cx+3}" y="${FC.T+10}" class="fcritt">${t('full')}</text>`;
  }
  if(f.kind==='curve' && f.points.length){
    const p = f.points, end = f.criticalC!=null ? Math.min(FC.X1, f.criticalC) : FC.X1;
    const pts = [[FC.X0, p[0].d], ...p.map(q=>[q.t,q.d]), [end, p[p.length-1].d]];
    if(f.criticalC!=null && f.criticalC < FC.X1) pts.push([f.criticalC,100],[FC.X1,100]);
    const line = pts.map(q=>`${fcx(q[0]).toFixed(1)},${fcy(q[1]).toFixed(1)}`).join(' ');
    g += `<polygon points="${fcx(FC.X0)},${fcy(0)} ${line} ${fcx(FC.X1)},${fcy(0)}" fill="${col}" fill-opacity=".08"/><polyline points="${line}" fill="none" stroke="${col}" stroke-width="2" stroke-linejoin="round"/>`;
    p.forEach(q => g += `<circle cx="${fcx(q.t)}" cy="${fcy(q.d)}" r="3" class="fpt" stroke="${col}"/>`);
  } else if(f.kind==='fixed'){
    g += `<line x1="${fcx(FC.X0)}" x2="${fcx(FC.X1)}" y1="${fcy(f.fixedDuty)}" y2="${fcy(f.fixedDuty)}" stroke="${col}" stroke-width="2"/><text x="${fcx(FC.X0)+4}" y="${fcy(f.fixedDuty)+(f.fixedDuty>85?13:-5)}">${t('fixed {0}% at any temperature', f.fixedDuty)}</text>`;
  } else if(f.kind==='cruise'){
    g += `<line x1="${fcx(f.targetC)}" x2="${fcx(f.targetC)}" y1="${FC.T}" y2="${FC.H-FC.B}" stroke="${col}" stroke-width="2" stroke-dasharray="4 3"/><text x="${fcx(f.targetC)+4}" y="${FC.T+20}" fill="${col}">${t('holds {0} °C', f.targetC)}</text>`;
  }
  if(f.sourceTemp!=null && f.dutyNow!=null && f.rpm){
    const t = Math.max(FC.X0, Math.min(FC.X1, f.sourceTemp));
    g += `<line x1="${fcx(t)}" x2="${fcx(t)}" y1="${FC.T}" y2="${FC.H-FC.B}" class="fnowl"/><circle cx="${fcx(t)}" cy="${fcy(f.dutyNow)}" r="9" class="fnowh"/><circle cx="${fcx(t)}" cy="${fcy(f.dutyNow)}" r="5" class="fnow"/>`;
  }
  g += `<g id="fhv${i}" style="display:none"><line id="fhl${i}" y1="${FC.T}" y2="${FC.H-FC.B}" class="fhl"/><rect id="fhb${i}" y="${FC.T}" width="92" height="18" rx="4" class="fhb"/><text id="fht${i}" y="${FC.T+12}" class="fht"></text></g>`;
  return `<svg class="fanchart" viewBox="0 0 ${FC.W} ${FC.H}" onmousemove="fanHover(event,${i})" onmouseleave="fanLeave(${i})" role="img" aria-label="${t('{0}: fan speed by temperature', esc(t(f.name)))}">${g}</svg>`;
}
function fanHover(e, i){
  const f = cache.fans && cache.fans.fans[i]; if(!f) return;
  const s = e.currentTarget, r = s.getBoundingClientRect(), px = (e.clientX-r.left)/r.width*FC.W;
  const t = Math.round(FC.X0 + (px-FC.L)/(FC.W-FC.L-FC.R)*(FC.X1-FC.X0)), d = fanDutyAt(f, t), hv = $('fhv'+i);
  if(t<FC.X0 || t>FC.X1 || d==null){ hv.style.display='none'; return; }
  const x = fcx(t), bx = Math.min(x+6, FC.W-FC.R-92);
  hv.style.display=''; $('fhl'+i).setAttribute('x1',x); $('fhl'+i).setAttribute('x2',x);
  $('fhb'+i).setAttribute('x',bx); $('fht'+i).setAttribute('x',bx+6); $('fht'+i).textContent = `${t} °C → ${Math.round(d)}%`;
}
function fanLeave(i){ const hv = $('fhv'+i); if(hv) hv.style.display='none'; }
function fansHtml(){
  const fc = cache.fans; if(!fc || !fc.fans || !fc.fans.length) return '';
  const cards = fc.fans.map((f,i) => {
    const none = fc.live && !f.rpm;
    const col = none ? 'var(--faint)' : f.kind==='curve' ? 'var(--cyan)' : f.kind==='cruise' ? 'var(--warn)' : 'var(--muted)';
    const chip = {curve:t('Curve'), fixed:t('Fixed'), cruise:t('Thermal Cruise')}[f.kind] || t(f.mode);
    const spin = f.rpm ? `animation:fanspin ${(720/Math.max(f.rpm,200)).toFixed(2)}s linear infinite` : '';
    const sub = none ? t('No fan answering on this header')
      : f.source ? (f.sourceTemp!=null ? t('Follows {0}, now {1} °C', esc(t(f.sourceLabel || f.source)), Math.round(f.sourceTemp)) : t('Follows {0}', esc(t(f.sourceLabel || f.source)))) : t('Does not follow a temperature');
    const left = f.kind==='cruise' ? t('holds {0} at {1} °C', esc(f.source||t('its source')), f.targetC) : f.criticalC!=null && f.kind==='curve' ? t('full speed above {0} °C', f.criticalC) : '';
    const right = none ? '' : f.dutyNow!=null ? t('running at {0}% now', f.dutyNow) : '';
    return `<div class="fancard${none?' none':''}">
      <div class="fantop"><svg class="fanico" viewBox="0 0 24 24" style="${spin}" aria-hidden="true"><g fill="${col}"><circle cx="12" cy="12" r="2.4"/><path d="M12 9.6c0-4 1-7.1 3.6-7.1 2.4 0 2.6 3.5-1.2 7.4zM14.4 12c4 0 7.1 1 7.1 3.6 0 2.4-3.5 2.6-7.4-1.2zM12 14.4c0 4-1 7.1-3.6 7.1-2.4 0-2.6-3.5 1.2-7.4zM9.6 12c-4 0-7.1-1-7.1-3.6 0-2.4 3.5-2.6 7.4 1.2z"/></g></svg>
        <b>${esc(t(f.name))}</b><span class="fanchip" style="color:${col}">${esc(chip)}</span></div>
      <div class="fanrpm">${f.rpm ? Math.round(f.rpm).toLocaleString() : '—'}<span>RPM</span></div>
      <div class="fansub">${sub}</div>${fanChart(f, i, col)}
      <div class="fanfoot"><span>${left}</span><span>${right}</span></div></div>`;
  }).join('');
  return `<h5 class="sec">${t('Fan control')}</h5><div class="dim" style="margin:-4px 0 10px">${t('As the BIOS set them in the hardware monitor. TORMERO reads them and changes nothing.')}${fc.live ? '' : ' '+t('Live speeds and temperatures are part of TORMERO Pro.')}</div><div class="fangrid">${cards}</div>`;
}

// ---------- data + routing ----------
async function getJson(u){ const r = await fetch(u,{cache:'no-store'}); if(!r.ok) throw new Error(u+' '+r.status); return r.json(); }

async function ensureInventory(){
  if(inv) return;
  try { inv = await getJson('/api/inventory'); } catch(e){ inv = null; }
}

// Only the visible page fetches its own feed, so Storage is not re-reading S.M.A.R.T.
// while you are looking at Overview.
async function refreshPageData(){
  try{
    if(page==='motherboard') cache.fans = await getJson('/api/fans');
    if(page==='processor'){
      cache.cpu = await getJson('/api/cpu');
      const cs = (cache.cpu.coreStates||[]).filter(c=>c.mhz);
      if(cs.length){
        clockHist.push(cs.reduce((a,c)=>a+c.mhz,0)/cs.length/1000);
        while(clockHist.length>60) clockHist.shift();
      }
    }
    else if(page==='history' && H.sel && H.live && Date.now()-H.fetched > Math.max(900, H.span/400)) fetchHist();
    else if(page==='compare' && !cache.snaps) await loadSnaps();
    else if(page==='bench' && (!cache.bench || cache.bench.running)) cache.bench = await getJson('/api/bench');
    else if(page==='reports' && !cache.reports) cache.reports = await getJson('/api/reports');
    else if(page==='fleet' && (!cache.fleet || Date.now()-(cache.fleetAt||0) > 5000)){ await fleetLoad(); cache.fleetAt = Date.now(); paintFleet(); }
    else if(page==='storage') cache.storage = await getJson('/api/storage');
    else if(page==='graphics') cache.gpu = await getJson('/api/gpu');
    else if(page==='alerts'){ cache.alerts = await getJson('/api/alerts'); cache.thresholds = await getJson('/api/thresholds'); }
  }catch(e){ /* leave the previous payload on screen */ }
  // Every page that renders an inventory section needs it fetched; it is cached after the first.
  if(['memory','motherboard','network','system','graphics','storage','processor'].indexOf(page)>=0)
    await ensureInventory();
}

const TITLES = {overview:t('Overview'),sensors:t('All sensors'),processor:t('Processor'),memory:t('Memory'),
  graphics:t('Graphics'),storage:t('Storage health'),motherboard:t('Motherboard'),network:t('Network'),
  history:t('History'),compare:t('Compare'),bench:t('Benchmarks'),reports:t('Reports'),fleet:t('Fleet'),alerts:t('Alerts'),system:t('Full inventory')};

function subline(){
  if(!snap) return '-';
  const s = snap.system || {};
  if(page==='processor' && cache.cpu && !cache.cpu.error){
    const c = cache.cpu;
    return [c.signature, c.socket, (c.cores&&c.threads)?t('{0} cores / {1} threads', c.cores, c.threads):null,
            c.maxClockMhz?t('base {0} MHz', num(c.maxClockMhz)):null, c.l3CacheMb?`L3 ${c.l3CacheMb} MB`:null]
           .filter(Boolean).join(' · ');
  }
  if(page==='storage')
    return t('Health blends wear indicators, temperature and S.M.A.R.T. attribute state into one number per drive');
  return [s.machine, s.os, s.cpu, s.ramGb?`${s.ramGb} GB RAM`:null, s.uptime?t('uptime {0}', s.uptime):null]
         .filter(Boolean).join(' · ');
}

function statusText(){
  if(!snap) return t('disconnected');
  if(page==='storage'){
    const n = cache.storage && cache.storage.drives ? cache.storage.drives.length : 0;
    return `${n===1?t('{0} drive', n):t('{0} drives', n)} · ${t('S.M.A.R.T. polled 30 s')}`;
  }
  if(page==='alerts'){
    const n = cache.alerts&&cache.alerts.alerts?cache.alerts.alerts.length:0;
    const r = cache.thresholds&&cache.thresholds.thresholds?cache.thresholds.thresholds.length:0;
    return `${n===1?t('{0} alert this session', n):t('{0} alerts this session', n)} · ${r===1?t('{0} rule', r):t('{0} rules', r)}`;
  }
  if(page==='sensors') return t('{0} sensors', snap.sensors.length);
  const iv = snap.intervalMs ? (snap.intervalMs/1000)+'s' : '1s';
  return t('streaming · {0}', iv);
}

let lastTitle = '';
function paintTitle(){
  $('ttl').textContent = (page==='processor' && cache.cpu && cache.cpu.name) ? cache.cpu.name : TITLES[page];
  // The mockup's window chrome reads "TORMERO - <page>"; tell the host shell to match.
  if(TITLES[page] !== lastTitle){
    lastTitle = TITLES[page];
    try { if(window.chrome && window.chrome.webview) window.chrome.webview.postMessage('title:'+lastTitle); } catch(e){}
  }
  $('sub').textContent = subline();
  $('stx').textContent = statusText();
}

function paintDots(){
  const map = {
    sensors: snap?snap.sensors:[],
    processor: inGroup('CPU'),
    memory: inGroup('Memory'),
    graphics: inGroup('GPU'),
    storage: inGroup('Storage'),
    motherboard: inGroup('Thermal'),
    network: inGroup('Network'),
  };
  document.querySelectorAll('.side a[data-p]').forEach(a=>{
    const bd = a.querySelector('.bd'); if(!bd) return;
    const list = map[a.dataset.p];
    if(!list || !list.length){ bd.style.background='transparent'; return; }
    const w = worst(list);
    bd.style.background = w==='none' ? 'transparent' : colorFor(w);
  });
  const al = cache.alerts && cache.alerts.alerts ? cache.alerts.alerts.length : 0;
  const ab = document.querySelector('.side a[data-p="alerts"] .bd');
  if(ab) ab.style.background = al ? 'var(--warn)' : 'transparent';
}

function render(force){
  // Never swap the DOM out from under a control the pointer is on: a click that starts on
  // one element and ends on its replacement is no click at all.
  // An open chart keeps its DOM (and a drag in progress); it redraws itself as its data comes in.
  const chartUp = (page==='history' && H.sel && $('hc')) || (page==='history' && RP.on && $('rp-slider')) || (page==='compare' && $('snaplabel')) || (page==='reports' && $('certnote')) || (page==='fleet' && $('fl-addr')) || (page==='system' && $('invq'));
  if(force || (!chartUp && !$('page').querySelector('button:hover, select:hover, input:hover, summary:hover, .fanchart:hover'))){
    try { $('page').innerHTML = PAGES[page] ? PAGES[page]() : ''; }
    catch(e){ $('page').innerHTML = '<div class="empty">'+t('render error: {0}', esc(e.message))+'</div>'; }
  }
  paintTitle();
  paintDots();
  paintLicence();
  paintSupport();
}

async function tick(){
  try{ snap = await getJson('/api/sensors'); }
  catch(e){ $('stx').textContent=t('disconnected'); return; }
  await refreshPageData();
  render();
}

async function showPage(name){
  const a = document.querySelector('.side a[data-p="'+name+'"]');
  if(!a) return;
  document.querySelectorAll('.side a[data-p]').forEach(x=>x.classList.remove('on'));
  a.classList.add('on');
  if(name!=='history' || page!=='history') { H.sel=null; H.data=null; if(RP.on){ RP.on=false; replayStop(); } }
  page = name;
  $('page').innerHTML = '<div class="empty">'+t('loading...')+'</div>';
  paintTitle();
  await refreshPageData();
  render();
}
document.querySelectorAll('.side a[data-p]').forEach(a=>{ a.onclick = () => showPage(a.dataset.p); });
// Deferred: the page state below (H, ...) is declared after this line.
if(location.hash.length>1 && TITLES[location.hash.slice(1)]) setTimeout(() => showPage(location.hash.slice(1)));

// ---------- history charts ----------
// One sensor at a time. The range buttons pick a span ending now ("live": it keeps moving);
// dragging across the chart zooms into what was dragged over, the wheel zooms around the
// pointer, the arrows pan, a double click goes back to the chosen span. The server answers with
// at most ~one point per pixel: raw samples for the last hour, stored minutes beyond it.
const H = {sel:null, span:3600e3, range:3600e3, from:0, to:0, live:true, data:null, fetched:0, busy:false, drag:null};
const HRANGES = [[t('5 min'),300e3],[t('1 hour'),3600e3],[t('6 hours'),216e5],[t('24 hours'),864e5],[t('7 days'),6048e5],[t('30 days'),2592e6]];
function histPro(){ return !!(snap && snap.historyPro); }

function openHist(id){ H.sel=id; H.live=true; H.data=null; H.span = H.range = histPro()?3600e3:300e3; render(true); fetchHist(); }
function closeHist(){ H.sel=null; H.data=null; render(true); }
function histRange(ms){
  if(!histPro() && ms>300e3){ $('hpro').hidden=false; pw('LongHistory'); return; }
  H.span=H.range=ms; H.live=true; fetchHist(true);
}
function histPan(dir){
  const span=H.to-H.from, now=Date.now();
  let f=H.from+dir*span/2, t=H.to+dir*span/2;
  if(t>=now){ t=now; f=now-span; H.live=true; } else H.live=false;
  H.from=f; H.to=t; fetchHist(true, true);
}
function histZoom(f,t){
  const now=Date.now();
  if(t-f<10e3){ const m=(f+t)/2; f=m-5e3; t=m+5e3; }
  if(t>now) { f-= (t-now); t=now; }
  H.live = t>=now-1500; H.span=t-f; H.from=f; H.to=t; fetchHist(true, true);
}

async function fetchHist(now, keep){
  if(!H.sel || (H.busy && !now)) return;
  if(H.live || !keep){ H.to=Date.now(); H.from=H.to-H.span; }
  const el=$('hc'), w = el ? Math.max(200, el.clientWidth) : 900;
  H.busy=true;
  try{
    const d = await getJson(`/api/history?id=${encodeURIComponent(H.sel)}&from=${Math.round(H.from)}&to=${Math.round(H.to)}&points=${Math.round(w)}`);
    H.data=d; H.fetched=Date.now();
  }catch(e){}
  H.busy=false;
  drawHist();
}

function histDetail(){
  const s = snap && snap.sensors.find(x=>x.id===H.sel);
  const pro = histPro();
  const btns = HRANGES.map(([n,ms])=>{
    const lk = !pro && ms>300e3;
    return `<button class="btn${(H.live && Math.abs(H.span-ms)<1)?' on':''}${lk?' lk':''}" data-ms="${ms}" onclick="histRange(${ms})" title="${lk?t('Part of TORMERO Pro'):''}">${n}${lk?' &#128274;':''}</button>`;
  }).join('');
  return `<div class="hbar"><button class="btn" onclick="closeHist()">&larr; ${t('All sensors')}</button><span class="gap"></span>${btns}
      <button class="btn" onclick="histPan(-1)" title="${t('Earlier')}">&#9664;</button><button class="btn" onclick="histPan(1)" title="${t('Later')}">&#9654;</button></div>
    <div class="hpro" id="hpro" ${pro?'hidden':''}>${pro?'':pw('LongHistory')}${t('Free keeps the last five minutes, for this session. History that survives restarts - hours, days, a month - is part of TORMERO Pro.')} <a href="#" onclick="buyPro('LongHistory');return false">${t('See Pro')}</a></div>
    <div class="hchart" id="hc"><div class="tip" id="htip"></div><svg id="hsvg"></svg></div>
    <div class="hfoot" id="hfoot">${s?esc(t(s.label)):esc(H.sel)}</div>`;
}

function niceStep(span, target){
  const raw=span/target, p=Math.pow(10,Math.floor(Math.log10(raw))), m=raw/p;
  return (m<1.5?1:m<3?2:m<7?5:10)*p;
}
const TSTEPS=[1e3,5e3,15e3,30e3,60e3,300e3,600e3,900e3,1800e3,3600e3,7200e3,10800e3,21600e3,43200e3,864e5,1728e5,6048e5];
function tlabel(ms, span){
  const d=new Date(ms), p=n=>(''+n).padStart(2,'0');
  if(span<=600e3) return `${p(d.getHours())}:${p(d.getMinutes())}:${p(d.getSeconds())}`;
  if(span<=1.1*864e5) return `${p(d.getHours())}:${p(d.getMinutes())}`;
  return d.toLocaleDateString(undefined,{weekday:'short',day:'numeric'}) + (span<=8*864e5?` ${p(d.getHours())}:00`:'');
}

function drawHist(){
  const svg=$('hsvg'), box=$('hc'); if(!svg||!box) return;
  const d=H.data, W=box.clientWidth-12, Hh=330, L=52, R=10, T=8, B=24, pw=W-L-R, ph=Hh-T-B;
  svg.setAttribute('viewBox',`0 0 ${W} ${Hh}`);
  const foot=$('hfoot');
  if(!d || !d.points){ svg.innerHTML=`<text class="ax" x="${L}" y="${Hh/2}">${t('loading...')}</text>`; return; }
  const pts=d.points, f=H.from, t2=H.to, span=Math.max(1,t2-f);
  if(!pts.length){ svg.innerHTML=`<text class="ax" x="${L+10}" y="${Hh/2}">${d.pro?t('No readings in this span.'):t('No readings in this span (Free keeps the last five minutes).')}</text>`; }
  let lo=Infinity, hi=-Infinity;
  for(const p of pts){ if(p[2]<lo) lo=p[2]; if(p[3]>hi) hi=p[3]; }
  if(d.threshold!=null && d.threshold<hi*1.25 && d.threshold>lo) { hi=Math.max(hi,d.threshold); }
  if(!isFinite(lo)){ lo=0; hi=1; }
  if(hi-lo<1e-6){ lo-=1; hi+=1; }
  const pad=(hi-lo)*.08; lo-=pad; hi+=pad;
  const X=ms=>L+(ms-f)/span*pw, Y=v=>T+ph-(v-lo)/(hi-lo)*ph;
  let g='';
  const ys=niceStep(hi-lo,5);
  for(let v=Math.ceil(lo/ys)*ys; v<=hi; v+=ys){ const y=Y(v).toFixed(1); g+=`<line class="gl" x1="${L}" x2="${L+pw}" y1="${y}" y2="${y}"/><text class="ax" x="${L-6}" y="${+y+3.5}" text-anchor="end">${fmt(+v.toFixed(6))}</text>`; }
  const ts=TSTEPS.find(s=>span/s<=8)||TSTEPS[TSTEPS.length-1];
  const tz=new Date().getTimezoneOffset()*60e3;
  for(let m=Math.ceil((f-tz)/ts)*ts+tz; m<=t2; m+=ts){ const x=X(m).toFixed(1); g+=`<line class="gl" x1="${x}" x2="${x}" y1="${T}" y2="${T+ph}"/><text class="ax" x="${x}" y="${Hh-6}" text-anchor="middle">${tlabel(m,span)}</text>`; }
  // Where readings stop - TORMERO was not running, the PC was asleep - the line stops too,
  // rather than drawing a confident straight line across hours nobody measured.
  const runs=[]; let run=[];
  const gapMs=Math.max(180e3, 6*span/Math.max(1,pts.length));
  for(let i=0;i<pts.length;i++){ if(i && pts[i][0]-pts[i-1][0]>gapMs){ runs.push(run); run=[]; } run.push(pts[i]); }
  if(run.length) runs.push(run);
  let band='', line='';
  for(const r of runs){
    if(r.length===1){ line+=`<circle cx="${X(r[0][0]).toFixed(1)}" cy="${Y(r[0][1]).toFixed(1)}" r="1.6" fill="var(--cyan)"/>`; continue; }
    const up=r.map(p=>`${X(p[0]).toFixed(1)} ${Y(p[3]).toFixed(1)}`), dn=r.slice().reverse().map(p=>`${X(p[0]).toFixed(1)} ${Y(p[2]).toFixed(1)}`);
    band+=`<path d="M${up.join('L')}L${dn.join('L')}Z" fill="var(--cyan)" opacity=".16"/>`;
    line+=`<path d="M${r.map(p=>`${X(p[0]).toFixed(1)} ${Y(p[1]).toFixed(1)}`).join('L')}" fill="none" stroke="var(--cyan)" stroke-width="1.6" stroke-linejoin="round"/>`;
  }
  let th='';
  if(d.threshold!=null && d.threshold>=lo && d.threshold<=hi){ const y=Y(d.threshold).toFixed(1); th=`<line x1="${L}" x2="${L+pw}" y1="${y}" y2="${y}" stroke="var(--hot)" stroke-dasharray="5 4" stroke-width="1.2"/><text class="ax" x="${L+pw-4}" y="${+y-4}" text-anchor="end" style="fill:var(--hot)">${t('alert {0}', fmt(d.threshold))}</text>`; }
  const sel = H.drag && H.drag.x1!=null ? `<rect x="${Math.min(H.drag.x0,H.drag.x1)}" y="${T}" width="${Math.abs(H.drag.x1-H.drag.x0)}" height="${ph}" fill="var(--cyan)" opacity=".12" stroke="var(--cyan)" stroke-opacity=".5"/>` : '';
  svg.innerHTML = `<defs><clipPath id="hclip"><rect x="${L}" y="${T}" width="${pw}" height="${ph}"/></clipPath></defs>${g}<g clip-path="url(#hclip)">${band}${line}${th}</g>${sel}<g id="hcur"></g>`;
  svg._map={L,T,pw,ph,f,span,X,Y,pts};
  document.querySelectorAll('.hbar .btn[data-ms]').forEach(b=>b.classList.toggle('on', H.live && Math.abs(H.span-(+b.dataset.ms))<1));
  if(foot){
    let mn=Infinity,mx=-Infinity,sum=0; for(const p of pts){ mn=Math.min(mn,p[2]); mx=Math.max(mx,p[3]); sum+=p[1]; }
    const u=esc(d.unit||'');
    foot.innerHTML = `<b style="color:var(--ink)">${esc(t(d.label))}</b><span>${new Date(f).toLocaleString()} &ndash; ${H.live?t('now'):new Date(t2).toLocaleString()}</span>` +
      (pts.length?`<span>${t('min {0}', fmt(mn))} ${u}</span><span>${t('max {0}', fmt(mx))} ${u}</span><span>${t('avg {0}', fmt(sum/pts.length))} ${u}</span>`:'') +
      `<span style="margin-left:auto">${t('drag to zoom &middot; wheel to zoom &middot; double-click to reset')}</span>`;
  }
  if(!box.dataset.wired){ box.dataset.wired='1'; wireHist(box); }
}

function wireHist(box){
  const svgX = e => { const r=$('hsvg').getBoundingClientRect(), m=$('hsvg')._map; return {x:e.clientX-r.left, m}; };
  const timeAt = (x,m) => m.f + Math.min(1,Math.max(0,(x-m.L)/m.pw))*m.span;
  box.addEventListener('mousedown', e=>{ if(e.button!==0) return; const {x}=svgX(e); H.drag={x0:x,x1:null}; e.preventDefault(); });
  window.addEventListener('mouseup', e=>{
    if(!H.drag) return;
    const dr=H.drag; H.drag=null;
    const m=$('hsvg') && $('hsvg')._map;
    if(m && dr.x1!=null && Math.abs(dr.x1-dr.x0)>6) histZoom(timeAt(Math.min(dr.x0,dr.x1),m), timeAt(Math.max(dr.x0,dr.x1),m));
    else drawHist();
  });
  box.addEventListener('mousemove', e=>{
    const {x,m}=svgX(e); if(!m) return;
    if(H.drag){ H.drag.x1=Math.max(m.L,Math.min(m.L+m.pw,x)); drawHist(); }
    const tip=$('htip'), cur=$('hcur'); if(!m.pts.length||!tip||!cur) return;
    const tm=timeAt(x,m); let best=m.pts[0];
    for(const p of m.pts) if(Math.abs(p[0]-tm)<Math.abs(best[0]-tm)) best=p;
    const px=m.X(best[0]), py=m.Y(best[1]), u=esc(H.data.unit||'');
    cur.innerHTML=`<line x1="${px}" x2="${px}" y1="${m.T}" y2="${m.T+m.ph}" stroke="var(--muted)" stroke-dasharray="3 3"/><circle cx="${px}" cy="${py}" r="3.5" fill="var(--cyan)"/>`;
    const span=best[3]-best[2];
    tip.innerHTML=`${new Date(best[0]).toLocaleString()}<br><b>${fmt(best[1])} ${u}</b>${span>1e-9?` <span style="color:var(--muted)">(${fmt(best[2])} &ndash; ${fmt(best[3])})</span>`:''}`;
    tip.style.display='block';
    const bw=box.clientWidth, tw=tip.offsetWidth;
    tip.style.left=Math.min(bw-tw-8, Math.max(8, px+14))+'px'; tip.style.top=Math.max(4, py-38)+'px';
  });
  box.addEventListener('mouseleave', ()=>{ const t=$('htip'); if(t) t.style.display='none'; const c=$('hcur'); if(c) c.innerHTML=''; });
  box.addEventListener('wheel', e=>{
    const {x,m}=svgX(e); if(!m) return; e.preventDefault();
    const at=timeAt(x,m), k=e.deltaY<0?0.7:1/0.7;
    let f=at-(at-H.from)*k, t=at+(H.to-at)*k;
    if(!histPro()) f=Math.max(f, Date.now()-300e3);
    histZoom(f,t);
  }, {passive:false});
  box.addEventListener('dblclick', ()=>{ H.span=H.range; H.live=true; fetchHist(true); });
  window.addEventListener('resize', ()=>{ if(page==='history'&&H.sel) drawHist(); });
}

// ---------- fleet ----------
const F = {addr:'', token:'', name:'', msg:'', sel:null, detail:null, every:null, folder:null};
const P = {rules:true, sampling:true, history:false, csv:false};
function ago(iso){ if(!iso) return t('never'); const s=(Date.now()-Date.parse(iso))/1000; return s<90?t('{0} s ago', Math.round(s)):s<5400?t('{0} min ago', Math.round(s/60)):s<172800?t('{0} h ago', Math.round(s/3600)):t('{0} days ago', Math.round(s/86400)); }
function fleetDyn(){
  const d = cache.fleet; if(!d) return '';
  const ms = d.machines;
  if(!ms.length) return '<div class="empty">'+t('No machines yet.')+'</div>';
  const on = ms.filter(m=>m.online).length, al = ms.reduce((a,m)=>a+m.overLimit,0), ch = ms.reduce((a,m)=>a+m.changes7,0);
  let h = `<div class="bnum" style="margin-bottom:12px"><div><span>${t('Machines')}</span><b>${ms.length}</b><span>${t('{0} online', on)}</span></div>
    <div><span>${t('Over an alert limit now')}</span><b style="color:var(${al?'--hot':'--good'})">${al}</b><span>${t('readings')}</span></div>
    <div><span>${t('Hardware changes')}</span><b>${ch}</b><span>${t('last 7 days')}</span></div></div>
    <div class="scroll"><table class="fleet"><thead><tr><th style="text-align:left">${t('Machine')}</th><th style="text-align:left">${t('Hottest')}</th><th style="text-align:left">${t('Alerts')}</th><th style="text-align:left">${t('Changes')}</th><th style="text-align:left">${t('Seen')}</th><th style="text-align:left">${t('Hardware')}</th></tr></thead><tbody>` +
    ms.map(m=>`<tr class="${F.sel===m.id?'sel':''}" onclick="fleetSel(${esc(jsq(m.id))})"><td><span class="fdot ${m.online?'on':m.lastSeen?'off':'new'}"></span><b>${esc(m.name||m.url)}</b><div class="dim" style="font-size:11px">${esc(m.url)}</div></td>
      <td>${m.hottest?`${esc(t(m.hottest.label))} <b>${fmt(m.hottest.value)}</b> &deg;C`:'-'}</td>
      <td>${m.overLimit?`<b style="color:var(--hot)">${m.overLimit}</b>`:'0'}</td><td>${m.changes7||0}</td>
      <td>${m.error?`<span class="ferr">${esc(m.error)}</span>`:esc(ago(m.lastSeen))}</td>
      <td class="dim" style="font-size:12px">${[m.facts.CPU,m.facts.RAM].filter(Boolean).map(esc).join(' &middot; ')}</td></tr>`).join('') + '</tbody></table></div>';
  if(F.sel && F.detail && F.detail.machine && F.detail.machine.id===F.sel){
    const x = F.detail, m = x.machine;
    h += `<div class="bcard fdetail"><h5>${esc(m.name)} <span class="dim" style="font-weight:400">${esc(m.machine||'')} &middot; TORMERO ${esc(m.version||'?')} &middot; ${esc(m.licence||'')}${m.driver?' &middot; '+t('driver'):''}</span></h5>
      <div class="snapbar" style="margin:6px 0 10px"><button class="btn" onclick="fleetOp({op:'poll',id:${esc(jsq(m.id))}})">${t('Check now')}</button>
        <button class="btn" onclick="fleetRename(${esc(jsq(m.id))})">${t('Rename')}</button>
        ${m.error&&m.error.indexOf('certificate')>=0?`<button class="btn" onclick="fleetOp({op:'repin',id:${esc(jsq(m.id))}})">${t('Trust its new certificate')}</button>`:''}
        <button class="btn" onclick="if(confirm(t('Remove this machine from the fleet? Its change history goes too.')))fleetOp({op:'remove',id:${esc(jsq(m.id))}})">${t('Remove')}</button></div>
      <table>${Object.entries(m.facts).map(([k,v])=>`<tr><td class="dim" style="width:110px">${esc(t(k))}</td><td>${esc(v)}</td></tr>`).join('')}</table>
      <h6 class="sec" style="margin-top:12px">${t('Readings')}</h6><div class="scroll" style="max-height:260px"><table>${x.readings.map(r=>`<tr${r.limit!=null&&r.value>=r.limit?' style="color:var(--hot);font-weight:600"':''}><td>${esc(t(r.label))}</td><td class="cur">${fmt(r.value)} <span class="dim">${esc(r.unit)}</span></td><td class="dim">${r.limit!=null?t('limit {0}', fmt(r.limit)):''}</td></tr>`).join('')}</table></div>
      <h6 class="sec" style="margin-top:12px">${t('Changes (90 days)')}</h6>${x.changes.length?`<div class="scroll" style="max-height:260px"><table class="chg">${x.changes.map(c=>`<tr class="${esc(c.kind)}"><td class="k">${c.kind==='added'?'+':c.kind==='removed'?'&minus;':'~'}</td><td class="dim" style="white-space:nowrap">${esc(c.utc.slice(0,16).replace('T',' '))}</td><td class="p">${esc(c.path)}</td><td>${c.kind==='added'?`<ins>${esc(c.new)}</ins>`:c.kind==='removed'?`<del>${esc(c.old)}</del>`:`<del>${esc(c.old)}</del> &rarr; <ins>${esc(c.new)}</ins>`}</td></tr>`).join('')}</table></div>`:'<div class="dim">'+t('None seen.')+'</div>'}</div>`;
  }
  return h;
}
function paintFleet(){ const el=$('fl-dyn'); if(el) el.innerHTML = fleetDyn(); }
async function fleetLoad(){
  try{ cache.fleet = await getJson('/api/fleet'); if(F.sel) F.detail = await getJson('/api/fleet/machine?id='+encodeURIComponent(F.sel)); }catch(e){}
}
async function fleetSel(id){ F.sel = F.sel===id ? null : id; F.detail = null; await fleetLoad(); paintFleet(); }
async function fleetOp(body, okPrefix){
  F.msg='';
  try{
    const r = await fetch('/api/fleet',{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify(body)});
    const j = await r.json();
    if(!r.ok) F.msg = j.error || t('error {0}', r.status);
    else if(okPrefix && j.files) F.msg = okPrefix + j.files.join(', ');
    if(body.op==='remove' && F.sel===body.id){ F.sel=null; F.detail=null; }
  }catch(e){ F.msg=t('TORMERO did not answer: {0}', e.message); }
  await fleetLoad(); render(true);
}
async function fleetAdd(){ await fleetOp({op:'add', url:F.addr, token:F.token, name:F.name}); if(!F.msg){ F.addr=F.token=F.name=''; render(true); setTimeout(async()=>{ await fleetLoad(); paintFleet(); }, 3000); } }
function fleetRename(id){ const m=cache.fleet.machines.find(x=>x.id===id); const v=prompt(t('Name for this machine'), m?m.name:''); if(v!==null) fleetOp({op:'rename',id,name:v}); }
function fleetAudit(){ const d=cache.fleet; fleetOp({op:'audit', every:F.every??d.audit.every, folder:F.folder??d.audit.folder}); F.every=F.folder=null; }
function fleetExport(q){
  const u = '/api/fleet/export?'+q;
  if(window.chrome && window.chrome.webview){ window.chrome.webview.postMessage('save:'+u); return; }
  window.location.href = u;
}

// ---------- reports ----------
const R = {note:'', busy:false, msg:'', preview:null, issued:null, customer:'', job:'', notes:'', before:'', inventory:false, cmsg:'', brName:null, brContact:null, brLogo:null};
function brandLogo(input){
  const f = input.files && input.files[0]; if(!f) return;
  if(f.size > 512*1024){ R.cmsg=t('The logo must be at most 512 KB.'); render(true); return; }
  const rd = new FileReader(); rd.onload = () => { R.brLogo = rd.result; render(true); }; rd.readAsDataURL(f);
}
async function brandSave(){
  R.cmsg='';
  const b = cache.reports.branding || {};
  try{ await reportsOp({op:'branding', shopName:R.brName ?? b.shopName ?? '', contact:R.brContact ?? b.contact ?? '', logo:R.brLogo ?? b.logo ?? ''});
       cache.reports = await getJson('/api/reports'); R.brName=R.brContact=R.brLogo=null; R.cmsg=t('Saved.'); }
  catch(e){ R.cmsg = e.message; }
  render(true);
}
async function clientReport(kind){
  R.busy='client'; R.cmsg=''; render(true);
  try{
    const j = await reportsOp({op:'client', customer:R.customer, job:R.job, notes:R.notes, before:R.before, inventory:R.inventory});
    const u = '/api/reports/client?id='+j.id;
    if(window.chrome && window.chrome.webview) window.chrome.webview.postMessage((kind==='pdf'?'save-pdf:':'save:')+u);
    else if(kind==='pdf'){ window.open(u.replace('client?','client?view=1&'),'_blank'); R.cmsg=t('Opened in a new tab - use Print > Save as PDF there.'); }
    else window.location.href = u;
  }catch(e){ R.cmsg = e.message; }
  R.busy=false; render(true);
}
async function reportsOp(body){
  const r = await fetch('/api/reports',{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify(body)});
  const j = await r.json();
  if(!r.ok) throw new Error(j.error || t('error {0}', r.status));
  return j;
}
async function certPreview(){
  R.busy='preview'; R.msg=''; render(true);
  try{ R.preview = await reportsOp({op:'preview', note:R.note}); }catch(e){ R.msg = e.message; }
  R.busy=false; render(true);
}
async function certIssue(){
  if(!confirm(t('Issue a certificate for this PC? It gets a number anyone can look up, and stays on our server until you withdraw it.'))) return;
  R.busy='issue'; R.msg=''; render(true);
  try{ R.issued = await reportsOp({op:'issue', note:R.note}); cache.reports = await getJson('/api/reports'); R.preview = null; }catch(e){ R.msg = e.message; }
  R.busy=false; render(true);
}
async function certWithdraw(id){
  if(!confirm(t('Withdraw certificate {0}? Its page will say it no longer describes the PC.', id))) return;
  try{ await reportsOp({op:'withdraw', id}); }catch(e){ R.msg = e.message; }
  cache.reports = await getJson('/api/reports'); render(true);
}
function certSave(id){
  const u = '/api/reports/certificate?id='+encodeURIComponent(id);
  if(window.chrome && window.chrome.webview){ window.chrome.webview.postMessage('save:'+u); return; }
  window.location.href = u;
}

// ---------- benchmarks ----------
const B = {minutes:15, cpu:true, mem:false, msg:''};
async function benchOp(body){
  B.msg='';
  try{
    const r = await fetch('/api/bench',{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify(body)});
    const j = await r.json();
    if(!r.ok) B.msg = j.error || t('error {0}', r.status);
  }catch(e){ B.msg = t('TORMERO did not answer: {0}', e.message); }
  try{ cache.bench = await getJson('/api/bench'); }catch(e){}
  render(true);
}
function saveBench(id){
  const u = '/api/bench/report?id='+encodeURIComponent(id);
  if(window.chrome && window.chrome.webview){ window.chrome.webview.postMessage('save:'+u); return; }
  window.location.href = u;
}

// ---------- compare ----------
const C = {a:null, b:'now', all:false, result:null, busy:false, msg:'', label:''};
function cmpQuery(){ return `a=${encodeURIComponent(C.a)}&b=${encodeURIComponent(C.b)}${C.all?'&all=1':''}`; }
async function loadSnaps(){
  try{ cache.snaps = await getJson('/api/snapshots'); }catch(e){ return; }
  const names = cache.snaps.snapshots.map(x=>x.name);
  // Before defaults to the newest snapshot, After to now: the comparison almost everybody wants.
  if(C.a===null || (C.a!=='now' && names.indexOf(C.a)<0)) C.a = names.length ? names[0] : 'now';
  if(C.b!=='now' && names.indexOf(C.b)<0) C.b='now';
}
async function snapOp(body){
  C.msg='';
  try{
    const r = await fetch('/api/snapshots',{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify(body)});
    const j = await r.json();
    if(!r.ok) C.msg = j.error || t('error {0}', r.status);
    await loadSnaps();
    if(r.ok && (body.op==='take'||body.op==='import')) { C.a = j.name; C.result=null; }
  }catch(e){ C.msg = t('TORMERO did not answer: {0}', e.message); }
  render(true);
}
async function snapTake(){
  if(C.busy) return;
  C.busy='take'; render(true);
  await snapOp({op:'take', label:C.label||''});
  C.busy=false; C.label=''; render(true);
}
function snapImport(input){
  const f = input.files && input.files[0]; if(!f) return;
  if(f.size > 32*1048576){ C.msg=t('That file is larger than any TORMERO export.'); render(true); return; }
  const rd = new FileReader();
  rd.onload = () => snapOp({op:'import', label:f.name.replace(/\.json$/i,''), json:rd.result});
  rd.readAsText(f);
}
function snapRename(name){
  const x = cache.snaps.snapshots.find(s=>s.name===name);
  const v = prompt(t('Name for this snapshot'), x ? x.label : '');
  if(v!==null) snapOp({op:'rename', name, label:v});
}
async function runCompare(){
  if(C.busy) return;
  C.busy='cmp'; render(true);
  try{
    const r = await fetch('/api/compare?'+cmpQuery(),{cache:'no-store'});
    C.result = await r.json();
  }catch(e){ C.result = {error:t('TORMERO did not answer: {0}', e.message)}; }
  C.busy=false; render(true);
}
// Inside the desktop app the host saves it (it owns the window and the Save dialog); in a browser it is a download.
function saveCompare(){
  const u = '/api/compare?'+cmpQuery()+'&format=html';
  if(window.chrome && window.chrome.webview){ window.chrome.webview.postMessage('save:'+u); return; }
  window.location.href = u;
}

// ---------- session replay ----------
// Every sensor at one moment, stepped through a past span: the slider covers a day (or the last
// 24 hours), Play advances it at 1 or 10 minutes a second, and each step reads /api/history/at.
const RP = {on:false, start:0, pos:0, playing:false, speed:1, data:null, timer:null};
function replayOpen(){
  RP.on = true; RP.start = Date.now() - 864e5; RP.pos = 1439; RP.data = null;
  render(true); replayLoad();
}
function replayClose(){ RP.on=false; replayStop(); render(true); }
function replayTime(){ return RP.start + RP.pos * 60000; }
function replayDay(v){
  if(v==='last'){ RP.start = Date.now() - 864e5; }
  else { const d = new Date(+v.slice(0,4), +v.slice(4,6)-1, +v.slice(6,8)); RP.start = d.getTime(); }
  RP.pos = 0; replayLoad();
}
async function replayLoad(){
  try{ RP.data = await getJson('/api/history/at?t=' + Math.round(replayTime())); }catch(e){ RP.data = null; }
  paintReplay();
}
function replayPlay(){
  if(RP.playing){ replayStop(); return; }
  RP.playing = true; paintReplay();
  RP.timer = setInterval(async ()=>{
    RP.pos += RP.speed;
    if(RP.pos > 1439 || replayTime() > Date.now()){ RP.pos = Math.min(1439, RP.pos); replayStop(); }
    const s=$('rp-slider'); if(s) s.value = RP.pos;
    await replayLoad();
  }, 1000);
}
function replayStop(){ RP.playing=false; if(RP.timer){ clearInterval(RP.timer); RP.timer=null; } paintReplay(); }
function replayView(){
  const days = (RP.data && RP.data.days) || [];
  const dayOpts = `<option value="last">${t('The last 24 hours')}</option>` + days.map(d=>`<option value="${esc(d)}">${esc(d.slice(0,4)+'-'+d.slice(4,6)+'-'+d.slice(6,8))}</option>`).join('');
  return `<div class="hbar"><button class="btn" onclick="replayClose()">&larr; ${t('All sensors')}</button><span class="gap"></span>
      <select class="btn" onchange="replayDay(this.value)" aria-label="${t('Day')}">${dayOpts}</select>
      <button class="btn" id="rp-play" onclick="replayPlay()">&#9654; ${t('Play')}</button>
      <select class="btn" onchange="RP.speed=+this.value" aria-label="${t('Speed')}"><option value="1">${t('1 min / s')}</option><option value="10">${t('10 min / s')}</option><option value="60">${t('1 hour / s')}</option></select></div>
    <input type="range" id="rp-slider" min="0" max="1439" value="${RP.pos}" style="width:100%;accent-color:var(--cyan)" oninput="RP.pos=+this.value;replayLoad()" aria-label="${t('Time')}">
    <div id="rp-dyn">${replayDyn()}</div>`;
}
function replayDyn(){
  const d = RP.data, at = new Date(replayTime());
  let h = `<div class="sub" style="margin:6px 0 12px"><b style="color:var(--ink);font-size:15px">${at.toLocaleString()}</b>`;
  if(!d) return h + '</div><div class="empty">'+t('loading...')+'</div>';
  if(!d.allowed) return h + `</div><div class="hpro">${pw('Replay')}${t('Replaying past sessions is part of TORMERO Pro - Free keeps the last five minutes.')} <a href="#" onclick="buyPro('Replay');return false">${t('See Pro')}</a></div>`;
  if(!d.sensors.length) return h + '</div><div class="empty">'+t('Nothing was recorded at this moment - TORMERO was not running, or the PC was asleep.')+'</div>';
  const exact = d.sensors[0].at, mins = Math.round(Math.abs(exact - replayTime())/60000);
  h += `<span style="margin-left:10px">${t('{0} sensors', d.sensors.length)}${mins?' &middot; '+t('nearest reading {0} min away', mins):''} &middot; ${t('values are each minute\'s average, with its range')}</span></div>`;
  let grp=null, out='';
  for(const s of d.sensors){
    if(s.group!==grp){ if(grp!==null) out+='</div>'; grp=s.group; out+=`<h5 class="sec">${esc(t(grp))}</h5><div class="tiles">`; }
    out += `<div class="tile"><div class="tl">${esc(t(s.label))}</div><div class="tv">${fmt(s.avg)} <span style="font-size:12px;color:var(--muted)">${esc(s.unit)}</span></div>
      ${s.max-s.min>1e-9?`<div class="dim" style="font:10.5px ui-monospace,monospace">${fmt(s.min)} &ndash; ${fmt(s.max)}</div>`:''}</div>`;
  }
  return h + out + '</div>';
}
function paintReplay(){
  const el=$('rp-dyn'); if(el) el.innerHTML = replayDyn();
  const b=$('rp-play'); if(b) b.innerHTML = RP.playing ? '&#10074;&#10074; '+t('Pause') : '&#9654; '+t('Play');
}

// ---------- alert rules: the "+" dialog ----------
// The "+" next to a sensor (Sensors, History) and "Add alert" on the Alerts page share this.
// The dialog lives outside #page, so the one-second re-render never touches what is typed.
// A sensor id inside an onclick="..." attribute: single-quoted, so it cannot end the attribute.
function jsq(id){ return "'" + (''+id).replace(/[^A-Za-z0-9_.:-]/g,'') + "'"; }
function plusBtn(s){
  const has = s.threshold!=null;
  return `<button class="plus${has?' set':''}" title="${has?t('Alert above {0} - click to change', fmt(s.threshold)+' '+esc(s.unit)):t('Add an alert for this sensor')}" onclick="openAlertDialog(${jsq(s.id)})">+</button>`;
}
let mCatalog = [];
async function openAlertDialog(sensorId){
  try { const th = await getJson('/api/thresholds'); mCatalog = th.catalog || []; cache.thresholds = th; }
  catch(e){ mCatalog = []; }
  const sel = $('m-sensor');
  sel.innerHTML = '';
  let group = null;
  for(const c of mCatalog){
    if(c.group!==group){ group=c.group; const og=document.createElement('optgroup'); og.label=t(group); sel.appendChild(og); }
    const o = document.createElement('option');
    o.value = c.id; o.textContent = t(c.label) + (c.limit!=null ? '  ('+t('alert above {0}', fmt(c.limit))+')' : '')
      + (!(cache.thresholds && cache.thresholds.customAlerts) && !c.isDefault ? '  - Pro' : '');
    sel.lastChild.appendChild(o);
  }
  if(sensorId && !mCatalog.some(c=>c.id===sensorId)){
    // A rule whose sensor has not reported this session: still editable, by id.
    const o = document.createElement('option'); o.value = sensorId; o.textContent = sensorId; sel.appendChild(o);
  }
  if(!sel.options.length){ const o=document.createElement('option'); o.value=''; o.textContent=t('No sensors yet'); sel.appendChild(o); }
  sel.value = sensorId || (sel.options[0] ? sel.options[0].value : '');
  sel.disabled = !!sensorId;
  $('m-title').textContent = sensorId ? (mCatalog.some(c=>c.id===sensorId&&c.limit!=null) ? t('Change the alert') : t('Add an alert')) : t('Add an alert');
  $('m-err').textContent = '';
  mSensorChanged();
  $('modal').hidden = false;
  setTimeout(()=>{ $('m-limit').focus(); $('m-limit').select(); }, 0);
}
function mSensorChanged(){
  const id = $('m-sensor').value;
  const c = mCatalog.find(x=>x.id===id);
  const rule = cache.thresholds && cache.thresholds.thresholds ? cache.thresholds.thresholds.find(x=>x.id===id) : null;
  const limit = rule ? rule.limit : (c ? c.suggested : 0);
  $('m-limit').value = limit>0 ? fmt(limit) : '';
  $('m-unit').textContent = c ? c.unit : (rule ? rule.unit : '');
  $('m-now').textContent = c ? t('now {0} · session max {1}', fmt(c.current)+' '+c.unit, fmt(c.max)+' '+c.unit) : (id ? t('this sensor has not reported yet') : '');
  // Free covers the nine built-in alerts; an alert on anything else is a Pro function.
  const needsPro = !(cache.thresholds && cache.thresholds.customAlerts) && c && !c.isDefault;
  $('m-save').disabled = !!needsPro;
  $('m-save').textContent = needsPro ? t('Pro only') : t('Save');
  $('m-pro').hidden = !needsPro;
  if(needsPro) pw('CustomAlerts');
}
function closeAlertDialog(){ $('modal').hidden = true; }

// ---------- licence ----------
// Locked panels name what is behind the lock and how many readings it hides, rather than
// leaving a gap the user cannot explain.
// A laptop or a virtual machine has no board sensor chip: say why the voltages and fans are missing
// instead of leaving the page to look broken. Shown only when no board reading came at all.
// A driver asked to stop while something still held it open stays "stop pending" until Windows
// restarts, and nothing but a restart loads it again (0.3.12's update loop left machines like that).
// Say so, rather than showing a page with the CPU and board readings silently gone.
function driverStuckNote(){
  if(!snap || snap.driver || !/StopPending/i.test(snap.driverStatus||'')) return '';
  return `<div class="hpro" style="margin-bottom:14px">${t('<b>Restart Windows to bring back the CPU, board and memory sensors.</b> The TORMERO sensor driver is stuck half-stopped, and only a restart lets it load again. Nothing else needs doing.')}</div>`;
}
function boardNote(){
  if(!snap || (snap.sensors||[]).some(s=>String(s.id).startsWith('board.'))) return '';
  const zones = (snap.sensors||[]).some(s=>String(s.id).startsWith('thermal.'));
  if(snap.chassis==='laptop')
    return `<div class="hpro" style="margin-bottom:14px">${t('This is a laptop. Laptops have no board sensor chip: their fans and most temperatures are run by the embedded controller, which TORMERO cannot read on this model yet.')}${zones?' '+t('The firmware&#39;s own thermal zones are under Sensors &gt; Thermal.'):''} ${t('CPU, GPU and drive temperatures are read as usual.')}</div>`;
  if(snap.chassis==='virtual')
    return `<div class="hpro" style="margin-bottom:14px">${t('This is a virtual machine: it has no board sensors, fans or temperatures to read. The host computer has them.')}</div>`;
  return '';
}
function lockedPanels(only){
  const l = snap && snap.locked ? snap.locked.filter(x=>!only || x.feature===only) : [];
  return l.map(x=>`<div class="prolock">${pw(x.feature)}<div class="t">${x.count===1?t('<b>{0}</b> - {1} live reading with graphs, history and alerts - are part of TORMERO {2}. The current values are in the inventory below.', esc(t(x.name)), x.count, esc(x.tier)):t('<b>{0}</b> - {1} live readings with graphs, history and alerts - are part of TORMERO {2}. The current values are in the inventory below.', esc(t(x.name)), x.count, esc(x.tier))}</div>
    <button class="btn" onclick="buyPro('${esc(x.feature)}')">${t('See {0}', esc(x.tier))}</button></div>`).join('');
}
function paintLicence(){
  const el = $('lic'), l = snap && snap.licence;
  const pill = $('edpill');
  if(!l || !l.enforced){ el.hidden = true; pill.hidden = true; return; }
  el.hidden = false;
  // The edition at a glance, beside the name: the trial says so rather than naming the tier it lends.
  const ed = l.source==='Trial' ? 'Trial' : (l.tier || 'Free');
  pill.hidden = false; pill.textContent = ed==='Trial' ? t('Trial') : ed; pill.className = 'edpill ' + ed.toLowerCase(); pill.title = t(l.summary);
  const label = l.source==='Trial' ? `<b>${t('Trial')}</b> · ${t('every feature')} · ${l.daysLeft===1?t('{0} day left', l.daysLeft):t('{0} days left', l.daysLeft)}`
              : l.source==='Free' ? '<b>TORMERO Free</b>'
              : `<b>TORMERO ${esc(l.tier)}</b>` + (l.source==='EarlyAdopter' ? ' · '+t('early user') : '');
  // Only offer the upgrade to people who do not have Pro yet.
  el.innerHTML = label + (l.source==='Free' || l.source==='Trial' ? '<span class="up">'+t('Upgrade')+'</span>' : '');
  el.title = t(l.summary);
}
// The red count on Settings: support replies the person has not read yet (Settings > Support).
function paintSupport(){
  const el = $('cogcount'), n = snap && snap.support ? snap.support.unread : 0;
  el.hidden = !(n > 0);
  el.textContent = n > 99 ? '99+' : String(n);
  $('cog').title = n > 0 ? (n === 1 ? t('Support has replied - one message waiting') : t('Support has replied - {0} messages waiting', n)) : '';
}
// The paywall counters (Licensing.Paywall): a locked panel shown - once per feature per page load,
// however often the page redraws - and a press on its "See Pro". pw() returns '' so templates can call it.
const PW_SEEN = new Set();
function pw(f){
  if(f && !PW_SEEN.has(f)){ PW_SEEN.add(f); fetch('/api/paywall?f='+encodeURIComponent(f)+'&a=view',{method:'POST'}).catch(()=>{}); }
  return '';
}
// Only ever our own purchase page: the URL comes from the server, never from page content.
function buyPro(f){
  const url = snap && snap.licence ? snap.licence.purchaseUrl : null;
  if(!url) return;
  fetch('/api/paywall?f='+encodeURIComponent(f||'Dashboard')+'&a=click',{method:'POST'}).catch(()=>{});
  if(window.chrome && window.chrome.webview) window.chrome.webview.postMessage('buy');
  else window.open(url, '_blank', 'noopener');
}
async function saveAlertDialog(){
  const id = $('m-sensor').value, limit = parseFloat($('m-limit').value);
  if(!id){ $('m-err').textContent = t('Pick a sensor.'); return; }
  if(!(limit>0)){ $('m-err').textContent = t('Enter a limit above zero.'); return; }
  const ok = await thresholdOp({op:'set', id, limit});
  if(ok) closeAlertDialog();
}
// One call for every change; the reply is the new rule set, so the page reflects it at once.
async function thresholdOp(body){
  try{
    const r = await fetch('/api/thresholds',{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify(body)});
    const j = await r.json();
    if(!r.ok){ $('m-err').textContent = j.error || t('error {0}', r.status); return false; }
    cache.thresholds = j;
    if(snap && snap.sensors){ const lim = {}; (j.thresholds||[]).forEach(t=>lim[t.id]=t.limit); snap.sensors.forEach(s=>s.threshold = lim[s.id]!=null ? lim[s.id] : null); }
    render(true);
    return true;
  }catch(e){ $('m-err').textContent = t('Could not reach TORMERO: {0}', e.message); return false; }
}
$('m-sensor').onchange = mSensorChanged;
$('m-cancel').onclick = closeAlertDialog;
$('m-save').onclick = saveAlertDialog;
$('modal').onclick = e => { if(e.target===$('modal')) closeAlertDialog(); };
document.addEventListener('keydown', e => {
  if($('modal').hidden) return;
  if(e.key==='Escape'){ e.preventDefault(); closeAlertDialog(); }
  else if(e.key==='Enter' && e.target.id==='m-limit'){ e.preventDefault(); saveAlertDialog(); }
});

// The cog only exists inside the desktop shell - the browser view (tormero serve) has no host
// to open a settings window, so it stays hidden there.
(function(){
  const cog = $('cog');
  if(!(window.chrome && window.chrome.webview)) return;
  cog.style.display = 'flex';
  // With a reply waiting, Settings opens on Support, where the reply is.
  cog.onclick = () => window.chrome.webview.postMessage(snap && snap.support && snap.support.unread > 0 ? 'open-support' : 'open-settings');
})();

// ---------- theme ----------
// "auto" follows the OS; the desktop app passes ?theme= on the URL and calls setTheme again
// when the setting changes, so switching is instant and needs no reload.
const media = window.matchMedia ? window.matchMedia('(prefers-color-scheme: dark)') : null;
let themePref = 'auto';
function paintTheme(){
  const dark = themePref === 'dark' || (themePref === 'auto' && (!media || media.matches));
  document.documentElement.dataset.theme = dark ? 'dark' : 'light';
  const b = $('themebtn');
  if(b){ const tip = dark ? t('Switch to the light theme') : t('Switch to the dark theme'); b.title = tip; b.setAttribute('aria-label', tip); }
}
// The button: in the app the choice is a setting (saved, and the window and Settings follow);
// in a browser on "tormero serve" it is this page's alone.
function toggleTheme(){
  const toDark = document.documentElement.dataset.theme !== 'dark';
  if(window.chrome && window.chrome.webview){ window.chrome.webview.postMessage('theme:' + (toDark ? 'dark' : 'light')); return; }
  setTheme(toDark ? 'dark' : 'light');
}
function setTheme(name){
  themePref = (name === 'dark' || name === 'light') ? name : 'auto';
  paintTheme();
}
if(media){
  const onChange = () => { if(themePref === 'auto') paintTheme(); };
  if(media.addEventListener) media.addEventListener('change', onChange); else media.addListener(onChange);
}
setTheme(new URLSearchParams(location.search).get('theme') || 'auto');

tick(); setInterval(tick, 1000);
</script></body></html>
""";

    /// <summary>
    /// The page's starting markup: language and reading direction on the root element, and the catalog
    /// as a constant the script's t() reads.
    /// </summary>
    public static string Localized()
    {
        // The value goes unchanged into the root element's lang attribute. The stylesheet sets
        // letter-spacing to zero under html[lang="ar"] and html[lang="hi"], so the value must be
        // exactly "ar" or "hi" for joined scripts to keep their letters together; a value such as
        // "ar-EG" would not match those selectors.
        var lang = Localization.L10n.Current;
        // A true value sets dir="rtl" on the root, and the whole page is mirrored by ordinary CSS
        // direction: the .app grid lays its first column, the 200px sidebar, on the right, and
        // flex rows such as the header and the export bar run right to left. Any other value
        // leaves the default ltr layout.
        var dir = Localization.L10n.RightToLeft ? "rtl" : "ltr";
        var catalog = System.Text.Json.JsonSerializer.Serialize(Localization.L10n.Catalog);
        // Both replacements are exact-text matches against the constant. If either search text
        // stops matching, Replace silently changes nothing: the page then stays lang="en", or gets
        // no window.__I18N and shows English everywhere. The raw string takes this source file's
        // line endings (LF or CRLF, depending on the checkout), so they are made LF before the
        // second search. The catalog goes in its own script element before the main one. That way
        // it is defined before translateDom(document.body) and the TITLES table call t() at load.
        return Html.ReplaceLineEndings("\n").Replace("<html lang=\"en\">", $"<html lang=\"{lang}\" dir=\"{dir}\">")
                   .Replace("<script>\nconst $ = id",
                            "<script>window.__I18N=" + catalog + ";</script>\n<script>\nconst $ = id");
    }
}
