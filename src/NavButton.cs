/*
 * A sidebar navigation entry built entirely in code: an icon path and a label inside a rounded
 * Border. A click runs the supplied action and then raises OnClick. SetActive switches the icon
 * and text to the accent brush and gives the background a light tint. Hover tinting reads the
 * current brushes to decide whether the entry is active.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace Talteno
{
    public class NavButton : UserControl
    {
        private Border _border;
        private Path _icon;
        private TextBlock _text;
        private Brush _accent;

        /// <summary>
        /// Starts with an empty delegate, so the event always has a handler even when nobody
        /// subscribes.
        /// </summary>
        public event EventHandler OnClick = delegate { };

        public NavButton(string label, string iconData, Action action, Brush accent)
        {
            _accent = accent;
            this._border = new Border { Height = 60, Margin = new Thickness(10, 2, 10, 2), CornerRadius = new CornerRadius(10), Background = Brushes.Transparent, Cursor = Cursors.Hand };
            StackPanel stack = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(20, 0, 0, 0) };
            // Geometry.Parse throws on malformed path markup, so a bad iconData fails the
            // constructor.
            this._icon = new Path { Data = Geometry.Parse(iconData), Fill = Brushes.Gray, Width = 20, Height = 20, Stretch = System.Windows.Media.Stretch.Uniform };
            this._text = new TextBlock { Text = label, Foreground = Brushes.Gray, FontSize = 13, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(15, 0, 0, 0) };
            
            stack.Children.Add(_icon);
            stack.Children.Add(_text);
            _border.Child = stack;
            this.Content = _border;

            // The constructor's action runs before OnClick subscribers are notified.
            _border.MouseDown += (s, e) => { action(); OnClick?.Invoke(this, EventArgs.Empty); };
            // Tints only while the background is the shared Transparent brush. An active entry has
            // its own new brush, so hovering over it changes nothing.
            _border.MouseEnter += (s, e) => { if (_border.Background == Brushes.Transparent) _border.Background = new SolidColorBrush(Color.FromArgb(10, 255, 255, 255)); };
            // Gray text means inactive, so leaving an active entry keeps its highlight.
            _border.MouseLeave += (s, e) => { if (_text.Foreground == Brushes.Gray) _border.Background = Brushes.Transparent; };
        }

        public void SetActive(bool active)
        {
            _icon.Fill = active ? _accent : Brushes.Gray;
            _text.Foreground = active ? _accent : Brushes.Gray;
            // A new brush is created on each activation, which keeps it from ever matching
            // Brushes.Transparent in the hover check.
            _border.Background = active ? new SolidColorBrush(Color.FromArgb(20, 255, 255, 255)) : Brushes.Transparent;
        }
    }
}
