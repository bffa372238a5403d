/*
 * Immutable records that pair a document with its material list, plus labelled identity fields and
 * named pattern choices.
 */
namespace Talnozo.Core;

public sealed record MaterialSnapshot(
    string Document,
    List<ProjectMaterial> Materials,
    string ContextKey = "");

public sealed record MaterialIdentityField(
    string Id,
    string Label,
    string Value,
    bool Editable);

public sealed record MaterialPatternChoice(
    long Id,
    string Name,
    bool IsModel = false);
