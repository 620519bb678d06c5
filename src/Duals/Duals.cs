/*
 * Declares two enums: PairStyle with three values, and Hand with R and L.
 */
namespace ValheimArmory.Duals
{
    public enum PairStyle { Axes, Knives, Swings }

    public enum Hand { R, L }
}
