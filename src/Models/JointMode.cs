/*
 * Lists the joint modes a slice definition can carry, as fixed integers.
 */
namespace SyvaRio.Models;

public enum JointMode
{
    None = 0,
    Perimeter = 1,
    Grid = 2,
    Both = 3
}
