/*
 * Converts Splunk result values to strings and scans strings for a leading number, producing the
 * NumericValue the schema sampler uses to classify columns. Both culture fields hold the
 * CurrentCulture captured when the type initializes, so the decimal and negative signs written out
 * match the ones read. The scan is one left-to-right pass. Characters before the first digit
 * collect as a prefix, and digits accumulate. A single decimal separator and any group separators
 * are accepted, and the first other character after the number ends the scan, with the remainder
 * kept as the suffix.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Fenbeno.Connectors.SplunkConnector
{
    //Type system in Splunk: http://dev.splunk.com/view/SP-CAAAEB6
    static internal class SplunkTypeTransformer
    {
        /// <summary>
        /// Static readonly, so both are taken once from the thread that first touches the class,
        /// and later culture changes are not seen.
        /// </summary>
        private static readonly CultureInfo sourceCultureInfo = CultureInfo.CurrentCulture;
        private static readonly CultureInfo destCultureInfo = CultureInfo.CurrentCulture;

        /// <summary>
        /// Multi-value results are joined with ", " after dropping nulls, so ["a", null, "b"] gives
        /// "a, b". A string is not an IEnumerable&lt;object&gt;, so it goes through
        /// Convert.ToString, which returns an empty string for null.
        /// </summary>
        public static string ToString(this object o)
        {
            return (o is IEnumerable<object>) 
                ? String.Join(", ", ((IEnumerable<object>)o).Where(obj => obj != null).Select(obj => obj.ToString()))
                : Convert.ToString(o);
        }

        public static NumericValue TryGetNumericString(string str)
        {
            var numericResult = new NumericValue(str);

            // Null or empty input leaves NumericString null, so MatchLevel is 0.
            if (string.IsNullOrEmpty(str))
                return numericResult;

            StringBuilder numericString = new StringBuilder();
            string thousandsSeparator = sourceCultureInfo.NumberFormat.NumberGroupSeparator;
            string decimalSeparator = sourceCultureInfo.NumberFormat.NumberDecimalSeparator;
            string negativeSign = sourceCultureInfo.NumberFormat.NegativeSign;
            string positiveSign = sourceCultureInfo.NumberFormat.PositiveSign;
            StringBuilder numericStringPrefix = new StringBuilder();
            int i = 0;
            // Stays -1 until the first digit or a leading decimal separator is seen; the prefix is
            // collected only while it is negative.
            int numericStringFirstIndex = -1;
            bool hasDecimalPoint = false;
            // True only right after a digit, which is what allows a following decimal or group
            // separator.
            bool canContinue = false;

            while (i < str.Length)
            {
                // Char.IsNumber also accepts Unicode numeric characters beyond ASCII 0-9.
                if (Char.IsNumber(str[i]))  //Numeric value itself
                {
                    if (numericStringFirstIndex < 0)
                        numericStringFirstIndex = i;
                    numericString.Append(str[i]);
                    canContinue = true;
                    i++;
                    continue;
                }
                else if ((canContinue || numericStringFirstIndex < 0) &&
                    (hasDecimalPoint == false) && (str[i] == decimalSeparator[0])) //Integral number ends, fractional begins
                {
                    if (numericStringFirstIndex < 0)    //0 before decimal point if it isn't present
                    {
                        numericString.Append("0");
                        if (numericStringFirstIndex < 0)
                            numericStringFirstIndex = i;
                    }
                    numericString.Append(destCultureInfo.NumberFormat.NumberDecimalSeparator);
                    canContinue = false;
                    hasDecimalPoint = true;
                    i++;
                    continue;
                }
                else if (canContinue && (numericStringFirstIndex >= 0) && (str[i] == thousandsSeparator[0])) //Integral number has thousands separators
                {
                    i++;
                    int matchIndex = 1;
                    while (matchIndex < thousandsSeparator.Length)
                    {
                        if (str[i] != thousandsSeparator[matchIndex])
                            break;
                        matchIndex++;
                        i++;
                    }
                    //Bypass separators
                    canContinue = false;
                    continue;
                }
                else if ((numericStringFirstIndex < 0) && (str[i] == negativeSign[0])) //Negative value
                {
                    i++;
                    int matchIndex = 1;
                    bool foundSeparator = true;
                    while (matchIndex < negativeSign.Length)
                    {
                        if (str[i] != negativeSign[matchIndex])
                        {
                            foundSeparator = false;
                            break;
                        }
                        matchIndex++;
                        i++;
                    }
                    if (foundSeparator == true)
                    {
                        numericString.Append(destCultureInfo.NumberFormat.NegativeSign);
                        canContinue = false;
                    }
                    continue;
                }
                else if ((numericStringFirstIndex < 0) && (str[i] == positiveSign[0])) //Positive value
                {
                    i++;
                    int matchIndex = 1;
                    while (matchIndex < positiveSign.Length)
                    {
                        if (str[i] != positiveSign[matchIndex])
                            break;
                        matchIndex++;
                        i++;
                    }
                    //Bypass the sign
                    canContinue = false;
                    continue;
                }
                else if (numericStringFirstIndex >= 0)
                    break; //Numeric string is read

                //Otherwise skip symbol, it's a prefix (currency or other symbols)
                numericStringPrefix.Append(str[i]);
                i++;
            }

            // NumericString stays null in this case, and NumericStringSuffix and NumericPrefix are
            // left unset.
            if (numericString.ToString().Length == 0)   //Nothing found
                return numericResult;
            numericResult.NumericString = numericString.ToString();
            // Everything from the stopping position onward, so "12kb" gives suffix "kb" and an
            // input consumed to its end gives "".
            numericResult.NumericStringSuffix = str.Substring(i);
            numericResult.NumericPrefix = numericStringPrefix.ToString();
            numericResult.HasDecimalPoint = hasDecimalPoint;

            return numericResult;
        }
    }
}
