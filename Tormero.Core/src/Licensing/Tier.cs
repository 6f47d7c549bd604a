namespace Tormero.Core.Licensing;

/// <summary>
/// A plan. Pro is the tool licence, Technician is the one-person business plan,
/// Business is the team plan.
/// </summary>
public enum Tier
{
    /// <summary>Foundation tier: no paid capability.</summary>
    Free,

    /// <summary>The tool licence: every reading, history, comparison, export.</summary>
    Pro,

    /// <summary>One person's business plan.</summary>
    Technician,

    /// <summary>Multi-user plan.</summary>
    Business,
}
