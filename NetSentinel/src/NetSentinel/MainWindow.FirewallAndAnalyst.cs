using NetSentinel.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NetSentinel;

public partial class MainWindow
{
    // The program row whose direction chip opened the allow/block menu.
    private AppRow _chipApp;

    /// <summary>
    /// Maximum AI analyses the app starts on its own in 24 hours, across all programs.
    /// The per-program limit and the gap keep one noisy alert from using it all up: even
    /// alerts coming in bursts from several programs cannot drain the budget.
    /// </summary>
    private const int AutoPerDayLimit = 150;

    /// Keeps only the most recent exchanges so the request stays small on a long conversation.
    private const int ChatHistoryTurns = 10;

    private ChatFullscreen _chatFullscreen;

    /// <summary>
    /// System instructions for the Assistant. English and Italian copies: the provider
    /// follows the language they are written in, so the right copy is picked by the app
    /// language at the moment of the question. They fence the answer inside this session's
    /// data; the user still decides every action.
    /// </summary>
    private const string AssistantPromptEnglish =
        "You are the analyst inside Tormero, a Windows network monitor and firewall. You receive this "
        + "session's data as JSON: the alerts of the last 24 hours, the programs and countries behind "
        + "them, the open connections and the blocked programs. Rules: answer only from this data; say "
        + "clearly when the data is not enough; do not invent addresses, names or threat intelligence; "
        + "when you judge something risky, give the evidence (program, path, address, country, port, "
        + "count). Answer in English, in short sections with brief bullet points. For a report, cover: "
        + "summary, notable programs, anomalies, suspicious items, recommendations. You only advise: "
        + "you cannot block, change or delete anything. The user decides and uses the buttons in Tormero.";
    /// <inheritdoc cref="AssistantPromptEnglish"/>
    private const string AssistantPromptItalian =
        "Sei l'analista dentro Tormero, un monitor di rete e firewall per Windows. Ricevi i dati di "
        + "questa sessione in JSON: gli avvisi delle ultime 24 ore, i programmi e i paesi coinvolti, "
        + "le connessioni aperte e i programmi bloccati. Regole: rispondi solo con questi dati; "
        + "dì chiaramente quando i dati non bastano; non inventare indirizzi, nomi o informazioni su "
        + "minacce; quando giudichi rischioso qualcosa, indica le prove (programma, percorso, "
        + "indirizzo, paese, porta, numero). Rispondi in italiano, in sezioni brevi con punti elenco "
        + "essenziali. Per un report copri: riepilogo, programmi rilevanti, anomalie, elementi "
        + "sospetti, raccomandazioni. Tu solo consigli: non puoi bloccare, modificare né eliminare "
        + "nulla. Decide l'utente e usa i pulsanti di Tormero.";
    private const int MaxPulses = 48;
    private MonitorSnapshot _last;
    /// <summary>True while the tab is refreshing its controls from settings; guards their change handlers.</summary>
    private bool _loadingSettings;
    private bool _pendingBlock;

    // Last automatic AI analysis. One burst of alerts is one incident: subsequent alerts
    // must not start further analyses until the gap has passed.
    private DateTime _lastAutoAnalysis;
    // Last automatic AI analysis per program. The global gap protects against bursts; this
    // one protects each analysis from being spent again when another program triggers the
    // gap: every program can have its own analysis, none analyses twice in a day.
    private readonly Dictionary<string, DateTime> _lastAutoByPath = new(StringComparer.OrdinalIgnoreCase);
    // Starts of all automatic analyses, to cap how many run in the trailing 24 hours (cost
    // control); pruned with the same window
    private readonly List<DateTime> _autoAnalysisTimes = new();
    // Assistant conversation. The transcript with who said what lives in _chat (the
    // conversation view shows it); _chatTurns mirrors it as the model's conversation.
    private readonly ObservableCollection<ChatMessage> _chat = new();
    private readonly List<NetSentinel.Ai.ChatTurn> _chatTurns = new();

    private readonly Firewall.WfpFirewall _firewall;
    private readonly Firewall.RuleStore _store;
    private readonly List<AppRule> _rules;
    private readonly ObservableCollection<NetworkEvent> _log;
    // Settings shared across the app's controllers
    private readonly AppSettings _settings;

