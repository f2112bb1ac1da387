/*
 * Binding converters for the client's views. One builds a server list label marked as connected,
 * two adjust a double width using a string parameter, and one chooses the visibility of the login
 * panel or of its counterpart from a label text. None converts back: three throw
 * NotSupportedException and LoginShowConverter returns null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace pelsaTia.Client.Converters
{
    /// <summary>
    /// 构建 ComboBox 显示文本: ServerId:Port -> "ServerId  (已连接)"
    /// Values[0] = Item (字符串), Values[1] = ConnectedServers (HashSet&lt;string&gt;)
    /// </summary>
    public class ServerDisplayConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Returns an empty label when either value is missing or the item is not a string.
            if (values == null || values.Length < 2 || !(values[0] is string fullStr))
                return "";

            // 从 "ServerId:port" 中提取 ServerId
            string serverId = fullStr.Split(':')[0];

            // 获取已连接列表
            var connected = values[1] as HashSet<string>;
            // Example: "srv1:8080" gives "srv1", and a string with no colon is used whole. If
            // values[1] is not a HashSet<string>, the item is shown as not connected.
            if (connected != null && connected.Contains(serverId))
                return $"{serverId}  (已连接)";

            return serverId;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// 按比例缩放卡片宽度: value * ratio
    /// </summary>
    public class RatioConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is double w)
            {
                // The parameter must be a string written as in XAML ("0.5"), so it is parsed with
                // the invariant culture. With a width of 300 and "0.5", the result is 150. A
                // non-double value or an unparsable parameter is returned unchanged.
                if (parameter is string ratioStr && double.TryParse(ratioStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double ratio))
                    return w * ratio;
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// 从宽度中减去固定值
    /// </summary>
    public class SubtractConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is double w)
            {
                if (parameter is string subStr && double.TryParse(subStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double sub))
                {
                    // Clamped at zero so a layout never gets a negative width: a width of 300 with
                    // "20" gives 280, and a width of 10 gives 0. The parameter is parsed the same
                    // way as the ratio in RatioConverter.
                    double result = w - sub;
                    return result > 0 ? result : 0;
                }
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// 登录/注册 按钮显示转换器：文字为空或"登录/注册"时显示登录/注册面板，否则显示倒计时
    /// </summary>
    public class LoginShowConverter : IValueConverter
    {
        object IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool isLoginPanel = false;
            // A parameter of "True" marks the login panel; a missing parameter or one not parsable
            // as a bool means the other element.
            if (parameter != null && bool.TryParse(parameter.ToString(), out bool isLogin))
            {
                isLoginPanel = isLogin;
            }

            // Null, blank text or the literal button label all count as logged out.
            bool isLoggedOut = value == null || string.IsNullOrWhiteSpace(value.ToString()) || value.ToString() == "登录/注册";

            // The two sides are always opposites: with a blank value the login panel is Visible
            // and the other element Collapsed, and any other text swaps them.
            if (isLoginPanel)
                return isLoggedOut ? Visibility.Visible : Visibility.Collapsed;
            else
                return isLoggedOut ? Visibility.Collapsed : Visibility.Visible;
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
