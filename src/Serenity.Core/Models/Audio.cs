using System.ComponentModel;
using Avalonia.Media.Imaging;
using Serenity.Properties;

namespace Serenity.Models;

/// <summary>
/// Track model for binding. Every setter returns early on an equal value, so PropertyChanged fires
/// only on real changes.
/// </summary>
public class Audio : INotifyPropertyChanged, IDisposable
{
    private string albumArtist = string.Empty;
    private string albumName = string.Empty;
    private string filename = string.Empty;
    /// <summary>
    /// Nullable because Source falls back to Filename while this is unset or empty.
    /// </summary>
    private string? source;
    private string trackArtist = string.Empty;
    private string trackName = string.Empty;
    private TimeSpan duration;
    private bool hasPlayed;
    private bool isValid;
    private uint trackNumber;
    private Bitmap? image;
    private byte[]? rawImageData;

    /// <summary>
    /// Gets or sets the album artist.
    /// </summary>
    /// <value>The album artist.</value>
    public string AlbumArtist
    {
        get => albumArtist;

        set
        {
            if (albumArtist == value)
            {
                return;
            }

            albumArtist = value;
            NotifyPropertyChanged(nameof(AlbumArtist));
        }
    }

    /// <summary>
    /// Gets or sets the album name.
    /// </summary>
    /// <value>The name of the album.</value>
    public string AlbumName
    {
        get => albumName;

        set
        {
            if (albumName == value)
            {
                return;
            }

            albumName = value;
            NotifyPropertyChanged(nameof(AlbumName));
        }
    }

    /// <summary>
    /// Gets or sets the duration.
    /// </summary>
    /// <value>The duration.</value>
    public TimeSpan Duration
    {
        get => duration;

        set
        {
            if (duration == value)
            {
                return;
            }

            duration = value;
            NotifyPropertyChanged(nameof(Duration));
        }
    }

    /// <summary>
    /// Gets or sets the filename.
    /// </summary>
    /// <value>The filename.</value>
    public string Filename
    {
        get => filename;

        set
        {
            if (filename == value)
            {
                return;
            }

            filename = value;
            NotifyPropertyChanged(nameof(Filename));
        }
    }

    /// <summary>
    /// Gets or sets the source. If not specified, returns Filename
    /// </summary>
    /// <value>The source.</value>
    public string Source
    {
        // Setting Source to an empty string makes it follow Filename again. PlaybackQueue keys its
        // history by this value, and PlaylistService saves and sorts by it.
        get =>
            !string.IsNullOrEmpty(source)
                ? source
                : filename;

        set
        {
            // Compared with the stored field, not the fallback, so setting Source to the current
            // filename still stores the value and notifies.
            if (source == value)
            {
                return;
            }

            source = value;
            NotifyPropertyChanged(nameof(Source));
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether this <see cref="Audio" /> has been played.
    /// </summary>
    /// <value><c>true</c> if has played; otherwise, <c>false</c>.</value>
    public bool HasPlayed
    {
        // PlaybackQueue clears this when a no-repeat round completes, and it is persisted in the
        // default playlist.
        get => hasPlayed;

        set
        {
            if (hasPlayed == value)
            {
                return;
            }

            hasPlayed = value;
            NotifyPropertyChanged(nameof(HasPlayed));
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether this <see cref="Audio" /> is valid. It is directly
    /// invalidated when there is a problem reading tags from file or file is corrupt.
    /// </summary>
    /// <value><c>true</c> if is valid; otherwise, <c>false</c>.</value>
    public bool IsValid
    {
        // Only tracks with this set are written to the default playlist.
        get => isValid;

        set
        {
            if (isValid == value)
            {
                return;
            }

            isValid = value;
            NotifyPropertyChanged(nameof(IsValid));
        }
    }

    /// <summary>
    /// Gets or sets the name of the track artist.
    /// </summary>
    /// <value>The name of the track artist.</value>
    public string TrackArtist
    {
        get => trackArtist;

        set
        {
            if (trackArtist == value)
            {
                return;
            }

            trackArtist = value;
            NotifyPropertyChanged(nameof(TrackArtist));
        }
    }

    /// <summary>
    /// Gets or sets the name of the track.
    /// </summary>
    /// <value>The name of the track.</value>
    public string TrackName
    {
        get => trackName;

        set
        {
            if (trackName == value)
            {
                return;
            }

            trackName = value;
            NotifyPropertyChanged(nameof(TrackName));
        }
    }

    /// <summary>
    /// Gets or sets the track number.
    /// </summary>
    /// <value>The track number.</value>
    public uint TrackNumber
    {
        get => trackNumber;

        set
        {
            if (trackNumber == value)
            {
                return;
            }

            trackNumber = value;
            NotifyPropertyChanged(nameof(TrackNumber));
        }
    }

    /// <summary>
    /// Gets or sets the image.
    /// </summary>
    /// <value>The image.</value>
    public Bitmap? Image
    {
        get => image;

        set
        {
            // Reference comparison, so a new Bitmap always notifies.
            if (image == value)
            {
                return;
            }

            image = value;
            NotifyPropertyChanged(nameof(Image));
        }
    }

    /// <summary>
    /// Gets or sets the raw image data of audio file.
    /// </summary>
    /// <value>The raw image data.</value>
    public byte[]? RawImageData
    {
        get => rawImageData;

        set
        {
            // Arrays compare by reference, so a new array with identical bytes still notifies.
            if (rawImageData == value)
            {
                return;
            }

            rawImageData = value;
            NotifyPropertyChanged(nameof(RawImageData));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raised on the thread that set the property.
    /// </summary>
    protected void NotifyPropertyChanged(string propertyName) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Only drops the two references. No PropertyChanged is raised, so bindings keep showing the
    /// old image.
    /// </summary>
    public void Dispose()
    {
        image = null;
        rawImageData = null;
    }
}
