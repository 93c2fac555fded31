/*
 * Lets radio buttons share one enum-typed binding: each is checked when the bound value equals its
 * parameter.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace SwitchBotWin.Converters
{
    /// <summary>
    /// 列挙型の値とパラメーターが一致するかを比較するコンバーター（ラジオボタン等に使用）。
    /// </summary>
    public class EnumToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || parameter == null) return false;
            // Equals compares the two as objects, so the parameter must be the value's own type to
            // match.
            return value.Equals(parameter);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Unchecking returns DoNothing so the cleared button never overwrites the newly
            // checked one's value.
            if (value is bool isChecked && isChecked && parameter != null) return parameter;
            return Binding.DoNothing;
        }
    }
}
