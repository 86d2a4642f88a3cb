using System.Globalization;

namespace NorneNia.GlobalApi
{
    public class UtilApi
    {
        /// <summary>
        /// The number in the text, such as 0.42 for "0.42", or defaultValue when it holds none.
        /// </summary>
        public static double GetDouble(string text, double defaultValue)
        {
            double value;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return value;
            }
            return defaultValue;
        }
    }
}