    /// <summary>Minimum time between two automatic AI analyses, across all programs.</summary>
    private static readonly TimeSpan AutoGap = TimeSpan.FromMinutes(3);
    /// <summary>How long one program must be left alone before its alerts are analysed again.</summary>
    private static readonly TimeSpan AutoSameProgramGap = TimeSpan.FromHours(24);

    private void SelectAllApps_Click(object sender, RoutedEventArgs e)
    {
        bool check = SelectAllApps.IsChecked == true;
        // Every row in the current grid source is checked or unchecked, whether or not it is
        // visible.
        if (FirewallGrid.ItemsSource is IEnumerable<AppRow> rows) foreach (var r in rows) r.Checked = check;
        FirewallGrid.Items.Refresh();
        UpdateSelectionBar();
    }

    /// <summary>
    /// The "Actions" menu: two-step choice (blocked/allowed) and the block/unblock action.
    /// </summary>
    private void ActionsButton_Click(object sender, RoutedEventArgs e)
    {
        // The menu belongs to the button: it can drop down for the current target
        ActionsButton.ContextMenu.PlacementTarget = ActionsButton;
        ActionsButton.ContextMenu.IsOpen = true;
    }

    private void ActionBlock_Click(object sender, RoutedEventArgs e) => _pendingBlock = true;

    private void ActionUnblock_Click(object sender, RoutedEventArgs e) => _pendingBlock = false;

    private void ApplySelection_Click(object sender, RoutedEventArgs e)
    {
        // The pending choice defaults to false, so applying without picking a menu item unblocks.
        SetChecked(_pendingBlock);
        UpdateSelectionBar();
    }

    private void ResetSelection_Click(object sender, RoutedEventArgs e)
    {
        FirewallSelection.Checked.Clear();
        FirewallGrid.Items.Refresh();
        UpdateSelectionBar();
    }

    private void CloseSelection_Click(object sender, RoutedEventArgs e) =>
        SelectionBar.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Toast decisions from the Action Center. Each becomes a per-program block or unblock,
    /// like pressing the button on its row. Decisions are skipped while the engine is off
    /// and for protected system programs.
    /// </summary>
    private void ProcessDecisions()
    {
        var decisions = ToastActions.TakePending();
        if (decisions.Count == 0) return;

        foreach (var (action, path) in decisions)
        {
            bool block = action == "block";
            // Only "block" and "allow" are acted on. Any other action, an empty path, a closed
            // engine or a protected program is skipped without being recorded.
            if ((action != "allow" && !block)
                || string.IsNullOrEmpty(path) || !_firewall.IsOpen
                || Firewall.WfpFirewall.IsProtected(path))
                continue;
            try
            {
                // A failing decision is logged and skipped, and the rest of the batch still runs.
                // It is not added to HandledUnsigned, so its alert is not treated as handled.
                _firewall.SetAppBlocked(path, block);
                RecordProgramDecision(path, Path.GetFileName(path), block, "notification");
            }
            catch (InvalidOperationException ex)
            {
                TrayNotifier.Log("notification decision failed for " + path + ": " + ex.Message);
                continue;
            }
            // The decision is final: its alert (or its toast) must not come back. A path with
            // several alerts can arrive twice in one batch, so they are noted once.
            if (!_settings.HandledUnsigned.Contains(path, StringComparer.OrdinalIgnoreCase))
            {
                _settings.HandledUnsigned.Add(path);
                _settings.Save();
            }
            UpdateRule(path);
            TrayNotifier.Log(action + " from notification: " + path);
        }
        // The grid is redrawn once after the whole batch, not per decision.
        if (_last is not null) RenderFirewall(_last, true);
    }

