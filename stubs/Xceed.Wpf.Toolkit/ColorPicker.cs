/*
 * Stand-in for the WPF toolkit's ColorPicker (not served by NuGet): a drop-down of the named WPF
 * colours whose choice is SelectedColor, mapped to the toolkit's XAML namespace.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public class ColorPicker : ComboBox
    {
        public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register(
            nameof(SelectedColor), typeof(Color?), typeof(ColorPicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedColorChanged));

        public Color? SelectedColor
        {
            get => (Color?)GetValue(SelectedColorProperty);
            set => SetValue(SelectedColorProperty, value);
        }

        public ColorPicker()
        {
            foreach (var property in typeof(Colors).GetProperties())
                Items.Add(Swatch((Color)property.GetValue(null)));
            SelectionChanged += (s, e) =>
            {
                if (SelectedItem is Rectangle r) SelectedColor = ((SolidColorBrush)r.Fill).Color;
            };
        }

        private static Rectangle Swatch(Color color) =>
            new Rectangle { Width = 40, Height = 14, Fill = new SolidColorBrush(color), Stroke = Brushes.Gray };

        private static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var picker = (ColorPicker)d;
            if (e.NewValue is not Color color) { picker.SelectedIndex = -1; return; }
            var item = picker.Items.OfType<Rectangle>().FirstOrDefault(r => ((SolidColorBrush)r.Fill).Color == color);
            if (item == null) picker.Items.Add(item = Swatch(color));
            picker.SelectedItem = item;
        }
    }
}
