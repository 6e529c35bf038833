/*
 * Maps readable member names to the lowercase chart type strings of the FusionCharts library. The
 * string values, not the member names, identify a type. Grid's value differs from its name, and
 * the Mulit spelling must be kept when referencing members.
 */
namespace Chime.FusionCharts
{
    public static class FusionChartTypes
    {
        public const string ScrollColumn2D = "scrollcolumn2d";
        public const string Column3D = "column3d";
        public const string MulitSeriesColumn3D = "mscolumn3d";
        public const string MulitSeriesColumn2D = "mscolumn2d";
        public const string ScrollStackedColumn2D = "scrollstackedcolumn2d";
        public const string ScrollLine2D = "scrollline2d";
        public const string Line = "line";
        public const string Grid = "extjsgrid";
        public const string Pie3D = "pie3d";
        public const string Scatter = "scatter";
        public const string MultiseriesCombo2D = "mscombi2d";
    }
}