    private void EngineSwitch_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!FirewallAllowed()) return;
        try
        {
            if (_firewall.IsOpen)
            {
                // Closing the engine leaves _rules untouched, so the next Open can restore them.
                _firewall.Close();
            }
            else
            {
                _firewall.Open();
                // active rules of this session reapplied: new filters get new IDs
                foreach (var r in _rules.ToList())
                    _firewall.SetAppDirection(r.Path, r.Direction != "out", r.Direction != "in", true);
            }
        }
        catch (InvalidOperationException ex) { ShowInfo(ex.Message); }
        if (_last is not null) RenderFirewall(_last, true);
    }

    private void DirectionChip_Click(object sender, RoutedEventArgs e)
    {
        var chip = (Button)sender;
        // The row is taken from the chip's own data context when the chip is clicked. With no row,
        // the menu actions do nothing.
        _chipApp = chip.DataContext as AppRow;
        chip.ContextMenu.PlacementTarget = chip;
        chip.ContextMenu.IsOpen = true;
    }

    private void ChipAllow_Click(object sender, RoutedEventArgs e) => SetChipState((MenuItem)sender, false);
    private void ChipBlock_Click(object sender, RoutedEventArgs e) => SetChipState((MenuItem)sender, true);

    private void SetChipState(MenuItem item, bool block)
    {
        // The chip comes back from the menu's PlacementTarget, which DirectionChip_Click set to
        // the button that opened it.
        var chip = (Button)((ContextMenu)item.Parent).PlacementTarget;
        if (_chipApp == null) return;
        // A Tag of "in" means the inbound direction; any other tag is treated as outbound.
        SetDirectionBlock(_chipApp, ((string)chip.Tag) == "in", block);
    }

    private void SetDirectionBlock(AppRow app, bool inbound, bool block)
    {
        if (!_firewall.IsOpen)
        {
            ShowInfo(Localization.T("FwOffNote"));
            return;
        }
        // Only blocking is refused for protected programs. Unblocking one still goes through.
        if (block && Firewall.WfpFirewall.IsProtected(app.Path))
        {
            ShowInfo(string.Format(Localization.T("SystemProcBlockWarn"), app.Name));
            return;
        }
        // Each call changes exactly one direction, leaving the other as it was.
        try { _firewall.SetAppDirection(app.Path, inbound, !inbound, block); }
        catch (Exception ex) when (ex is InvalidOperationException) { ShowInfo(ex.Message); return; }
        UpdateRule(app.Path);
        if (_last is not null) RenderFirewall(_last, true);
    }

    private void UpdateRule(string path)
    {
        // Any existing rule for the path is dropped first, compared without regard to case, so
        // each program keeps at most one rule.
        _rules.RemoveAll(r => r.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
        // The rule is rebuilt from what the firewall reports, not from the request. Blocked in
        // only gives "in", blocked in and out gives "both", and neither removes the rule entirely.
        bool bi = _firewall.BlockedIn(path), bo = _firewall.BlockedOut(path);
        if (bi || bo) _rules.Add(new AppRule(path, true, DateTime.UtcNow) { Direction = bi && bo ? "both" : bi ? "in" : "out" });
        _store.Save(_rules);
    }

    private void BlockChecked_Click(object sender, RoutedEventArgs e) => SetChecked(true);
    private void UnblockChecked_Click(object sender, RoutedEventArgs e) => SetChecked(false);

    private void SetChecked(bool block)
    {
        var paths = FirewallSelection.Checked.ToList();
        if (paths.Count == 0) { ShowInfo(Localization.T("SelectAtLeastOne")); return; }
        foreach (var path in paths) SetAppBlock(path, Path.GetFileName(path), block);
    }

    private void CreateProfile_Click(object sender, RoutedEventArgs e)
    {
        // The profile holds the paths of blocked rules only, whatever their direction.
        var paths = _rules.Where(r => r.Blocked).Select(r => r.Path).ToList();
        // The name uses local time down to the second, and it also becomes the file name.
        var name = $"Profilo {DateTime.Now:yyyy-MM-dd HH-mm-ss}";
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NetSentinel", "profiles");
        Directory.CreateDirectory(dir);
        var file = Path.Combine(dir, name + ".json");
        File.WriteAllText(file, System.Text.Json.JsonSerializer.Serialize(new { name, blockedPrograms = paths }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        ShowInfo(string.Format(Localization.T("ProfileSaved"), name, paths.Count) + "\n\n" + file);
    }

    private static T FindAncestor<T>(DependencyObject node) where T : DependencyObject
    {
        DependencyObject d = node;
        // Returns the node itself when it is already a T, and null when no ancestor matches.
        while (d is not null && d is not T)
        {
            d = VisualTreeHelper.GetParent(d);
        }
        return d as T;
    }

    private void ShowAiSettings()
    {
        AiEnabledSetting.IsChecked = _settings.AiEnabled;
        AiDeepSeekSetting.IsChecked = _settings.AiProvider != "glm";
        AiGlmSetting.IsChecked = _settings.AiProvider == "glm";
        AiModelBox.Text = ModelOf(_settings);
        ShowAiKeyStatus();
    }

    private void ShowAiKeyStatus() =>
        AiKeyStatus.Text = _settings.AiKeyProtected.Length > 0 ? Localization.T("AiKeySaved") : Localization.T("AiKeyMissing");

    private void AiSetting_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingSettings) return;
        // The AI is a Pro feature: a lapsed licence switches the toggle back off.
        if (AiEnabledSetting.IsChecked == true && !License.IsPro)
        {
            // The flag is raised while the toggle is reset, so this handler does not run again for
            // its own change.
            _loadingSettings = true;
            try { AiEnabledSetting.IsChecked = false; }
            finally { _loadingSettings = false; }
            ShowProRequired(Localization.T("ProBodyAi"));
            return;
        }
        _settings.AiEnabled = AiEnabledSetting.IsChecked == true;
        string provider = AiGlmSetting.IsChecked == true ? "glm" : "deepseek";
        // The model is reset only when the provider actually changes. Editing other settings keeps
        // a custom model.
        if (provider != _settings.AiProvider)
        {
            // Switching provider resets the model to that provider's default: a model name
            // only means something on the provider it came from
            _settings.AiProvider = provider;
            _settings.AiModel = NetSentinel.Ai.AiProviders.DefaultModel(provider);
            AiModelBox.Text = _settings.AiModel;
        }
        _settings.Save();
    }

    /// <summary>The model name in use: the saved one, or the provider's default when blank.</summary>
    internal static string ModelOf(AppSettings settings)
    {
        // A saved model is used trimmed. A blank or whitespace-only value falls back to the
        // provider default.
        if (!string.IsNullOrWhiteSpace(settings.AiModel)) return settings.AiModel.Trim();
        return NetSentinel.Ai.AiProviders.DefaultModel(settings.AiProvider);
    }

    private void AiModel_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_loadingSettings) return;
        _settings.AiModel = AiModelBox.Text.Trim();
        _settings.Save();
    }

    private void AiSaveKey_Click(object sender, RoutedEventArgs e)
    {
        var key = AiKeyBox.Password.Trim();
        if (key.Length == 0) return;
        _settings.AiKeyProtected = NetSentinel.Ai.ApiKeyStore.Protect(key);
        _settings.Save();
        AiKeyBox.Clear();
        ShowAiKeyStatus();
    }

    private async void AiTest_Click(object sender, RoutedEventArgs e)
    {
        var typed = AiKeyBox.Password.Trim();
        // A key typed in the box is tested without being saved. Only an empty box falls back to
        // the stored key.
        var key = typed.Length > 0 ? typed : NetSentinel.Ai.ApiKeyStore.Unprotect(_settings.AiKeyProtected);
        string provider = AiGlmSetting.IsChecked == true ? "glm" : "deepseek";
        // The test uses the provider and model currently shown on screen, which may not be saved
        // yet.
        var model = AiModelBox.Text.Trim().Length > 0 ? AiModelBox.Text.Trim() : NetSentinel.Ai.AiProviders.DefaultModel(provider);
        // The button stays disabled during the call, so only one test runs at a time. The finally
        // block re-enables it even if the call throws.
        AiTestButton.IsEnabled = false;
        AiTestStatus.Text = Localization.T("AiTesting");
        try
        {
            var result = await NetSentinel.Ai.AiClient.CompleteAsync(provider, key, model,
                "Reply with the single word OK.", "Connection test from Tormero.");
            AiTestStatus.Text = result.Ok ? Localization.T("AiTestOk") + ": " + result.Text
                                         : Localization.T("AiTestFail") + ": " + result.Text;
        }
        finally
        {
            AiTestButton.IsEnabled = true;
        }
    }

    private void AiAnalyze_Click(object sender, RoutedEventArgs e)
    {
        // The analysis always belongs to one suspicious alert: there is no "analyze everything" action
        if (sender is FrameworkElement { DataContext: NetworkEvent alert })
            _ = AnalyzeAlertAsync(alert);
    }

    /// <summary>
    /// True when a genuinely suspicious alert may be analysed on its own: AI enabled,
    /// key present, Pro, outside the gap since the last automatic analysis. Each call that
    /// returns true counts against the 150-per-24-hours budget, so decline anything else.
    /// </summary>
    private bool ShouldAutoAnalyze(NetworkEvent alert)
    {
        // Only warning alerts qualify. Any other alert returns before the budget is touched.
        if (!alert.Warning || !_settings.AiEnabled || _settings.AiKeyProtected.Length == 0 || !License.IsPro)
            return false;

        var now = DateTime.UtcNow;
        // Alerts without a process path all share the empty-string slot. So they get one analysis
        // per 24 hours between them.
        var path = alert.ProcessPath ?? string.Empty;
        // Entries older than 24 hours are pruned first, so the count below covers only the
        // trailing day. For example, with 150 starts in the window, nothing more runs until the
        // oldest is more than 24 hours old.
        _autoAnalysisTimes.RemoveAll(t => now - t > TimeSpan.FromHours(24));
        // The checks run before any state changes. A declined alert updates no timestamp and uses
        // no budget.
        if (now - _lastAutoAnalysis < AutoGap) return false;
        if (_autoAnalysisTimes.Count >= AutoPerDayLimit) return false;
        // Each program gets its own analysis, once a day: an alert already analysed for its
        // program does not restart the analysis even outside the global gap
        if (_lastAutoByPath.TryGetValue(path, out var last)
            && now - last < AutoSameProgramGap) return false;
        // All three records are updated together, and only here, once every check has passed. The
        // gap, the daily cap and the per-program day all start from the same instant.
        _lastAutoAnalysis = now;
        _lastAutoByPath[path] = now;
        _autoAnalysisTimes.Add(now);
        return true;
    }

    /// <summary>
    /// Block the program that produced a Pro AI analysis from sending anything further:
    /// per-program block in the programs tab, same as the block button on its row.
    /// Protected system processes are never blocked.
    /// </summary>
    private void AiBlockProgram_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: NetworkEvent ev }) return;
        var path = ev.ProcessPath ?? string.Empty;
        if (path.Length == 0)
        {
            ShowInfo(Localization.T("AiNoProgram"));
            return;
        }
        if (Firewall.WfpFirewall.IsProtected(path))
        {
            MessageBox.Show(this, string.Format(Localization.T("SystemProcBlockWarn"), ev.ProcessName),
                "Tormero", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (MessageBox.Show(this, string.Format(Localization.T("AiConfirmBlockProgram"), ev.ProcessName),
            "Tormero", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        try
        {
            _firewall.SetAppBlocked(path, true);
            // The rule is replaced directly and saved. UpdateRule below then recomputes it from
            // the firewall's reported state.
            _rules.RemoveAll(r => r.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
            _rules.Add(new AppRule(path, true, DateTime.UtcNow));
            _store.Save(_rules);
            RecordProgramDecision(path, ev.ProcessName, true, "ai");
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, ex.Message, "Firewall", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        UpdateRule(path);
        ShowInfo(Localization.T("AiProgramBlocked"));
        if (_last is not null) RenderFirewall(_last, true);
    }

    /// <summary>
    /// Block the remote address of a Pro AI analysis (that single address, /32).
    /// </summary>
    private void AiBlockAddress_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: NetworkEvent ev }) return;
        // An alert without a remote endpoint offers nothing to block, and the click is ignored.
        var text = ev.Remote?.Address.ToString();
        if (string.IsNullOrEmpty(text)) return;
        if (MessageBox.Show(this, string.Format(Localization.T("AiConfirmBlockAddress"), text),
            "Tormero", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        BlockAddress(text, 32);
    }

    private async Task AnalyzeAlertAsync(NetworkEvent alert)
    {
        if (!License.IsPro)
        {
            // Each refusal is written into the alert's own Analysis field, so the reason appears
            // on that row instead of in a dialog.
            alert.Analysis = Localization.T("ProRequired");
            RefreshLogPage();
            return;
        }
        if (!_settings.AiEnabled)
        {
            alert.Analysis = Localization.T("AiOff");
            RefreshLogPage();
            return;
        }
        var key = NetSentinel.Ai.ApiKeyStore.Unprotect(_settings.AiKeyProtected);
        if (key.Length == 0)
        {
            alert.Analysis = Localization.T("AiNoKey");
            RefreshLogPage();
            return;
        }

        // The placeholder text is shown before the await, so the log shows progress while the
        // request runs.
        alert.Analysis = Localization.T("AiAnalyzing");
        RefreshLogPage();
        try
        {
            var result = await NetSentinel.Ai.EventAnalyst.AnalyzeAsync(
                BuildAlertFacts(alert), _settings.Language == "en",
                _settings.AiProvider, key, ModelOf(_settings));
            alert.Analysis = result.Ok ? result.Text : Localization.T("AiAnalysisFail") + ": " + result.Text;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            alert.Analysis = Localization.T("AiAnalysisFail") + ": " + ex.Message;
        }
        RefreshLogPage();
    }

    /// <summary>What the analyst is allowed to know about this alert; nothing more.</summary>
    private NetSentinel.Ai.AlertFacts BuildAlertFacts(NetworkEvent alert)
    {
        var path = alert.ProcessPath ?? string.Empty;
        var sig = AppInfo.SignatureOf(path);
        var address = alert.Remote?.Address;
        var country = address is null ? null : Monitoring.GeoService.Lookup(address)?.Name;

        // The connections this program has right now, if it is still open (best effort)
        var sockets = new List<string>();
        if (path.Length > 0)
        {
            // Image paths are cached per process ID, so each process is looked up once even when
            // it owns many sockets.
            var pidCache = new Dictionary<int, string>();
            foreach (var s in Monitoring.SocketTable.Read())
            {
                if (!pidCache.TryGetValue(s.Pid, out var img))
                {
                    img = Native.Kernel32.GetImagePath(s.Pid);
                    pidCache[s.Pid] = img;
                }
                // Sockets are matched to the program by image path, ignoring case.
                if (!string.Equals(img, path, StringComparison.OrdinalIgnoreCase)) continue;
                sockets.Add($"{s.Protocol} {s.Remote?.ToString() ?? "-"} {s.State}");
                // At most 15 connections are listed, to keep the facts short.
                if (sockets.Count >= 15) break;
            }
        }

        return new NetSentinel.Ai.AlertFacts(
            Time: alert.Time.ToString("yyyy-MM-dd HH:mm:ss"),
            Process: alert.ProcessName,
            ProcessPath: path,
            Event: $"{alert.ProcessName} {alert.Verb} {alert.Remote} {alert.Suffix}".Trim(),
            Protocol: alert.Protocol.ToString(),
            RemoteAddress: address?.ToString(),
            RemotePort: alert.Remote?.Port,
            RemoteCountry: country,
            Signed: sig.Signed,
            Publisher: sig.Publisher,
            SuspiciousLocation: sig.Suspicious,
            Blocked: _rules.Any(r => r.Blocked && r.Path.Equals(path, StringComparison.OrdinalIgnoreCase)),
            OpenConnections: sockets,
            SimilarAlertsLastHour: _log.Count(a => string.Equals(a.ProcessPath, path, StringComparison.OrdinalIgnoreCase)
                && Math.Abs((alert.Time - a.Time).TotalHours) < 1));
    }

    /// <summary>
    /// Opens the Assistant tab conversation: the tab and the fullscreen window share one
    /// transcript. Questions go through the same provider and key as the alert analysis,
    /// with this session's data attached to each one.
    /// </summary>
    private void InitAssistantChat()
    {
        // The tab and the fullscreen window send questions through the same method, so both extend
        // one history.
        AssistChat.Attach(_chat, question => AskAssistantAsync(question));
        // The greeting language follows the interface every time the tab opens: an empty
        // conversation is the right place to switch it along with the rest of the UI
        if (_chat.Count == 0) AddChat(false, Localization.T("AssistWidgetHello"));
    }

    /// <summary>Sends one question of the Assistant conversation to the AI, with this session's data attached.</summary>
    private async Task AskAssistantAsync(string question)
    {
        if (!License.IsPro) { AddChat(false, Localization.T("ProRequired")); return; }
        string key = NetSentinel.Ai.ApiKeyStore.Unprotect(_settings.AiKeyProtected);
        string token = License.SavedToken();
        // A saved key with the AI switched off means the user turned the AI off: nothing is sent.
        if (key.Length > 0 && !_settings.AiEnabled) { AddChat(false, Localization.T("AiOff")); return; }
        // Neither a provider key nor an account token means there is nothing to send the question
        // with.
        if (key.Length == 0 && token is null) { AddChat(false, Localization.T("AiNoKey")); return; }

        // The question appears in the transcript only after the checks above pass. A refused
        // question leaves just the refusal message.
        AddChat(true, question);
        _chatTurns.Add(new NetSentinel.Ai.ChatTurn("user", question));
        // The window of turns goes along: the model must see the recent questions. The data of
        // this session is attached to the newest question only, not repeated in every turn.
        var window = _chatTurns.TakeLast(ChatHistoryTurns).ToList();
        // The copy in window gets the session data appended to its last turn, while _chatTurns
        // keeps the bare question. Older turns therefore never carry stale data, and the data is
        // rebuilt fresh for each question.
        window[^1] = new NetSentinel.Ai.ChatTurn("user", question + "\n\n" + Localization.T("AssistDataHeader") + "\n" + BuildAssistantContext());

        var waiting = AddTyping();
        NetSentinel.Ai.AiResult result;
        try
        {
            string instructions = _settings.Language == "en" ? AssistantPromptEnglish : AssistantPromptItalian;
            // A key saved in settings wins: someone who registered a provider key expects that
            // provider. Without one, the account is the AI of the app.
            result = key.Length > 0
                ? await NetSentinel.Ai.AiClient.CompleteTurnsAsync(_settings.AiProvider, key, ModelOf(_settings), instructions, window)
                : await NetSentinel.Ai.AiClient.CompleteHostedAsync(token, instructions, window);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or ArgumentException)
        {
            result = new NetSentinel.Ai.AiResult(false, ex.Message);
        }
        // The typing placeholder is removed before the answer or error is added, so it never stays
        // behind a reply.
        _chat.Remove(waiting);
        if (result.Ok)
        {
            // The assistant turn is recorded only on success, so a failed call leaves no
            // half-finished exchange in the history.
            _chatTurns.Add(new NetSentinel.Ai.ChatTurn("assistant", result.Text));
            AddChat(false, result.Text);
        }
        else
        {
            // On failure the question just added is dropped from the model's history, so the
            // history keeps alternating user and assistant turns. The transcript in _chat still
            // shows the question, followed by the error text.
            _chatTurns.RemoveAt(_chatTurns.Count - 1);
            AddChat(false, Localization.T("AiAnalysisFail") + ": " + result.Text);
        }
    }

    /// <summary>Adds a message to the Assistant conversation; the tab and the window both watch this collection.</summary>
    private ChatMessage AddChat(bool isUser, string text)
    {
        var message = new ChatMessage(isUser, text, DateTime.Now);
        _chat.Add(message);
        return message;
    }

    /// <summary>The "is answering" placeholder: shown while a turn is waiting, removed when it lands.</summary>
    private ChatMessage AddTyping()
    {
        var message = new ChatMessage(false, string.Empty, DateTime.Now) { Typing = true };
        _chat.Add(message);
        return message;
    }

    private void ShowFullscreenChat()
    {
        if (!License.IsPro) { OpenLicenseTab(); return; }
        // The fullscreen view is created once and reused. It shares _chat with the tab, so both
        // show the same conversation.
        if (_chatFullscreen is null)
        {
            _chatFullscreen = new ChatFullscreen(_chat,
                question => AskAssistantAsync(question),
                () => { if (_chat.Count == 0) AddChat(false, Localization.T("AssistWidgetHello")); });
            // Added to the outer grid so the chat covers the whole window
            ((Grid)Content).Children.Add(_chatFullscreen);
        }
        _chatFullscreen.ShowFullscreen();
    }

    private void AssistFullscreen_Click(object sender, RoutedEventArgs e) => ShowFullscreenChat();
}
