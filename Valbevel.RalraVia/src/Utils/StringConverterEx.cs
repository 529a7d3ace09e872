/*
 * Parses a number and accepts both '.' and ',' as the decimal mark, by rewriting them to the
 * current culture's separator before TryParse.
 */
using System;

namespace Valbevel.RalraVia.Utils
{
    public static class StringConverterEx
    {
        public static bool ToDouble(this string sValue, out double value)
        {
            var sValueSep = sValue;
            // For example, with separator ",", "1.5" becomes "1,5"; with separator ".", "1,5"
            // becomes "1.5".
            var sep = System.Globalization.NumberFormatInfo.CurrentInfo.NumberDecimalSeparator;

            if (sep != ".")
            {
                sValueSep = sValue.Replace(".", sep);
            }

            if (sep != ",")
            {
                sValueSep = sValueSep.Replace(",", sep);
            }

            return Double.TryParse(sValueSep, out value);
        }
    }
}
