using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Serenity.Models;
using Serenity.Services;
using Serenity.ViewModels;
using Serenity.Utilities;

namespace Serenity.Views
{
    public partial class MainWindow : Window
    {
        private readonly IWindowStateService _windowStateService;
        private readonly IDialogService _dialogService;
        private readonly MainViewModel viewModel;
        private readonly IGlobalHotkeyService _globalHotkeys;
        private readonly Func<SettingsWindow> _settingsWindowFactory;

        private bool _snapping;

        // Hysteresis state for magnetic edge snap along two independent axes
        // (horizontal and vertical). Each axis snaps to its nearest edge of the
        // screen's working area while the moving window edge is within
        // SnapThreshold pixels and releases only past ReleaseThreshold, so the
        // window holds the edge instead of flickering back and forth.
        private const int SnapThreshold = 25;
        private const int ReleaseThreshold = 4;

        // _armed* require the window to move further than SnapThreshold away
        // from the edges after a release before a fresh snap registers. This
        // stops an already-flush window from snapping itself back on the tick
        // right after a release.
        private bool _snappedX;
        private bool _snappedY;
        private bool _armedX = true;
        private bool _armedY = true;

        private LyricsWindow _lyricsWindow;

        public MainWindow()
        {
            InitializeComponent();
        }

        public MainWindow(
            IWindowStateService windowStateService,
            IDialogService dialogService,
            MainViewModel mainViewModel,
            IGlobalHotkeyService globalHotkeys,
            Func<SettingsWindow> settingsWindowFactory)
        {
            _windowStateService = windowStateService;
            _dialogService = dialogService;
            viewModel = mainViewModel;
            _globalHotkeys = globalHotkeys;
            _settingsWindowFactory = settingsWindowFactory;

            DataContext = viewModel;
            viewModel.ScrollToSongRequested += OnScrollToSongRequested;
            viewModel.SelectionRestoreRequested += OnSelectionRestoreRequested;
            Opened += MainWindow_Opened;
            Closing += (s, e) => Window_Closing();
            
            // Load metadata for the initial selected song
            if (viewModel.PlayerStatus.CurrentSong != null)
            {
                viewModel.LoadSongMetadata(viewModel.PlayerStatus.CurrentSong);
            }
            
            InitializeComponent();

            // Set main window reference for dialogs
            if (_dialogService is DialogService dialogServiceImpl)
            {
                dialogServiceImpl.SetMainWindow(this);
            }


            // Wire up drag-and-drop for the playlist
            var playlist = this.FindControl<TableView>("PlaylistTable");
            if (playlist != null)
            {
                playlist.AddHandler(DragDrop.DragOverEvent, PlayList_DragOver);
                playlist.AddHandler(DragDrop.DropEvent, PlayList_Drop);
            }

            // Observe pointer presses and releases on the seek slider, including
            // those the slider itself has already handled.
            var seek = this.FindControl<Slider>("SeekSlider");
            if (seek != null)
            {
                seek.AddHandler(PointerPressedEvent, SeekSlider_PointerPressed, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: true);
                seek.AddHandler(PointerReleasedEvent, SeekSlider_PointerReleased, RoutingStrategies.Tunnel | RoutingStrategies.Bubble, handledEventsToo: true);
            }

            // Drag the window by pressing on its own bare surface.
            PointerPressed += OnWindowPointerPressed;

            // Magnetic edge/screen snap while the window is dragged.
            PositionChanged += OnPositionChanged;

            // Register global hotkeys so they operate regardless of focus.
            WireGlobalHotkeys();
        }

        private void WireGlobalHotkeys()
        {
            _globalHotkeys.PlayPausePressed += (s, e) => OnUiThread(TogglePlayPause);
            _globalHotkeys.StopPressed += (s, e) => OnUiThread(() => Execute(viewModel.StopCommand));
            _globalHotkeys.NextPressed += (s, e) => OnUiThread(() => Execute(viewModel.NextCommand));
            _globalHotkeys.PreviousPressed += (s, e) => OnUiThread(() => Execute(viewModel.PreviousCommand));
            _globalHotkeys.Start();
        }

        // Global-hotkey events arrive on background threads; hop to the UI thread.
        private static void OnUiThread(Action action) => Dispatcher.UIThread.Post(action);

        private static void Execute(RelayCommand command)
        {
            if (command.CanExecute(null))
            {
                command.Execute(null);
            }
        }

