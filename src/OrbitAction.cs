namespace GarroRex;

/// <summary>
/// One suggested selection-action (a Radial Orbit verb).
/// Title/Work come from RankActions (single source of truth shared with the
/// confirm card); Icon/Badge/Interactive are set by RadialPlanner, not the
/// action catalog, because they are about how the verb is *asked*, not
/// whether/how it runs.
/// </summary>
public sealed class OrbitAction
{
    /// <summary>
    /// Title and Work are fixed at construction while Icon, Badge and Interactive are optional
    /// init-only extras, so a caller can build a bare action from the two required values alone.
    /// </summary>
    public OrbitAction(string title, ActionWork work) { Title = title; Work = work; }
    public string Title { get; }

    /// <summary>Apple SF Symbol name for the satellite node. Null = no glyph.</summary>
    public string? Icon { get; init; }

    /// <summary>Short superscript chip: "..." = menu, "n" = numbered output.</summary>
    public string? Badge { get; init; }

    /// <summary>True → clicking this node submits a NL prompt to the agent
    /// (it stays open for the reply) instead of firing an instant work unit.</summary>
    public bool Interactive { get; init; }

    /// <summary>
    /// Work is still required when Interactive is true, even though clicking then sends a prompt
    /// instead of running it.
    /// </summary>
    public ActionWork Work { get; }
}
