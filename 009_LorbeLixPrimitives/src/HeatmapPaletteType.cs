/*
 * Lists heatmap palette choices, including none; the member names are lowercase as written.
 */
namespace LorbeLix.Primitives;

public enum HeatmapPaletteType
{
    none,
    jet,
    viridis,
    cviridis,
    plasma,
    GreyAtoB
}
