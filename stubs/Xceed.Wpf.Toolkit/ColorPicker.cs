/*
 * Stand-in for the WPF toolkit's ColorPicker (not served by NuGet): a drop-down of the named WPF
 * colours whose choice is SelectedColor, mapped to the toolkit's XAML namespace. The items are
 * brushes shown through a swatch template, so the closed box shows the chosen colour too.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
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
            var swatch = new FrameworkElementFactory(typeof(Rectangle));
            swatch.SetValue(WidthProperty, 40.0);
            swatch.SetValue(HeightProperty, 14.0);
            swatch.SetValue(Shape.StrokeProperty, Brushes.Gray);
            swatch.SetBinding(Shape.FillProperty, new Binding());
            ItemTemplate = new DataTemplate { VisualTree = swatch };
            foreach (var property in typeof(Colors).GetProperties())
                Items.Add(new SolidColorBrush((Color)property.GetValue(null)));
            SelectionChanged += (s, e) =>
            {
                if (SelectedItem is SolidColorBrush brush) SelectedColor = brush.Color;
            };
        }

        private static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var picker = (ColorPicker)d;
            if (e.NewValue is not Color color) { picker.SelectedIndex = -1; return; }
            var item = picker.Items.OfType<SolidColorBrush>().FirstOrDefault(brush => brush.Color == color);
            if (item == null) picker.Items.Add(item = new SolidColorBrush(color));
            picker.SelectedItem = item;
        }
    }
}
