/*
 * Defines a time number scale: a base unit, four step factors and four matching unit names.
 */
namespace Chime.FusionCharts
{
    public static class ChartConstants
    {
        public const string TimeNumberScale = "s"; // unit      
        public const string TimeNumberScaleValue = "60,60,24,7";
        public const string TimeNumberScaleUnit = "min,hr,day,wk";
    }
}
