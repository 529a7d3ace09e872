/*
 * Checks WPF text input as a positive decimal number. It accepts both '.' and ',' as the decimal
 * mark, parses with the current culture, and keeps the value within a fixed range. Each failure
 * returns a message for display, and any exception becomes a general failure.
 */
using System.Globalization;
using System.Windows.Controls;

namespace Valbevel.RalraVia.Validators
{
    /// <summary>
    /// Класс для проверки вводимых данных
    /// </summary>    
    public class PropertyValueValidationRule : ValidationRule
    {
        /// <summary>
        /// Upper bound 1e13, inclusive.
        /// </summary>
        public const double MaxValue = 10000000000000;
        /// <summary>
        /// Lower bound, inclusive; it also rules out zero.
        /// </summary>
        public const double MinValue = 0.000001;

        /// <inheritdoc />
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            try
            {
                var s = value as string;
                if (string.IsNullOrEmpty(s))
                {
                    return new ValidationResult(false, "Поле не может быть пустым");
                }

                double result;
                // Приводим разделитель целой и дробной частей к текущему для корректной валидации.
                string decimalSeparator = System.Globalization.NumberFormatInfo.CurrentInfo.NumberDecimalSeparator;
                // Both marks are rewritten to the culture's separator. Under a ',' culture, "1.5"
                // becomes "1,5"; under a '.' culture, "1,5" becomes "1.5".
                if (decimalSeparator != ".")
                    s = s.Replace(".", decimalSeparator);

                if (decimalSeparator != ",")
                    s = s.Replace(",", decimalSeparator);

                if (!double.TryParse(s, out result))
                {
                    return new ValidationResult(false, "Значение должно быть вещественным числом");

                }
                // Negative input gets its own message before the smaller-than-minimum check.
                if (result < 0)
                    return new ValidationResult(false, "Значение не может быть меньше нуля.");
                // Values in [0, MinValue) end here, for example 0 or 0.0000005.
                if (result < MinValue)
                {
                    return new ValidationResult(false, $"Значение не может быть меньше {MinValue}");
                }
                if (result > MaxValue)
                {
                    return new ValidationResult(false, $"Значение не может быть больше {MaxValue}");
                }

                return new ValidationResult(true, null);
            }
            catch
            {
                // Any exception during the checks is reported as invalid input instead of being
                // thrown.
                return new ValidationResult(false, "Возникла ошибка при проверке корректности введенных значений");
            }
        }
    }
}
