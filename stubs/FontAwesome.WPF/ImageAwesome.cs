// Stand-in for the FontAwesome.WPF package, which the package registry here does not serve: an
// image of an icon, with the one icon 005 shows (Spinner, drawn as eight dots on a ring), turning
// once a second while Spin is set.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;

[assembly: XmlnsDefinition("http://schemas.fontawesome.io/icons/", "FontAwesome.WPF")]

namespace FontAwesome.WPF;

public enum FontAwesomeIcon
{
    None,
    Spinner,
}

public class ImageAwesome : Image
{
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(nameof(Icon), typeof(FontAwesomeIcon),
        typeof(ImageAwesome), new PropertyMetadata(FontAwesomeIcon.None, (d, e) => ((ImageAwesome)d).Draw()));

    public static readonly DependencyProperty SpinProperty = DependencyProperty.Register(nameof(Spin), typeof(bool),
        typeof(ImageAwesome), new PropertyMetadata(false, (d, e) => ((ImageAwesome)d).Turn()));

    public FontAwesomeIcon Icon
    {
        get => (FontAwesomeIcon)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public bool Spin
    {
        get => (bool)GetValue(SpinProperty);
        set => SetValue(SpinProperty, value);
    }

    void Draw()
    {
        var dots = new GeometryGroup();
        if (Icon == FontAwesomeIcon.Spinner)
            for (int i = 0; i < 8; i++)
                dots.Children.Add(new EllipseGeometry(new Point(10 * Math.Cos(i * Math.PI / 4), 10 * Math.Sin(i * Math.PI / 4)), 2.5, 2.5));
        Source = new DrawingImage(new GeometryDrawing(Brushes.Black, null, dots));
    }

    void Turn()
    {
        var rotation = new RotateTransform();
        RenderTransformOrigin = new Point(0.5, 0.5);
        RenderTransform = rotation;
        if (Spin)
            rotation.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever });
    }
}
