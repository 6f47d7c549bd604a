/*
 * Builds one message from a sensor alert or a fleet event and delivers it over each channel the
 * owner has switched on: SMTP mail, a JSON POST to a web address or a Discord webhook, the
 * Telegram bot API, or an RFC 5424 syslog line over UDP or TCP. Both public entry points check the
 * licence feature first, compose the text once, and start every enabled channel's task straight
 * away. They then hand the list to Run, which awaits each task in turn and turns each outcome into
 * a "Name: sent" or "Name: not sent - reason" line. A failure inside a channel's task is reported
 * and logged rather than thrown to the caller.
 */
using System.Net.Http.Json;
using System.Net.Sockets;

namespace Tormero.Core.Alerts;

/// <summary>Sends a triggered alert to the places the owner asked: e-mail, a web address,
/// Discord, Telegram, or a syslog collector. Nothing goes anywhere until the owner has
/// switched at least one of them on.</summary>
public static class AlertDelivery
{
    /// <summary>The service that reads the alerts to Telegram. Real Telegram by default; a
    /// variable can point it somewhere else, which is how it can be tried without a bot.</summary>
    private static string TelegramApi
    {
        get
        {
            var base_ = System.Environment.GetEnvironmentVariable("TORMERO_TELEGRAM_API");
            return (base_ is { Length: > 0 } ? base_ : "https://api.telegram.org").TrimEnd('/');
        }
    }

    /// <summary>
    /// One client is shared by every HTTP channel. Its 15-second timeout surfaces as a
    /// TaskCanceledException, which Run reports as "no answer within 15 seconds".
    /// </summary>
    private static readonly System.Net.Http.HttpClient Http =
        new() { Timeout = System.TimeSpan.FromSeconds(15) };

    /// <summary>Whether the running edition allows alert delivery at all.</summary>
    public static bool Allowed =>
        Licensing.Licensing.Has(Licensing.Feature.AlertDelivery);

    /// <summary>The plain-text form of an alert, used by every channel, so the same event
    /// reads the same way everywhere.</summary>
    public static string Text(Sensors.SensorAlert a, System.DateTime when) =>
        $"TORMERO alert on {System.Environment.MachineName}: {a.Label} " +
        $"is {a.Value:0.#} {a.Unit}, over its limit of {a.Limit:0.#} {a.Unit} " +
        $"({when:yyyy-MM-dd HH:mm}).";

