using System.Windows;
using System.Windows.Media;
using Serenity.Launcher.Infrastructure;

namespace Serenity.Launcher.Controls;

/// <summary>
/// A few petals drifting down behind the shell while the ShowPetals setting is on.
/// They hold still while motion is reduced.
/// </summary>
public sealed class Petals : FrameworkElement
{
    private static readonly Brush Fill = new SolidColorBrush(Color.FromArgb(0x48, 0xE8, 0x9A, 0xB4));

    private readonly (double X, double Y, double Speed, double Size)[] _petals = new (double, double, double, double)[12];
    private TimeSpan _last;

    public Petals()
    {
        var random = new Random(7);
        for (int i = 0; i < _petals.Length; i++)
            _petals[i] = (random.NextDouble(), random.NextDouble(), 0.02 + random.NextDouble() * 0.03, 4 + random.NextDouble() * 4);
        IsHitTestVisible = false;
        Loaded += (_, _) => CompositionTarget.Rendering += OnFrame;
        Unloaded += (_, _) => CompositionTarget.Rendering -= OnFrame;
    }

    private void OnFrame(object? sender, EventArgs e)
    {
        var now = ((RenderingEventArgs)e).RenderingTime;
        double seconds = _last == default ? 0 : (now - _last).TotalSeconds;
        _last = now;
        if (Motion.Reduced || !IsVisible || seconds <= 0) return;
        for (int i = 0; i < _petals.Length; i++)
            _petals[i].Y = (_petals[i].Y + _petals[i].Speed * seconds) % 1;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        foreach (var p in _petals)
        {
            double x = (p.X + 0.02 * Math.Sin(p.Y * 12)) * ActualWidth;
            dc.DrawEllipse(Fill, null, new Point(x, p.Y * ActualHeight), p.Size, p.Size / 2);
        }
    }
}
