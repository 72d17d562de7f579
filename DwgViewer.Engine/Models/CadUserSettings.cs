/*
 * Holds drawing-aid switches, per-mode object snap flags, default tool distances, hatch parameters
 * and a plot style file name as plain settable properties, so a new instance starts with the
 * initial values shown here.
 */
namespace DwgViewer.Engine.Models;

/// <summary>
/// Exported settings payload for user personalization across application restarts.
/// </summary>
public sealed class CadUserSettings
{
    public bool IsSnapEnabled { get; set; } = false;
    public bool IsCoordinateVisible { get; set; } = true;
    public bool IsOrthoEnabled { get; set; } = false;
    public bool IsGridEnabled { get; set; } = true;
    public bool IsPolarEnabled { get; set; } = true;
    public bool IsOsnapEnabled { get; set; } = true;
    /// <summary>
    /// Each object snap mode has its own flag, all on by default, kept separate from
    /// IsOsnapEnabled.
    /// </summary>
    public bool OsnapEndpoint { get; set; } = true;
    public bool OsnapMidpoint { get; set; } = true;
    public bool OsnapCenter { get; set; } = true;
    public bool OsnapQuadrant { get; set; } = true;
    public bool OsnapIntersection { get; set; } = true;
    public bool OsnapPerpendicular { get; set; } = true;
    public bool OsnapTangent { get; set; } = true;
    public bool OsnapNode { get; set; } = true;
    public bool IsMonochromePreview { get; set; } = false;
    public bool IsLineWeightEnabled { get; set; } = true;
    /// <summary>
    /// The Mm-suffixed values here are millimetres; HatchAngleDeg is in degrees.
    /// </summary>
    public double DefaultTextHeightMm { get; set; } = 3.5;
    public double OffsetDistanceMm { get; set; } = 10.0;
    public double FilletRadiusMm { get; set; } = 2.0;
    public double ChamferDistanceMm { get; set; } = 2.0;
    public string HatchPatternName { get; set; } = "ANSI31";
    public double HatchSpacingMm { get; set; } = 3.0;
    public double HatchAngleDeg { get; set; } = 45.0;
    /// <summary>
    /// The default is a bare file name with no directory.
    /// </summary>
    public string SelectedPlotStyleFileName { get; set; } = "monochrome.ctb";
}