    /// <summary>Sends one alert to every channel that is on. Returns what each one did,
    /// one "sent" or its reason per line.</summary>
    public static async System.Threading.Tasks.Task<System.Collections.Generic.List<string>> SendAsync(
        AlertChannels c, Sensors.SensorAlert a, bool test = false)
    {
        var results = new System.Collections.Generic.List<string>();
        // Without the licence feature nothing is composed or sent, and the caller gets this single
        // line.
        if (!Allowed) { results.Add("Alert delivery is part of TORMERO Pro."); return results; }

        var now = System.DateTime.Now;       // text a person reads uses the local clock
        var text = (test ? "[test] " : "") + Text(a, now);
        // The channels go at once, in parallel: one that is down costs its own timeout,
        // it does not hold up the rest.
        var jobs = new System.Collections.Generic.List<(string Name, System.Threading.Tasks.Task Run)>();
        // The subject gets its own "[test] " prefix. The body already carries one, because it is
        // built from text.
        if (c.EmailOn)
            jobs.Add(("E-mail", MailAsync(c, (test ? "[test] " : "") +
                $"TORMERO alert: {a.Label} on {System.Environment.MachineName}", text)));
        if (c.WebhookOn)
            jobs.Add(("Webhook", WebhookAsync(c.WebhookUrl, a, text, now, test)));
        if (c.DiscordOn)
            jobs.Add(("Discord", PostJsonAsync(Secret.Reveal(c.DiscordWebhook), new { content = text, username = "TORMERO" })));
        if (c.TelegramOn)
            jobs.Add(("Telegram", TelegramAsync(c, text)));
        // A test goes out at severity 6 and a real alert at 4. Numbers are formatted with the
        // invariant culture and up to three decimals, so a collector always sees "71.5" and never
        // "71,5".
        if (c.SyslogOn)
            jobs.Add(("Syslog", SyslogAsync(c, test ? 6 : 4, test ? "TEST" : "ALERT", text,
                ("machine", System.Environment.MachineName), ("sensor", a.SensorId),
                ("label", a.Label), ("value", a.Value.ToString("0.###",
                    System.Globalization.CultureInfo.InvariantCulture)),
                ("limit", a.Limit.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)),
                ("unit", a.Unit))));
        return await Run(jobs, results).ConfigureAwait(false);
    }

    /// <summary>Sends a fleet event to every channel that is on. The changes are listed
    /// under the text on the human channels; on a syslog server each change is a line of
    /// its own.</summary>
    public static async System.Threading.Tasks.Task<System.Collections.Generic.List<string>> SendFleetEventAsync(
        AlertChannels c, string kind, string machine, string text, System.Collections.Generic.IReadOnlyList<(string Kind, string Item, string? Old, string? New)> changes)
    {
        var results = new System.Collections.Generic.List<string>();
        if (!Allowed) { results.Add("Alert delivery is part of TORMERO Pro."); return results; }

        // The time is taken once so that every channel reports the same moment. The shown text
        // below lists at most 30 changes; any kind other than added or removed is drawn as "~ old
        // -> new". With 45 changes it shows 30 lines followed by "... and 15 more".
        var now = System.DateTime.Now;
        // Human channels get a compact text; syslog gets per-change lines.
        var shown = text + (changes.Count > 0
            ? "\n" + string.Join("\n", changes.Take(30).Select(ch => ch.Kind switch
            {
                "added" => $"+ {ch.Item}: {ch.New}",
                "removed" => $"- {ch.Item}: {ch.Old}",
                _ => $"~ {ch.Item}: {ch.Old} -> {ch.New}"
            }))
              + (changes.Count > 30 ? $"\n... and {changes.Count - 30} more" : "")
            : "");
        var jobs = new System.Collections.Generic.List<(string Name, System.Threading.Tasks.Task Run)>();
        if (c.EmailOn)
            jobs.Add(("E-mail", MailAsync(c, "TORMERO fleet: " + text, shown)));
        // The webhook gets the full change list, not the 30-line text, with the event named
        // "fleet." plus the kind.
        if (c.WebhookOn)
            jobs.Add(("Webhook", PostJsonAsync(c.WebhookUrl, new { @event = "fleet." + kind,
                machine, text, at = now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture),
                changes = changes.Select(ch => new { kind = ch.Kind, item = ch.Item, old = ch.Old, @new = ch.New }) })));
        // The text is cut at 1900 characters for Discord, keeping it under Discord's
        // 2000-character content limit, and at 3900 for Telegram.
        if (c.DiscordOn)
            jobs.Add(("Discord", PostJsonAsync(Secret.Reveal(c.DiscordWebhook), new { content = shown.Length > 1900 ? shown[..1900] + "..." : shown, username = "TORMERO" })));
        if (c.TelegramOn)
            jobs.Add(("Telegram", TelegramAsync(c, shown.Length > 3900 ? shown[..3900] + "..." : shown)));
        if (c.SyslogOn)
        {
            // An offline event goes out at severity 4 (warning); every other fleet event goes out
            // at 5.
            var syslogSeverity = kind == "offline" ? 4 : 5;
            // With no changes a single line is sent. Otherwise each change, up to 200, is its own
            // message, all sent concurrently. Grouping them under WhenAll makes them one "Syslog"
            // result, so one failed line marks the whole channel "not sent".
            if (changes.Count == 0)
                jobs.Add(("Syslog", SyslogAsync(c, syslogSeverity, "FLEET_" + kind.ToUpperInvariant(), text,
                    ("machine", machine), ("event", kind))));
            else
                jobs.Add(("Syslog", System.Threading.Tasks.Task.WhenAll(changes.Take(200).Select(ch =>
                    SyslogAsync(c, syslogSeverity, "FLEET_CHANGE",
                        $"{machine}: {ch.Kind} {ch.Item}" +
                        (ch.Kind == "changed" ? $": {ch.Old} -> {ch.New}" : ch.Kind == "added" ? $": {ch.New}" : $": {ch.Old}"),
                    ("machine", machine), ("event", "hardware"), ("change", ch.Kind),
                    ("item", ch.Item), ("old", ch.Old ?? ""), ("new", ch.New ?? ""))))));
        }
        return await Run(jobs, results).ConfigureAwait(false);
    }
    /// <summary>
    /// The tasks are already running, so awaiting them in list order costs about as long as the
    /// slowest one. The order only decides the order of the result lines.
    /// </summary>
    private static async System.Threading.Tasks.Task<System.Collections.Generic.List<string>> Run(
        System.Collections.Generic.List<(string Name, System.Threading.Tasks.Task Run)> jobs, System.Collections.Generic.List<string> results)
    {
        foreach (var (name, run) in jobs)
        {
            try
            {
                await run.ConfigureAwait(false);
                results.Add(name + ": sent");
            }
            catch (System.Exception ex)
            {
                var why = ex is System.Threading.Tasks.TaskCanceledException ? "no answer within 15 seconds"
                                                                              : ex.Message;
                results.Add(name + ": not sent - " + why);
                Tormero.Core.App.AppLog.Warn("alert delivery: " + name + " failed: " + why);
            }
        }
        // An empty job list is still reported, so the caller never gets an empty result.
        if (jobs.Count == 0) results.Add("No channel is switched on.");
        return results;
    }

    private static async System.Threading.Tasks.Task WebhookAsync(
        string url, Sensors.SensorAlert a, string text, System.DateTime now, bool test)
    {
        // The value is rounded to three decimals, while the limit is sent exactly as configured.
        // The time is UTC with a Z suffix.
        await PostJsonAsync(url, new
        {
            @event = test ? "test" : "alert",
            machine = System.Environment.MachineName,
            sensor = a.SensorId,
            label = a.Label,
            value = System.Math.Round(a.Value, 3),
            limit = a.Limit,
            unit = a.Unit,
            at = now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture),
            text
        });
    }

    private static async System.Threading.Tasks.Task PostJsonAsync(string url, object body)
    {
        if (!System.Uri.TryCreate(url.Trim(), System.UriKind.Absolute, out var uri) ||
            (uri.Scheme != "https" && uri.Scheme != "http"))
            throw new System.InvalidOperationException("the address is not a web address");

        using var response = await Http.PostAsync(uri, Json(body)).ConfigureAwait(false);
        // Any non-2xx answer becomes an exception that carries the code, for example "404 Not
        // Found".
        if (!response.IsSuccessStatusCode)
            throw new System.InvalidOperationException(
                $"the server answered {(int)response.StatusCode} {response.ReasonPhrase}");
    }

    private static System.Net.Http.StringContent Json(object body) =>
        new(System.Text.Json.JsonSerializer.Serialize(body),
            System.Text.Encoding.UTF8, "application/json");

    private static async System.Threading.Tasks.Task TelegramAsync(
        AlertChannels c, string text)
    {
        // Both values are checked before any request is made, so a missing one gives a clear
        // reason rather than an HTTP error.
        var token = Secret.Reveal(c.TelegramToken).Trim();
        if (token.Length == 0 || c.TelegramChatId.Trim().Length == 0)
            throw new System.InvalidOperationException("the bot token and the chat id are both needed");

        using var response = await Http.PostAsync(TelegramApi + "/bot" + token + "/sendMessage",
            Json(new { chat_id = c.TelegramChatId.Trim(), text })).ConfigureAwait(false);
        // The reason defaults to the status code. If the error body is JSON with a "description",
        // that text replaces it; a body that cannot be read leaves the code in place.
        if (!response.IsSuccessStatusCode)
        {
            var why = $"{(int)response.StatusCode}";
            try
            {
                var body = await response.Content.ReadFromJsonAsync<
                    System.Collections.Generic.Dictionary<string, object?>>().ConfigureAwait(false);
                if (body?.TryGetValue("description", out var d) == true) why = d?.ToString() ?? why;
            }
            catch { }
            throw new System.InvalidOperationException("Telegram said: " + why);
        }
    }

    private static async System.Threading.Tasks.Task SyslogAsync(
        AlertChannels c, int severity, string msgId, string text,
        params (string Name, string Value)[] data)
    {
        if (c.SyslogHost.Trim().Length == 0)
            throw new System.InvalidOperationException("the syslog server is not set");

        // PRI is facility times 8 plus severity, with severity clamped to 0–7. For local0 and a
        // warning this gives 16 * 8 + 4 = 132.
        const int Facility = 16;                                // local0
        var pri = Facility * 8 + System.Math.Clamp(severity, 0, 7);
        // Header fields are separated by spaces, so a space in the machine name would shift every
        // field after it.
        var host = System.Environment.MachineName.Replace(' ', '-');
        // Each pair becomes a structured-data parameter such as ` label="CPU"`, with its value
        // escaped by Esc.
        var pd = string.Concat(data.Select(d => $" {d.Name}=\"{Esc(d.Value)}\""));
        var header = $"<{pri}>1 {System.DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz", System.Globalization.CultureInfo.InvariantCulture)} " +
                     $"{host} TORMERO {System.Environment.ProcessId} {msgId} " +
                     $"[tormero@32473{pd}] ";
        // RFC 5424 marks a UTF-8 message body with a byte-order mark between the header and the
        // text.
        var bom = new byte[] { 0xEF, 0xBB, 0xBF };
        // Newlines become spaces so that one event stays one syslog record.
        var payload = System.Text.Encoding.UTF8.GetBytes(header).Concat(bom)
            .Concat(System.Text.Encoding.UTF8.GetBytes(text.Replace('\n', ' '))).ToArray();

        // Over TCP the connect and the write share a 10-second deadline.
        if (c.SyslogTcp)
        {
            using var tcp = new TcpClient();
            using var cts = new System.Threading.CancellationTokenSource(
                System.TimeSpan.FromSeconds(10));
            await tcp.ConnectAsync(c.SyslogHost.Trim(), c.SyslogPort, cts.Token).ConfigureAwait(false);
            // Octet-counting framing is used: the byte length of the payload, not its character
            // count, then a space. A 250-byte payload is sent as "250 <payload>".
            var framed = System.Text.Encoding.ASCII.GetBytes(payload.Length + " ").Concat(payload).ToArray();
            await tcp.GetStream().WriteAsync(framed, cts.Token).ConfigureAwait(false);
        }
        else
        {
            // Over UDP, success only means the datagram left this machine; no reply is awaited.
            using var udp = new UdpClient();
            await udp.SendAsync(payload, payload.Length, c.SyslogHost.Trim(), c.SyslogPort)
                     .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Backslashes are escaped first so that the escapes added for quotes and brackets are not
    /// doubled. For example, a"b]c becomes a\"b\]c.
    /// </summary>
    internal static string Esc(string v) =>
        v.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("]", "\\]");

    private static System.Threading.Tasks.Task MailAsync(
        AlertChannels c, string subject, string text)
    {
        // The network send is synchronous, so it goes off the calling thread by itself.
        return System.Threading.Tasks.Task.Run(() =>
        {
            // These checks run inside the task, so a missing setting reaches Run as a failed
            // channel rather than an exception from SendAsync.
            if (c.SmtpHost.Trim().Length == 0 || c.MailTo.Trim().Length == 0)
                throw new System.InvalidOperationException("the mail server and the recipient are both needed");

            // If no sender is set, the SMTP user name is used as the sender.
            var from = c.MailFrom.Trim().Length > 0 ? c.MailFrom.Trim() : c.SmtpUser.Trim();
            if (from.Length == 0)
                throw new System.InvalidOperationException("a sender address is needed");

            using var mail = new System.Net.Mail.MailMessage();
            mail.From = new System.Net.Mail.MailAddress(from, "TORMERO");
            // Recipients may be separated by commas or semicolons; entries are trimmed and empty
            // ones are dropped.
            foreach (var to in c.MailTo.Split(new[] { ',', ';' }, System.StringSplitOptions.RemoveEmptyEntries |
                                                                 System.StringSplitOptions.TrimEntries))
                mail.To.Add(to);
            mail.Subject = subject;
            mail.Body = text;

            // The SMTP timeout is in milliseconds, so 15000 matches the HTTP channels' 15 seconds.
            using var smtp = new System.Net.Mail.SmtpClient(c.SmtpHost.Trim(), c.SmtpPort)
            {
                EnableSsl = c.SmtpTls,
                Timeout = 15000,
                DeliveryMethod = System.Net.Mail.SmtpDeliveryMethod.Network
            };
            // Credentials are attached only when a user name is set; otherwise the server is used
            // without logging in.
            if (c.SmtpUser.Trim().Length > 0)
                smtp.Credentials = new System.Net.NetworkCredential(c.SmtpUser.Trim(), Secret.Reveal(c.SmtpPassword));
            smtp.Send(mail);
        });
    }
}
