/*
 * Holds the result of scanning a string for a leading number: the original text, the extracted
 * number text with culture-normalized sign and decimal separator, the text before and after it,
 * and whether a decimal point was seen.
 */
namespace Fenbeno.Connectors.SplunkConnector
{
    public class NumericValue
    {
        public NumericValue(string givenString)
        {
            this.GivenString = givenString;
            this.NumericString = null;
            this.NumericStringSuffix = null;
            this.HasDecimalPoint = false;
        }

        public bool IsNumeric
        {
            get { return (this.MatchLevel == 1); }
        }

        public string GivenString { get; set; }
        public string NumericString { get; set; }
        public string NumericStringSuffix { get; set; }
        public string NumericPrefix { get; set; }
        public bool HasDecimalPoint { get; set; }
        /// <summary>
        /// Ratio of extracted to given length, 0 when either is null; "12kb" gives 2/4 = 0.5, while
        /// "-5" gives 2/2 = 1 and so counts as numeric.
        /// </summary>
        public double MatchLevel
        {
            get
            {
                if ((this.NumericString == null) || (this.GivenString == null))
                    return 0;

                return System.Convert.ToDouble(this.NumericString.Length) /
                    System.Convert.ToDouble(this.GivenString.Length);
            }
        }
    }
}
