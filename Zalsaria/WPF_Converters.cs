/*
 * Value converters for XAML bindings. They turn boolean and integer status codes into brushes,
 * millisecond durations into text with Russian h/m/s labels, and Celsius temperatures into Celsius
 * or Fahrenheit strings depending on Global.TempF. The brush converters parse the bound value from
 * its ToString text, so they throw on null or on text that is not a valid number or bool. The two
 * unit converters each expose a shared Instance.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Zalsaria.ModelView;

namespace Zalsaria
{
    /// <summary>
    /// When the value is true, the ConverterParameter selects the brush; a false value always gives
    /// white.
    /// </summary>
    public class BoolToBrushConverterByStatusWithWhite : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A ConverterParameter is required; without one, the ToString call throws.
            var param = int.Parse(parameter.ToString());
            var boolVal = bool.Parse(value.ToString());

            if (boolVal)
            {
                // For true: parameters 0, 1 and 2 give orange, 4 gives white, and any other value
                // gives transparent.
                switch (param)
                {
                    case 0:
                        return Brushes.Orange;
                    case 1:
                    case 2:
                        return Brushes.Orange;
                    case 4:
                        return Brushes.White;
                    default:
                        return Brushes.Transparent;
                }
            }
            else
            {
                return Brushes.White;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var param = int.Parse(parameter.ToString());
            var intVal = int.Parse(value.ToString());

            if (intVal == param)
                return Visibility.Visible;
            else
                return Visibility.Collapsed;
        }
    }
    /// <summary>
    /// Stages 0 and 1 use the shared warning and alarm brushes from ZalsariaMainModelView, 2 is lime,
    /// and any other stage is transparent. ConvertBack always yields 0.
    /// </summary>
    public class IntStageToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value's text must parse as an int, so null or non-numeric input throws.
            var intVal = int.Parse(value.ToString());
            Brush blackBrush = new SolidColorBrush(Colors.Black);

            switch (intVal)
            {
                case 0:
                    return ZalsariaMainModelView.StageValueWarn;

                case 1:
                    return ZalsariaMainModelView.StageValueAlarm;

                case 2:
                    return new SolidColorBrush(Colors.Lime);

                default:
                    return new SolidColorBrush(Colors.Transparent);
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return 0;
        }
    }

    /// <summary>
    /// Maps stages case for case the same way as IntStageToBrushConverter.
    /// </summary>
    public class IntStageToBrushConverterTemp : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // As above, the value's text must parse as an int.
            var intVal = int.Parse(value.ToString());
            Brush blackBrush = new SolidColorBrush(Colors.Black);

            switch (intVal)
            {
                case 0:
                    return ZalsariaMainModelView.StageValueWarn;

                case 1:
                    return ZalsariaMainModelView.StageValueAlarm;

                case 2:
                    return new SolidColorBrush(Colors.Lime);

                default:
                    return new SolidColorBrush(Colors.Transparent);
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return 0;
        }
    }

    public class LengthOverheatToUnitValueConverter : IValueConverter
    {
        /// <summary>
        /// The static constructor creates the shared instance exposed by Instance. The public
        /// constructor is still available, so XAML can create its own copies.
        /// </summary>
        static LengthOverheatToUnitValueConverter()
        {
            Instance = new LengthOverheatToUnitValueConverter();
        }

        public static LengthOverheatToUnitValueConverter Instance { get; private set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            int hour = 0;
            int min = 0;
            int sec = 0;

            // The value must be a boxed float holding milliseconds; any other boxed type, such as
            // int or double, throws on this cast. Dividing and casting to int drops the sub-second
            // part.
            var total = (int)((float)value / 1000f);

            // Example: 3725500 ms gives total 3725 s, so sec = 5, min = 62 % 60 = 2 and hour = 1,
            // which produces "1 ч 2 м 5 с ".
            sec = total % 60;
            min = (total / 60) % 60;
            hour = (total / 60) / 60;

            string val = "";
            // Minutes appear only when hours or minutes are nonzero, so a zero duration still
            // shows "0 с ". Every part ends with a space, which leaves a trailing space.
            if (hour > 0)
            {
                val = val + hour.ToString() + " ч ";
                val = val + min.ToString() + " м ";
                val = val + sec.ToString() + " с ";
            }
            else if (min > 0)
            {
                val = val + min.ToString() + " м ";
                val = val + sec.ToString() + " с ";
            }
            else
            {
                val = val + sec.ToString() + " с ";
            }
            
            return val;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (float)value;
        }

    }

    public class TempToUserUnitValueConverter : IValueConverter
    {
        static TempToUserUnitValueConverter()
        {
            Instance = new TempToUserUnitValueConverter();
        }

        public static TempToUserUnitValueConverter Instance { get; private set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string strVal;
            // Global.TempF is read on every conversion, so the unit follows its value at that
            // moment.
            if (Global.TempF == false)
            {
                // Rounded to whole degrees. Math.Round's default midpoint-to-even rule makes 22.5
                // show as 22.
                strVal = (Math.Round((float)value, 0).ToString(string.Format("F{0}", 0)) + " \u00b0C");
            }
            else
            {
                // Example: 25 °C gives 25 × 1.8 + 32 = 77 °F.
                strVal = (Math.Round((float)value * 1.8 + 32, 0).ToString(string.Format("F{0}", 0)) + " \u00b0F");
            }

            return strVal;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (float)value;
        }

    }
}
