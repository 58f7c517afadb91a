/*
 * Collects found and processed counters for walls, floors, roofs, windows, doors, stairs and
 * curtain walls, along with a list of error messages and section-box filtering figures, all filled
 * in by whatever runs the extraction. Every counter starts at zero and the error list starts
 * empty. Only the processed counters feed the single derived value.
 */
namespace SyvaRio.Models;

/// <summary>
/// Statistics about the export process
/// </summary>
public class ProcessingStats
{
    /// <summary>
    /// Total number of walls found in category
    /// </summary>
    public int WallCount { get; set; }
    
    /// <summary>
    /// Number of walls successfully processed
    /// </summary>
    public int WallsProcessed { get; set; }
    
    /// <summary>
    /// Total number of floors found
    /// </summary>
    public int FloorCount { get; set; }
    
    /// <summary>
    /// Number of floors successfully processed
    /// </summary>
    public int FloorsProcessed { get; set; }
    
    /// <summary>
    /// Total number of roofs found
    /// </summary>
    public int RoofCount { get; set; }
    
    /// <summary>
    /// Number of roofs successfully processed
    /// </summary>
    public int RoofsProcessed { get; set; }
    
    /// <summary>
    /// Total number of windows found
    /// </summary>
    public int WindowCount { get; set; }
    
    /// <summary>
    /// Number of windows successfully processed
    /// </summary>
    public int WindowsProcessed { get; set; }
    
    /// <summary>
    /// Total number of doors found
    /// </summary>
    public int DoorCount { get; set; }
    
    /// <summary>
    /// Number of doors successfully processed
    /// </summary>
    public int DoorsProcessed { get; set; }
    
    /// <summary>
    /// Total number of stairs found
    /// </summary>
    public int StairCount { get; set; }
    
    /// <summary>
    /// Number of stairs successfully processed
    /// </summary>
    public int StairsProcessed { get; set; }
    
    /// <summary>
    /// Total number of curtain walls found
    /// </summary>
    public int CurtainWallCount { get; set; }
    
    /// <summary>
    /// Number of curtain walls successfully processed
    /// </summary>
    public int CurtainWallsProcessed { get; set; }
    
    /// <summary>
    /// Errors encountered during processing
    /// </summary>
    public List<string> Errors { get; set; } = new();

    /// <summary>
    /// True when the active 3D view had a section box that cropped geometry
    /// during extraction.
    /// </summary>
    public bool SectionBoxFilterActive { get; set; }

    /// <summary>
    /// Number of elements dropped whole by the section box.
    /// </summary>
    public int ElementsFilteredBySectionBox { get; set; }

    /// <summary>
    /// Number of elements that needed clipping against the section box.
    /// </summary>
    public int ElementsClippedBySectionBox { get; set; }
    
    /// <summary>
    /// Gets the total count of all processed elements
    /// </summary>
    public int GetTotalProcessed()
    {
        // Sums only the seven processed counters. The found totals, the section-box figures and
        // the error list take no part. Categories without a counter here, such as railings or
        // furniture, never show up in this total. For example, 12 walls and 3 floors processed
        // with nothing else gives 15.
        return WallsProcessed + FloorsProcessed + RoofsProcessed + 
               WindowsProcessed + DoorsProcessed + StairsProcessed + 
               CurtainWallsProcessed;
    }
}
