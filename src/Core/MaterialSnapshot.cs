namespace Talnozo.Core;

/// <summary>
/// Materials of one document, captured together with an optional context key.
/// </summary>
public sealed record MaterialSnapshot(
    string Document,
    List<ProjectMaterial> Materials,
    string ContextKey = "");
