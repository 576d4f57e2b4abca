// Stand-in for the outside ColorPicker control assembly (ColorPickerControlView), which no package
// registry serves here. Own code written from CyteRo's use: MealSetupPage puts it in the meal edit
// popup to choose the meal's display colour.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ColorPicker
{
    /// <summary>
    /// Colour chooser: a palette of swatches and red, green and blue sliders. Either one sets
    /// SelectedColor, which binds two-way by default; a bar below shows the current colour.
    /// </summary>
    public class ColorPickerControlView : UserControl
    {
        public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register(
            "SelectedColor", typeof(Color), typeof(ColorPickerControlView),
            new FrameworkPropertyMetadata(default(Color), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((ColorPickerControlView)d).ShowColor((Color)e.NewValue)));

        private static readonly Color[] Palette = {
            Colors.Red, Colors.Orange, Colors.Gold, Colors.YellowGreen, Colors.Green, Colors.Teal, Colors.SkyBlue,
            Colors.RoyalBlue, Colors.Purple, Colors.HotPink, Colors.SaddleBrown, Colors.Gray, Colors.Black, Colors.White };

        private readonly Slider[] sliders = new Slider[3];
        private readonly Border preview = new Border { Height = 20, Margin = new Thickness(0, 4, 0, 0),
            BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) };
        // Set while the sliders are moved to match SelectedColor, so that does not set it again.
        private bool showing;

        public Color SelectedColor
        {
            get { return (Color)GetValue(SelectedColorProperty); }
            set { SetValue(SelectedColorProperty, value); }
        }

        public ColorPickerControlView()
        {
            StackPanel panel = new StackPanel();
            WrapPanel swatches = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
            foreach (Color color in Palette)
            {
                Border swatch = new Border { Width = 18, Height = 18, Margin = new Thickness(1), Cursor = Cursors.Hand,
                    Background = new SolidColorBrush(color), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) };
                swatch.MouseLeftButtonUp += (s, e) => SelectedColor = color;
                swatches.Children.Add(swatch);
            }
            panel.Children.Add(swatches);
            for (int i = 0; i < sliders.Length; i++)
            {
                sliders[i] = new Slider { Maximum = 255, SmallChange = 1, LargeChange = 16, IsSnapToTickEnabled = true, TickFrequency = 1 };
                // Slider colours are opaque, so a blank (transparent) colour becomes visible once moved.
                sliders[i].ValueChanged += (s, e) => {
                    if (!showing)
                    {
                        SelectedColor = Color.FromRgb((byte)sliders[0].Value, (byte)sliders[1].Value, (byte)sliders[2].Value);
                    }
                };
                DockPanel row = new DockPanel();
                TextBlock label = new TextBlock { Text = "RGB".Substring(i, 1), Width = 14, VerticalAlignment = VerticalAlignment.Center };
                DockPanel.SetDock(label, Dock.Left);
                row.Children.Add(label);
                row.Children.Add(sliders[i]);
                panel.Children.Add(row);
            }
            panel.Children.Add(preview);
            Content = panel;
            ShowColor(SelectedColor);
        }

        private void ShowColor(Color color)
        {
            showing = true;
            sliders[0].Value = color.R;
            sliders[1].Value = color.G;
            sliders[2].Value = color.B;
            showing = false;
            preview.Background = new SolidColorBrush(color);
        }
    }
}
