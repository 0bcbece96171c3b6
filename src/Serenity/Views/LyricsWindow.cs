using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Serenity.Services;
using Serenity.ViewModels;

namespace Serenity.Views;

/// <summary>
/// Floating lyrics panel. Shows the synced lyrics (highlighting the active line,
/// clickable to seek) or plain text for unsynced tracks; it tracks the shared
/// lyrics view model directly. Remembers its position independently of the main window.
/// </summary>
public partial class LyricsWindow : Window
{
    private const string StateSection = "LyricsWindow";

    private readonly MainViewModel _viewModel;
    private readonly IWindowStateService _windowState;
    private readonly DispatcherTimer _timer;
    private PixelPoint? _restorePosition;

    /// <summary>Needed for the designer and the AvaloniaXamlLoader.</summary>
    public LyricsWindow() => InitializeComponent();

    public LyricsWindow(MainViewModel viewModel, IWindowStateService windowState)
    {
        _viewModel = viewModel;
        _windowState = windowState;
        DataContext = viewModel;
        InitializeComponent();

        // Clicking a synced line seeks to it. Routed (not per-item PointerPressed)
        // because the ListBox marks container pointer events handled.
        LyricsList.AddHandler(InputElement.PointerPressedEvent, OnLyricPressed,
            RoutingStrategies.Bubble, handledEventsToo: true);

        // Restore the saved geometry now, but defer the move until the window is
        // actually open.
        if (_windowState.TryLoad(this, StateSection))
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            _restorePosition = Position;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        // Drive the line-sync position only while the panel is open.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _timer.Tick += (_, _) => _viewModel.Lyrics.UpdatePosition(_viewModel.Player.Position);

        _viewModel.Lyrics.PropertyChanged += OnLyricsPropertyChanged;
        Opened += (_, _) =>
        {
            if (_restorePosition is { } pos)
                Position = pos;
            _timer.Start();
            _viewModel.Lyrics.OpenView();
        };
        Closing += (_, _) => _windowState?.Save(this, StateSection);
        Closed += (_, _) =>
        {
            _timer.Stop();
            _viewModel.Lyrics.CloseView();
            _viewModel.Lyrics.PropertyChanged -= OnLyricsPropertyChanged;
        };
    }

    private void OnLyricPressed(object? sender, PointerPressedEventArgs e)
    {
        for (var source = e.Source as Control; source is not null; source = source.Parent as Control)
        {
            if (source.DataContext is not Models.LyricLine line) continue;
            _viewModel.Seek(line.Time.TotalSeconds);
            return;
        }
    }

    private void OnLyricsPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != "CurrentIndex") return;
        var i = _viewModel.Lyrics.CurrentIndex;
        LyricsList.SelectedIndex = i;
        if (i >= 0)
            LyricsList.ScrollIntoView(i);
    }

}
