/*
 * Holds one catalogue size; the command prefers OuterDiameter when it is positive.
 */
namespace CreatePipe.Models;

internal class PipeSizeOption
{
    public double NominalDiameter { get; set; }
    public double OuterDiameter { get; set; }
}
