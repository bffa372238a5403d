/*
 * Immutable records that carry inspection metadata, placement results and project materials with
 * optional fill patterns.
 */
using System.Text.Json;

namespace Talnozo.Core;

public sealed record Inspection(string InternalName, string Category, int SavedYear, List<string> Types,
    string PreviewPath, string PreviewKey, string PreviewNotice);
/// <summary>
/// Metadata defaults to null and SelectedType to an empty string when they are not given.
/// </summary>
public sealed record Placement(string Message, bool AlreadyLoaded, Inspection? Metadata = null, string SelectedType = "");
public sealed record PatternGrid(double Angle, double Offset, double Shift, double U, double V, List<double> Segments);
public sealed record MaterialPattern(string Color, bool Solid, bool Model, List<PatternGrid> Grids);
public sealed record ProjectMaterial(string Key, string Name, string Category, string Color, int Transparency,
    MaterialPattern? Foreground = null, MaterialPattern? Background = null);
