using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Sellelix.UI;

/// <summary>
/// Иконка из path-данных — как иконка UI-фреймворка.
/// </summary>
public sealed class Icon : Viewbox
{
    private readonly Path _path;

    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register(nameof(Data), typeof(Geometry), typeof(Icon),
            new PropertyMetadata(null, (d, e) => ((Icon)d)._path.Data = (Geometry?)e.NewValue));

    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(nameof(Size), typeof(double), typeof(Icon),
            new PropertyMetadata(18.0, (d, e) => { var i = (Icon)d; i.Width = i.Height = (double)e.NewValue; }));

    public static readonly DependencyProperty FilledProperty =
        DependencyProperty.Register(nameof(Filled), typeof(bool), typeof(Icon),
            new PropertyMetadata(false, (d, _) => ((Icon)d).UpdateFill()));

    public static readonly DependencyProperty StrokeWidthProperty =
        DependencyProperty.Register(nameof(StrokeWidth), typeof(double), typeof(Icon),
            new PropertyMetadata(2.0, (d, e) => ((Path)((Icon)d)._path).StrokeThickness = (double)e.NewValue));

    /// <summary>Цвет берётся из Foreground, как у обычного контрола.</summary>
    public new static readonly DependencyProperty ForegroundProperty =
        TextElement.ForegroundProperty.AddOwner(typeof(Icon),
            new FrameworkPropertyMetadata(SystemColors.ControlTextBrush, FrameworkPropertyMetadataOptions.Inherits));

    public new Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

    public Icon()
    {
        _path = new Path { StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Round,
                           StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
        // Path data is drawn in 24×24 units and the Viewbox scales them to Size, so the default 18
        // gives a factor of 0.75.
        Child = new Canvas { Width = 24, Height = 24, Children = { _path } };
        Width = Height = 18;
        Stretch = Stretch.Uniform;
        // обводка на холсте 24×24 после масштабирования Viewbox выглядит неровно,
        // поэтому залитые иконки (Filled) рисуем без обводки; контурные обводит UpdateFill
        _path.Stroke = null; _path.StrokeThickness = 0;
        UpdateFill();
    }

    public Geometry? Data { get => (Geometry?)GetValue(DataProperty); set => SetValue(DataProperty, value); }
    public double Size { get => (double)GetValue(SizeProperty); set => SetValue(SizeProperty, value); }
    public bool Filled { get => (bool)GetValue(FilledProperty); set => SetValue(FilledProperty, value); }
    public double StrokeWidth { get => (double)GetValue(StrokeWidthProperty); set => SetValue(StrokeWidthProperty, value); }

    private void UpdateFill()
    {
        // A filled icon fills the path and an outline one strokes it, either bound to this control's
        // Foreground, so a colour set on the icon or inherited from a parent repaints it. Each call
        // replaces the previous binding and clears the other brush.
        var brush = new System.Windows.Data.Binding { Path = new PropertyPath(TextElement.ForegroundProperty), Source = this };
        if (Filled) { _path.SetBinding(Shape.FillProperty, brush); _path.Stroke = null; }
        else { _path.SetBinding(Shape.StrokeProperty, brush); _path.Fill = null; _path.StrokeThickness = StrokeWidth; }
    }
}
