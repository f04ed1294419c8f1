/*
 * Pairs a nominal diameter with an outer diameter for one pipe size.
 */
namespace CreatePipe.Models;

internal class PipeSizeOption
{
    public double NominalDiameter { get; set; }
    public double OuterDiameter { get; set; }
}
