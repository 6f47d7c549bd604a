using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Tormero.Core.Localization;

namespace Tormero.App.Ui;

/// <summary>
/// Application-wide translation layer. On every window load the visual/logical tree is walked and
/// known English strings are swapped for their translations. Texts are never hard-coded; they come
/// from <see cref="L10n"/>, keyed on the English, and unknown strings fall back to the English.
/// Translated strings are not translated again.
/// </summary>
internal static class UiText
{
    /// <summary>
    /// Registers once per process; the class handler sees Loaded for every Window, including
    /// windows created after this call.
    /// </summary>
    public static void Register()
    {
        // A second registration would attach a second class handler, so every window would be
        // walked and timed twice.
        if (s_registered) return;
        s_registered = true;
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((s, _) => Watch((Window)s)));
    }
    static bool s_registered;

    static readonly DependencyPropertyDescriptor TextDp = DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock));
    static readonly DependencyPropertyDescriptor ContentDp = DependencyPropertyDescriptor.FromProperty(ContentControl.ContentProperty, typeof(ContentControl));
    static readonly DependencyPropertyDescriptor HeaderDp = DependencyPropertyDescriptor.FromProperty(HeaderedContentControl.HeaderProperty, typeof(HeaderedContentControl));
    static readonly DependencyPropertyDescriptor ToolTipDp = DependencyPropertyDescriptor.FromProperty(FrameworkElement.ToolTipProperty, typeof(FrameworkElement));
    static readonly DependencyPropertyDescriptor TagDp = DependencyPropertyDescriptor.FromProperty(FrameworkElement.TagProperty, typeof(TextBox));
    static readonly DependencyPropertyDescriptor TitleDp = DependencyPropertyDescriptor.FromProperty(Window.TitleProperty, typeof(Window));

    // Tracks elements already hooked so repeated walks do not pile up handlers.
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<FrameworkElement, object> s_hooked = new();

    // Value-changed removals per window, run when the window closes.
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Window, List<Action>> s_unhook = new();

    static void Hook(DependencyPropertyDescriptor dp, DependencyObject o, EventHandler h)
    {
        dp.AddValueChanged(o, h);
        if (Window.GetWindow(o) is Window w) s_unhook.GetOrCreateValue(w).Add(() => dp.RemoveValueChanged(o, h));
    }

    static void Unhook(Window w)
    {
        if (!s_unhook.TryGetValue(w, out List<Action>? list)) return;
        foreach (Action a in list) a();
        s_unhook.Remove(w);
    }

    // Strings this layer itself produced; cleared when it grows too large.
    static readonly HashSet<string> s_produced = new(StringComparer.Ordinal);

    static void Watch(Window w)
    {
        // English needs no work, so no walk and no timer are created for any window.
        if (L10n.Current == "en") return;
        Walk(w);
        var timer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background, w.Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(t_catch_up_ms),
        };
        // Hooks added during a walk are remembered in s_hooked, so each tick only reaches elements
        // added since the last one.
        timer.Tick += (_, _) => Walk(w);
        // Without this, the timer would keep walking the closed window every interval.
        w.Closed += (_, _) => { timer.Stop(); Unhook(w); };
        timer.Start();
    }

    // Dispatcher-timer interval for the catch-up walk (elements added or set after Loaded).
    const double t_catch_up_ms = 800;

    /// <summary>
    /// Walks the logical tree (and the visual tree for visual nodes) of <paramref name="root"/>,
    /// localizing every recognised element and hooking its content changes.
    /// </summary>
    static void Walk(DependencyObject root)
    {
        Walk(root, new HashSet<DependencyObject>(ReferenceEqualityComparer.Instance));
    }

    static void Walk(DependencyObject root, HashSet<DependencyObject> seen)
    {
        // The logical and visual trees overlap, so a node reached through both is visited only
        // once per walk.
        if (!seen.Add(root)) return;
        if (root is FrameworkElement fe) Localize(fe);
        foreach (object child in LogicalTreeHelper.GetChildren(root))
            if (child is DependencyObject dChild) Walk(dChild, seen);
        // VisualTreeHelper accepts only Visual and Visual3D; other logical children such as Run
        // are skipped here.
        if (root is Visual || root is System.Windows.Media.Media3D.Visual3D)
            for (int count = VisualTreeHelper.GetChildrenCount(root), k = 0; k < count; k++)
                Walk(VisualTreeHelper.GetChild(root, k), seen);
    }

    static void Localize(FrameworkElement e)
    {
        if (L10n.Current == "en") return;
        // Elements tagged "keep" are never translated or hooked, and an element already hooked is
        // not hooked again.
        if (e.Tag as string == "keep" || s_hooked.TryGetValue(e, out _)) return;
        s_hooked.Add(e, true);

        if (e is Window w)
        {
            // Right-to-left languages flip the whole window's layout.
            if (L10n.RightToLeft) w.FlowDirection = FlowDirection.RightToLeft;
            Translate(w, Window.TitleProperty);
            // Title is translated now and again on every later change, for example when code sets
            // a new title after loading.
            Hook(TitleDp, w, (_, _) => Translate(w, Window.TitleProperty));
        }

        if (e is TextBlock tb)
        {
            TranslateTextBlock(tb);
            Hook(TextDp, tb, (_, _) => TranslateTextBlock(tb));
        }
        else if (e is HeaderedContentControl hcc)
        {
            TranslateString(hcc, HeaderedContentControl.HeaderProperty);
            TranslateString(hcc, ContentControl.ContentProperty);
            Hook(HeaderDp, hcc, (_, _) => TranslateString(hcc, HeaderedContentControl.HeaderProperty));
            Hook(ContentDp, hcc, (_, _) => TranslateString(hcc, ContentControl.ContentProperty));
        }
        else if (e is ContentControl cc and not Window)
        {
            TranslateString(cc, ContentControl.ContentProperty);
            Hook(ContentDp, cc, (_, _) => TranslateString(cc, ContentControl.ContentProperty));
        }

        // For a TextBox, a string Tag is treated as display text and translated, unlike Tag on
        // other elements.
        if (e is TextBox box && e.Tag is string)
        {
            Translate(box, FrameworkElement.TagProperty);
            Hook(TagDp, box, (_, _) => Translate(box, FrameworkElement.TagProperty));
        }

        if (e.ToolTip is string)
        {
            TranslateString(e, FrameworkElement.ToolTipProperty);
            Hook(ToolTipDp, e, (_, _) => TranslateString(e, FrameworkElement.ToolTipProperty));
        }
    }

    static void Translate(DependencyObject o, DependencyProperty p)
    {
        if (o.GetValue(p) is not string s) return;
        string t = Tr(s);
        // SetValue runs only when the text changes; an unchanged value would still raise the
        // value-changed hooks and call back in here.
        if (t != s) o.SetValue(p, t);
    }

    /// <summary>
    /// Translates <paramref name="s"/> keeping its leading/trailing whitespace, marking the result
    /// so it is not processed twice; returns the input unchanged when it is unknown or already
    /// translated.
    /// </summary>
    internal static string Tr(string s)
    {
        // A string this layer produced is returned as is, so the value-changed callback fired by
        // SetValue stops here.
        if (s_produced.Contains(s)) return s;
        string core = s.Trim();
        if (core.Length == 0) return s;
        string txt = L10n.T(core);
        // Unknown text comes back from L10n.T unchanged; returning the original keeps the
        // whitespace and skips the produced-set entry.
        if (txt == core) return s;
        // Example: for "  Save " head is 2 and tail is 1, so the result is "  " + translation + "
        // ".
        int head = s.Length - s.TrimStart().Length, tail = s.Length - s.TrimEnd().Length;
        string r = s[..head] + txt + s[^tail..];
        // Clearing caps memory; afterwards, already translated text may be looked up once more,
        // and L10n.T returns it unchanged if it has no entry.
        if (s_produced.Count > 20_000) s_produced.Clear();
        s_produced.Add(r);
        return r;
    }

    static void TranslateString(DependencyObject o, DependencyProperty p) => Translate(o, p);

    static void TranslateTextBlock(TextBlock tb)
    {
        // Setting Text would discard mixed formatting (a <Span> around a single word), which
        // matters only when there are several runs. The common single-run case is translated
        // wholesale through Text.
        bool multi = tb.Inlines.Count > 1 || tb.Inlines.FirstInline is not (null or Run);
        // With a single plain Run, or no inlines, setting Text replaces the content wholesale.
        if (!multi) { Translate(tb, TextBlock.TextProperty); return; }
        foreach (Run run in Runs(tb.Inlines))
        {
            string t = Tr(run.Text);
            if (t != run.Text) run.Text = t;
        }
    }

    static IEnumerable<Run> Runs(InlineCollection inlines)
    {
        // ToList takes a snapshot of the inlines while the caller changes run text during the
        // loop.
        foreach (Inline i in inlines.ToList())
        {
            if (i is Run r) yield return r;
            else if (i is Span span) foreach (Run nested in Runs(span.Inlines)) yield return nested;
        }
    }
}
