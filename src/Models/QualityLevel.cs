/*
 * Lists three quality levels with fixed integer values 0 to 2.
 */
namespace SyvaRio.Models;

public enum QualityLevel
{
    Draft = 0,
    Standard = 1,
    HighDetail = 2
}
