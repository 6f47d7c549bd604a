using System.Windows.Forms;
using Tormero.Core.Localization;

namespace Tormero.App;

/// <summary>
/// The window's messages - message boxes, tray balloons and the tray menu - in the language
/// chosen in Settings. Texts are written in English and looked up through <see cref="L10n"/>;
/// an unknown text stays English.
/// </summary>
internal static class Msg
{
    /// <summary>
    /// Puts the menu into the current language. Each item keeps its English text in its Tag, so
    /// a later change of language starts from the English again; code that sets a new Text
    /// clears the Tag.
    /// </summary>
    public static void Localize(ToolStripItemCollection items)
    {
        foreach (ToolStripItem item in items)
        {
            if (item is ToolStripSeparator) continue;
            var english = item.Tag as string ?? item.Text ?? "";
            item.Tag = english;
            item.Text = L10n.T(english);
            item.RightToLeft = L10n.RightToLeft ? RightToLeft.Yes : RightToLeft.No;
            if (item is ToolStripMenuItem { HasDropDownItems: true } menu) Localize(menu.DropDownItems);
        }
    }

    /// <summary>A balloon from the tray icon, shown for <paramref name="ms"/> milliseconds.</summary>
    public static void Balloon(NotifyIcon tray, int ms, string title, string text, ToolTipIcon icon) =>
        tray.ShowBalloonTip(ms, L10n.T(title), L10n.T(text), icon);

    /// <summary>A message box over <paramref name="owner"/>, read right to left where the language is.</summary>
    public static DialogResult Show(IWin32Window? owner, string text, string caption,
        MessageBoxButtons buttons, MessageBoxIcon icon) =>
        MessageBox.Show(owner, L10n.T(text), L10n.T(caption), buttons, icon, MessageBoxDefaultButton.Button1,
            L10n.RightToLeft ? MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign : 0);

    /// <summary>A message box with no owner window.</summary>
    public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon) =>
        Show(null, text, caption, buttons, icon);
}
