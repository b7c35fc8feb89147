/*
 * Turns micron values into display strings, switching to millimetres for large values and showing
 * fewer decimals as values grow.
 */
using System;

namespace LiveView.Logic.Tools
{
    public static class MeasureHelper
    {
        public static string FormatMicronsLength(double value)
        {
            if (value > 1000)
            {
                return $"{Math.Round(value / 1000, 2)} mm";
            }
            // For example, 1234.5 gives 1.23 mm, 456.7 is truncated to 456 μm, 45.67 gives 45.7 μm
            // and 4.567 gives 4.57 μm.
            var valueToShow = value > 100 ? (double) (int) value : value > 10 ? Math.Round(value, 1) : Math.Round(value, 2);
            return $"{valueToShow} μm";
        }
        
        public static string FormatMicronsArea(double value)
        {
            if (value > 100000)
            {
                return $"{Math.Round(value / 1000000, 2)} mm²";
            }
            // Between 10000 and 100000 μm², three decimals are kept, so 54321 gives 0.054 mm²,
            // while 250000 gives 0.25 mm².
            if (value > 10000)
            {
                return $"{Math.Round(value / 1000000, 3)} mm²";
            }
            var valueToShow = value > 100 ? (double) (int) value : value > 10 ? Math.Round(value, 1) : Math.Round(value, 2);
            return $"{valueToShow} μm²";
        }
    }
}
