namespace Tormero.Core.App;

/// <summary>
/// Which colour scheme the tool draws in. This is a presentation preference, not a
/// diagnostic fact.
/// </summary>
public static class AppTheme
{
    /// <summary>Follow the operating system's light/dark setting.</summary>
    public const string Auto = "auto";
    /// <summary>The dark palette.</summary>
    public const string Dark = "dark";
    /// <summary>The light palette.</summary>
    public const string Light = "light";
}
