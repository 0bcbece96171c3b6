/*
 * Drives the main window as the program builds it: each test composes services with
 * Support.ProgramServices and opens the window with Open. The two persistence tests close the
 * window and dispose the provider, then build a fresh provider against the same XDG_DATA_HOME, so
 * anything seen in the second window must have been saved and read back. The other tests raise
 * Click events directly on controls found in the visual or logical tree, then inspect the owned
 * windows or the process that result. The updater test swaps the working folder for one holding a
 * recording shell script and restores it afterward.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Serenity.Models;
using Serenity.ViewModels;
using Serenity.Views;

namespace Serenity.Tests;

/// <summary>The main window as Program and App compose it, on Avalonia's headless platform.</summary>
public class MainWindowTests
{
    [Fact]
    public void MainWindowShowsThePlaylistOfTheLastRunWithTheLastPlayedSongSelected()
    {
        var data = Support.TempFolder();
        using var user = new Support.Environment(("XDG_DATA_HOME", data), ("SERENITY_VLC_AOUT", "adummy"));
        var second = Support.Wav(Path.Combine(data, "Artist - Second.wav"), 4);
        // A song of the same name in another folder: the playlist shows the two in the order they came.
        var sameName = Support.Wav(Path.Combine(Directory.CreateDirectory(Path.Combine(data, "b")).FullName, "Artist - First.wav"), 4);
        var first = Support.Wav(Path.Combine(data, "Artist - First.wav"), 4);

        Support.OnUi(async () =>
        {
            using (var services = Support.ProgramServices())
            {
                var (window, vm) = Open(services);
                // The list orders the three as the restored assertion shows: both Artist - First
                // songs in arrival order, then Artist - Second. So index 2 is the Second song, and
                // playing it makes it the last played song that the next run selects.
                await vm.AddDroppedFilesAsync([second, sameName, first]);
                vm.SelectedSong = vm.FilteredPlayList[2];
                vm.PlayCommand.Execute(null);
                window.Close();
            }

            using var again = Support.ProgramServices();
            var (restored, reloaded) = Open(again);
            // Waits up to 5 s for the restored playlist's titles to appear in the visual tree
            // before checking order and selection.
            await Support.Until(() => Titles(restored).Contains("Artist - Second"));
            Assert.Equal([sameName, first, second], reloaded.FilteredPlayList.Select(audio => audio.Source));
            // The selection is read from the table control itself rather than from the view model,
            // so this checks what the window actually displays.
            var selected = restored.FindControl<TableView>("PlaylistTable")!.SelectedItem as Audio;
            Assert.Equal(second, selected?.Source);
            // HasPlayed survives the restart along with the selection.
            Assert.True(selected!.HasPlayed);
            restored.Close();
        });
    }

    [Fact]
    public void MainWindowOpensWhereAndAsLargeAsItWasClosed()
    {
        using var user = new Support.Environment(("XDG_DATA_HOME", Support.TempFolder()), ("SERENITY_VLC_AOUT", "adummy"));
        Support.OnUi(() =>
        {
            using (var services = Support.ProgramServices())
            {
                var window = services.GetRequiredService<MainWindow>();
                window.Width = 700;
                window.Height = 800;
                window.Show();
                // Position is set after Show and the size before it; both must come back on the
                // window built by the second provider.
                window.Position = new PixelPoint(140, 150);
                window.Close();
            }

            using var again = Support.ProgramServices();
            var (restored, _) = Open(again);
            Assert.Equal(new PixelPoint(140, 150), restored.Position);
            Assert.Equal((700, 800), (restored.Width, restored.Height));
            restored.Close();
            // OnUi takes a Func<Task>, so this synchronous body returns a completed task.
            return Task.CompletedTask;
        });
    }

    [Fact]
    public void AlbumArtOpensTheImageWindowWithTheSongsEmbeddedPicture()
    {
        var data = Support.TempFolder();
        using var user = new Support.Environment(("XDG_DATA_HOME", data), ("SERENITY_VLC_AOUT", "adummy"));
        var song = Support.Wav(Path.Combine(data, "Artist - Cover.wav"), 4);
        // A 3x2 red PNG.
        var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAMAAAACCAIAAAASFvFNAAAAEElEQVR4nGP4z8AAQQxwFgBB0gX7h/C5SAAAAABJRU5ErkJggg==");
        using (var tags = TagLib.File.Create(song))
        {
            // Embeds the PNG as the file's only picture through TagLib; the player must read it
            // back unchanged as RawImageData.
            tags.Tag.Pictures = [new TagLib.Picture(new TagLib.ByteVector(png))];
            tags.Save();
        }

        Support.OnUi(async () =>
        {
            using var services = Support.ProgramServices();
            var (window, vm) = Open(services);
            await vm.AddDroppedFilesAsync([song]);
            vm.PlayCommand.Execute(null);
            Assert.Equal(png, vm.PlayerStatus.CurrentSong!.RawImageData);

            // The album-art button is the single Button with the AlbumArt style class; raising
            // Click on it stands in for a mouse click.
            window.GetVisualDescendants().OfType<Button>().Single(b => b.Classes.Contains("AlbumArt"))
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            var shown = Assert.IsType<ImageWindow>(Assert.Single(window.OwnedWindows));
            // Assert.Same checks object identity: the image window shows the very bitmap held in
            // PlayerStatus.Image, which in turn is the current song's Image.
            Assert.Same(vm.PlayerStatus.Image, shown.GetVisualDescendants().OfType<Image>().Single().Source);
            Assert.Same(vm.PlayerStatus.CurrentSong.Image, vm.PlayerStatus.Image);
            shown.Close();
            window.Close();
        });
    }

    [Fact]
    public void CheckForUpdatesStartsTheUpdaterInTheWorkingFolderWithTheProgramsNameVersionAndPath()
    {
        var folder = Support.TempFolder();
        using var user = new Support.Environment(("XDG_DATA_HOME", folder), ("SERENITY_VLC_AOUT", "adummy"));
        // A recording stand-in for the updater: it writes its arguments, one a line.
        File.WriteAllText(Path.Combine(folder, "Updater.exe"), "#!/bin/sh\nprintf '%s\\n' \"$@\" > args.tmp && mv args.tmp args\n");
        File.SetUnixFileMode(Path.Combine(folder, "Updater.exe"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var workingFolder = Directory.GetCurrentDirectory();
        // The working folder is process-wide, so it is switched to the folder holding Updater.exe
        // and put back in finally even when the test fails.
        Directory.SetCurrentDirectory(folder);
        try
        {
            Support.OnUi(async () =>
            {
                using var services = Support.ProgramServices();
                var (window, _) = Open(services);
                // The menu item is matched by its header text, the same resource string that the
                // menu shows.
                window.GetLogicalDescendants().OfType<MenuItem>().Single(item => (string?)item.Header == Properties.Resources.CheckUpdates)
                    .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                await Support.Until(() => File.Exists(Path.Combine(folder, "args")));
                window.Close();
            });
        }
        finally
        {
            Directory.SetCurrentDirectory(workingFolder);
        }

        // The expected arguments, one per line: the entry assembly's name (or App's assembly when
        // there is no entry assembly), its version, and this process's path.
        var program = (Assembly.GetEntryAssembly() ?? typeof(App).Assembly).GetName();
        Assert.Equal(new[] { program.Name, program.Version!.ToString(), Environment.ProcessPath },
            File.ReadAllLines(Path.Combine(folder, "args")));
    }

    /// <summary>
    /// Resolves the window from the given provider, shows it, and returns it together with the
    /// MainViewModel set as its DataContext.
    /// </summary>
    private static (MainWindow, MainViewModel) Open(ServiceProvider services)
    {
        var window = services.GetRequiredService<MainWindow>();
        window.Show();
        return (window, (MainViewModel)window.DataContext!);
    }

    /// <summary>
    /// Texts of every TextBlock in the window, null ones included.
    /// </summary>
    private static List<string?> Titles(Window window) =>
        window.GetVisualDescendants().OfType<TextBlock>().Select(text => text.Text).ToList();
}
