namespace SyvaRio.Models;

/// <summary>
/// Processing statistics and error tracking
/// </summary>
public class ProcessingStats
{
    /// <summary>
    /// Count of each element type discovered
    /// </summary>
    public int WallCount { get; set; }
    public int FloorCount { get; set; }
    public int RoofCount { get; set; }
    public int WindowCount { get; set; }
    public int DoorCount { get; set; }
    public int StairCount { get; set; }
    public int CurtainWallCount { get; set; }

    /// <summary>
    /// Count of elements successfully processed
    /// </summary>
    public int WallsProcessed { get; set; }
    public int FloorsProcessed { get; set; }
    public int RoofsProcessed { get; set; }
    public int WindowsProcessed { get; set; }
    public int DoorsProcessed { get; set; }
    public int StairsProcessed { get; set; }
    public int CurtainWallsProcessed { get; set; }

    /// <summary>
    /// Whether 3D section box filtering was applied
    /// </summary>
    public bool SectionBoxFilterActive { get; set; }

    /// <summary>
    /// Number of elements excluded by section box filtering
    /// </summary>
    public int ElementsFilteredBySectionBox { get; set; }

    /// <summary>
    /// Number of elements that had solids clipped to section box
    /// </summary>
    public int ElementsClippedBySectionBox { get; set; }

    /// <summary>
    /// Error messages encountered
    /// </summary>
    public List<string> Errors { get; set; } = new();

    /// <summary>
    /// Get total processed count
    /// </summary>
    public int GetTotalProcessed()
    {
        return WallsProcessed + FloorsProcessed + RoofsProcessed + WindowsProcessed +
               DoorsProcessed + StairsProcessed + CurtainWallsProcessed;
    }
}