        private void TogglePlayPause()
        {
            if (viewModel.PlayerStatus.IsPlaying)
            {
                Execute(viewModel.PauseCommand);
            }
            else
            {
                Execute(viewModel.PlayCommand);
            }
        }

        private void MainWindow_Opened(object? sender, EventArgs e)
        {
            _windowStateService.Load(this);
            
            var playlist = this.FindControl<TableView>("PlaylistTable");
            if (playlist != null)
            {
                // If no song is selected, select the last played song
                if (viewModel.SelectedSong == null)
                {
                    viewModel.SelectLastPlayed();
                }

                // If we have a selected song, scroll to it
                if (viewModel.SelectedSong != null)
                {
                    playlist.SelectedItem = viewModel.SelectedSong;
                    playlist.ScrollIntoView(viewModel.SelectedSong);
                }
            }
        }


        private void Window_Closing()
        {
            _globalHotkeys.Dispose();
            viewModel.ScrollToSongRequested -= OnScrollToSongRequested;
            viewModel.SelectionRestoreRequested -= OnSelectionRestoreRequested;
            viewModel.Cleanup();
            viewModel.Dispose();
            _windowStateService.Save(this);
        }

        private void OnScrollToSongRequested(object? sender, Audio audio)
        {
            if (audio != null)
            {
                var playlist = this.FindControl<TableView>("PlaylistTable");
                if (playlist != null)
                {
                    playlist.ScrollIntoView(audio);
                }
            }
        }

        private void OnSelectionRestoreRequested(Audio audio)
        {
            var playlist = this.FindControl<TableView>("PlaylistTable");
            if (playlist != null)
            {
                playlist.SelectedItem = audio;
                playlist.ScrollIntoView(audio);
            }
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            var settingsWindow = _settingsWindowFactory();
            settingsWindow.ShowDialog(this);
        }

        private void Lyrics_Click(object sender, RoutedEventArgs e)
        {
            if (_lyricsWindow != null)
            {
                // Window already exists — bring it forward instead of opening a second copy.
                _lyricsWindow.Activate();
                return;
            }

            // Non-modal so it can sit alongside the player while playback continues.
            _lyricsWindow = new LyricsWindow(viewModel, _windowStateService);
            _lyricsWindow.Closed += (_, _) => _lyricsWindow = null;
            _lyricsWindow.Show(this);
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            var assembly = Assembly.GetExecutingAssembly();
            string aboutText = $"Serenity v{assembly.GetName().Version}\nby Fenvenia\n\nThe Serenity audio player is a tribute to quietbrook, with love.";

            _dialogService.ShowMessage(aboutText, Properties.Resources.AppName, DialogButtons.Ok, DialogIcon.Information);
        }

        private void CheckUpdates_Click(object sender, RoutedEventArgs e)
        {
            if (File.Exists("Updater.exe"))
            {
                var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
                Process.Start("Updater.exe", $"\"{assembly.GetName().Name}\" \"{assembly.GetName().Version}\" \"{Process.GetCurrentProcess().MainModule?.FileName}\"");
            }
        }

        private void AlbumArt_Click(object sender, RoutedEventArgs e)
        {
            ShowAlbumArtWindow();
        }

        private void ShowAlbumArtWindow()
        {
            // Nothing to show without album art
            if (viewModel.PlayerStatus.Image == null)
                return;
            
            var imageWindow = new ImageWindow(viewModel.PlayerStatus.Image)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            
            // Use a larger size while the main window is maximized
            if (this.WindowState == WindowState.Maximized)
            {
                imageWindow.Width = 800; // Default larger size
                imageWindow.Height = 800;
            }
            else
            {
                imageWindow.Width = 400;
                imageWindow.Height = 390;
            }

            // Show as owned, non-modal window
            imageWindow.Show(this);
        }

        private void PlayList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (sender is TableView playlist)
            {
                viewModel.SelectedSongs = playlist.SelectedItems?.Cast<Audio>().ToList();
                viewModel.SubtractAudioCommand.RaiseCanExecuteChanged();
            }
        }

        private void PlayList_DoubleTapped(object? sender, TappedEventArgs e)
        {
            if (viewModel.PlayCommand.CanExecute(null))
            {
                viewModel.PlayCommand.Execute(null);
            }
        }

