/*
 * Supplies three attached brush properties that a Button style's hover trigger can read. Each
 * button can then set its own hover background, border and text colour, and buttons that set none
 * fall back to shared defaults. The two factory methods build these defaults once and freeze them,
 * and the defaults go into the property metadata. The Get and Set pairs are the static accessors
 * XAML needs for attached properties.
 */
using System.Windows;
using System.Windows.Media;

namespace pelsaTia.Client.Controls
{
    /// <summary>
    /// Button 鼠标悬停自定义 Brush（AttachedProperty）
    /// 在 Button Style 的 Trigger 中引用这些属性即可实现自定义悬停颜色
    /// </summary>
    public static class ButtonHover
    {
        private static Brush CreateHoverBackground()
        {
            // Horizontal gradient between two light tints: StartPoint and EndPoint are relative to
            // the filled area, so it runs from the left edge to the right edge.
            var brush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 0),
                GradientStops =
                {
                    new GradientStop((Color)ColorConverter.ConvertFromString("#F0FBF7"), 0),
                    new GradientStop((Color)ColorConverter.ConvertFromString("#E4F7F2"), 1)
                }
            };
            // Frozen because this single instance becomes the default value for every element; a
            // frozen brush cannot change and can be used from any thread.
            brush.Freeze();
            return brush;
        }

        private static Brush CreateBrush(string hex)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }

        // 默认值
        private static readonly Brush DefaultHoverBackground = CreateHoverBackground();
        /// <summary>
        /// Static initializers run in textual order, so these defaults must stay above the property
        /// registrations; moved below them, the metadata would receive null.
        /// </summary>
        private static readonly Brush DefaultHoverBorderBrush = CreateBrush("#1fb697");
        private static readonly Brush DefaultHoverForeground = CreateBrush("#1fb697");

        /// <summary>悬停时的背景色</summary>
        public static readonly DependencyProperty BackgroundProperty =
            DependencyProperty.RegisterAttached(
                "Background", typeof(Brush), typeof(ButtonHover),
                new PropertyMetadata(DefaultHoverBackground));

        /// <summary>悬停时的边框颜色</summary>
        public static readonly DependencyProperty BorderBrushProperty =
            DependencyProperty.RegisterAttached(
                "BorderBrush", typeof(Brush), typeof(ButtonHover),
                new PropertyMetadata(DefaultHoverBorderBrush));

        /// <summary>悬停时的前景色（文字）</summary>
        public static readonly DependencyProperty ForegroundProperty =
            DependencyProperty.RegisterAttached(
                "Foreground", typeof(Brush), typeof(ButtonHover),
                new PropertyMetadata(DefaultHoverForeground));

        public static Brush GetBackground(DependencyObject obj) => (Brush)obj.GetValue(BackgroundProperty);
        public static void SetBackground(DependencyObject obj, Brush value) => obj.SetValue(BackgroundProperty, value);

        public static Brush GetBorderBrush(DependencyObject obj) => (Brush)obj.GetValue(BorderBrushProperty);
        public static void SetBorderBrush(DependencyObject obj, Brush value) => obj.SetValue(BorderBrushProperty, value);

        public static Brush GetForeground(DependencyObject obj) => (Brush)obj.GetValue(ForegroundProperty);
        public static void SetForeground(DependencyObject obj, Brush value) => obj.SetValue(ForegroundProperty, value);
    }
}
