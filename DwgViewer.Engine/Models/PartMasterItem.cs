namespace DwgViewer.Engine.Models;

/// <summary>Part / drawing master record (names tabs and plots, fills title-block tags).</summary>
public class PartMasterItem
{
    public string PartNo { get; set; } = string.Empty;
    public string PartName { get; set; } = string.Empty;
    public string DwgFilePath { get; set; } = string.Empty;
    public string DrawingNo { get; set; } = string.Empty;
    public string Material { get; set; } = string.Empty;
    public string HeatTreatment { get; set; } = string.Empty;
    public string Finish { get; set; } = string.Empty;
    public string Weight { get; set; } = string.Empty;
    public string DesignedBy { get; set; } = string.Empty;
    public string CheckedBy { get; set; } = string.Empty;
    public string ApprovedBy { get; set; } = string.Empty;
    public int? RevisionNo { get; set; }
}