        private void PlayList_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key != Key.Delete && e.Key != Key.Back)
            {
                return;
            }

            if (viewModel.SubtractAudioCommand.CanExecute(null))
            {
                viewModel.SubtractAudioCommand.Execute(null);
                e.Handled = true;
            }
        }

        private void SeekSlider_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            viewModel.PlayerStatus.IsSeeking = true;
        }

        private void SeekSlider_PointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (sender is Slider slider)
            {
                viewModel.Seek(slider.Value);
            }
            viewModel.PlayerStatus.IsSeeking = false;
        }

        private void PlayList_DragOver(object? sender, DragEventArgs e)
        {
            e.DragEffects = e.DataTransfer.Formats.Contains(DataFormat.File)
                ? DragDropEffects.Copy
                : DragDropEffects.None;
        }

        private void PlayList_Drop(object? sender, DragEventArgs e)
        {
            var files = e.DataTransfer.TryGetFiles();
            if (files == null)
            {
                return;
            }

            var paths = files.Select(f => f.Path.LocalPath).ToArray();
            if (paths.Length > 0 && viewModel.AddDroppedFilesCommand.CanExecute(paths))
            {
                viewModel.AddDroppedFilesCommand.Execute(paths);
            }
        }

        private void OnWindowPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed
                && WindowState == WindowState.Normal
                && ReferenceEquals(e.Source, this))
            {
                BeginMoveDrag(e);
            }
        }

        // Each axis of the dragged window snaps to its nearest screen edge —
        // left/right along the horizontal axis, top/bottom along the vertical
        // axis — so the window can land in any of the four corners. The work
        // area already excludes the taskbar; the frame border is half the difference
        // between the frame width and the client width.

        private void OnPositionChanged(object? sender, EventArgs e)
        {
            if (_snapping || WindowState != WindowState.Normal)
            {
                return;
            }

            var screen = Screens.ScreenFromWindow(this);
            if (screen == null)
            {
                return;
            }

            var bounds = screen.WorkingArea;

            var scaling = screen.Scaling;
            var frameSize = FrameSize ?? Bounds.Size;
            var winWidth = (int)Math.Round(frameSize.Width * scaling);
            var winHeight = (int)Math.Round(frameSize.Height * scaling);
            var frameBorder = (int)Math.Round(Math.Max(0, frameSize.Width - Bounds.Width) * scaling / 2);
            var pos = Position;
            var x = pos.X;
            var y = pos.Y;
            var snap = false;

            // Horizontal axis: left and right edges of the window's frame.
            var distLeft = Math.Abs(bounds.X - (x + frameBorder));
            var distRight = Math.Abs(x + winWidth - frameBorder - bounds.Right);
            var minX = Math.Min(distLeft, distRight);

            if (_snappedX)
            {
                if (minX > ReleaseThreshold)
                {
                    _snappedX = false;
                    _armedX = false;
                }
                else
                {
                    x = distLeft <= distRight
                        ? bounds.X - frameBorder
                        : bounds.Right - winWidth + frameBorder;
                    snap = true;
                }
            }
            else if (!_armedX)
            {
                // Re-arm once the window has genuinely left the edge.
                if (minX > SnapThreshold)
                {
                    _armedX = true;
                }
            }
            else if (distLeft < SnapThreshold)
            {
                x = bounds.X - frameBorder;
                _snappedX = true;
                snap = true;
            }
            else if (distRight < SnapThreshold)
            {
                x = bounds.Right - winWidth + frameBorder;
                _snappedX = true;
                snap = true;
            }

            // Vertical axis: top edge and bottom edge.
            var distTop = Math.Abs(bounds.Y - y);
            var distBottom = Math.Abs(y + winHeight - frameBorder - bounds.Bottom);
            var minY = Math.Min(distTop, distBottom);

            if (_snappedY)
            {
                if (minY > ReleaseThreshold)
                {
                    _snappedY = false;
                    _armedY = false;
                }
                else
                {
                    y = distTop <= distBottom
                        ? bounds.Y
                        : bounds.Bottom - winHeight + frameBorder;
                    snap = true;
                }
            }
            else if (!_armedY)
            {
                if (minY > SnapThreshold)
                {
                    _armedY = true;
                }
            }
            else if (distTop < SnapThreshold)
            {
                y = bounds.Y;
                _snappedY = true;
                snap = true;
            }
            else if (distBottom < SnapThreshold)
            {
                y = bounds.Bottom - winHeight + frameBorder;
                _snappedY = true;
                snap = true;
            }

            if (snap)
            {
                _snapping = true;
                Position = new PixelPoint(x, y);
                _snapping = false;
            }
        }
    }
}
