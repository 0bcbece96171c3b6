using Tmds.DBus.Protocol;

namespace Serenity.Services;

/// <summary>
/// Publishes the player on the D-Bus session bus as the MPRIS media player
/// org.mpris.MediaPlayer2.serenity, which the desktop's media controls (its media applet,
/// playerctl) read and drive: the playing song's title, artist and cover, the play state, and
/// Play, Pause, PlayPause and Stop. Next, Previous, Seek, SetPosition and OpenUri do nothing, as
/// CanGoNext, CanGoPrevious and CanSeek say. Where there is no session bus it stays silent.
/// </summary>
internal sealed class MprisMediaPlayer : IPathMethodHandler, IDisposable
{
    private const string RootInterface = "org.mpris.MediaPlayer2";
    private const string PlayerInterface = "org.mpris.MediaPlayer2.Player";
    private const string PropertiesInterface = "org.freedesktop.DBus.Properties";

    private readonly IAudioPlayer _player;
    private DBusConnection? _connection;
    // Held while the player is read or driven, so that none of it runs once Dispose has begun:
    // libvlc's player is disposed after this object.
    private readonly object _gate = new();
    private bool _disposed;
    private int _track;
    private string _title = "";
    private string _artist = "";
    private string? _artPath;
    private string? _coverFolder;
    private string _status = "Stopped";

    public MprisMediaPlayer(IAudioPlayer player)
    {
        _player = player;
        _ = ConnectAsync();
    }

    public string Path => "/org/mpris/MediaPlayer2";

    public bool HandlesChildPaths => false;

    private async Task ConnectAsync()
    {
        try
        {
            // Read here, not through DBusAddress.Session, which keeps the first value it read.
            var address = Environment.GetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS");
            if (string.IsNullOrEmpty(address))
            {
                return;
            }
            var connection = new DBusConnection(address);
            await connection.ConnectAsync();
            connection.AddMethodHandler(this);
            await connection.RequestNameAsync("org.mpris.MediaPlayer2.serenity");
            _connection = connection;
            if (_disposed)
            {
                connection.Dispose();
            }
        }
        catch
        {
            // No session bus, or the name is taken: the player plays on without it.
        }
    }

    /// <summary>A new track: its cover bytes go to a file in a temporary folder of this player.</summary>
    public void SetTrack(string title, string artist, byte[]? art)
    {
        if (_artPath != null)
        {
            File.Delete(_artPath);
            _artPath = null;
        }
        if (art != null)
        {
            _coverFolder ??= Directory.CreateTempSubdirectory("serenity-mpris-").FullName;
            _artPath = System.IO.Path.Combine(_coverFolder, $"cover{_track + 1}");
            File.WriteAllBytes(_artPath, art);
        }
        (_title, _artist) = (title, artist);
        _track++;
        SendChanged("Metadata");
    }

    /// <summary>Playing, Paused or Stopped, as libvlc reports it. Metadata goes along: its length is known once playing.</summary>
    public void SetStatus(string status)
    {
        _status = status;
        // Off libvlc's event thread, which the player's Duration must not be read on.
        Task.Run(() => SendChanged("PlaybackStatus", "Metadata"));
    }

    private Dictionary<string, VariantValue> Metadata()
    {
        var metadata = new Dictionary<string, VariantValue>();
        if (_track > 0)
        {
            metadata["mpris:trackid"] = new ObjectPath($"/org/mpris/MediaPlayer2/Track/{_track}");
            metadata["xesam:title"] = _title;
            metadata["xesam:artist"] = VariantValue.Array(new[] { _artist });
            metadata["mpris:length"] = (long)_player.Duration.TotalMicroseconds;
            if (_artPath != null)
            {
                metadata["mpris:artUrl"] = new Uri(_artPath).AbsoluteUri;
            }
        }
        return metadata;
    }

    private Dictionary<string, VariantValue>? Properties(string @interface) => @interface switch
    {
        RootInterface => new()
        {
            ["CanQuit"] = false,
            ["CanRaise"] = false,
            ["HasTrackList"] = false,
            ["Identity"] = "Serenity",
            ["SupportedUriSchemes"] = VariantValue.Array(Array.Empty<string>()),
            ["SupportedMimeTypes"] = VariantValue.Array(Array.Empty<string>()),
        },
        PlayerInterface => new()
        {
            ["PlaybackStatus"] = _status,
            ["Rate"] = 1.0,
            ["Metadata"] = new Dict<string, VariantValue>(Metadata()),
            ["Volume"] = 1.0,
            ["Position"] = (long)_player.Position.TotalMicroseconds,
            ["MinimumRate"] = 1.0,
            ["MaximumRate"] = 1.0,
            ["CanGoNext"] = false,
            ["CanGoPrevious"] = false,
            ["CanPlay"] = true,
            ["CanPause"] = true,
            ["CanSeek"] = false,
            ["CanControl"] = true,
        },
        _ => null,
    };

    private void SendChanged(params string[] names)
    {
        lock (_gate)
        {
            if (!_disposed && _connection is { } connection)
            {
                SendChanged(connection, names);
            }
        }
    }

    private void SendChanged(DBusConnection connection, string[] names)
    {
        var properties = Properties(PlayerInterface)!;
        using var writer = connection.GetMessageWriter();
        writer.WriteSignalHeader(null, Path, PropertiesInterface, "PropertiesChanged", "sa{sv}as");
        writer.WriteString(PlayerInterface);
        writer.WriteDictionary(names.Select(name => KeyValuePair.Create(name, properties[name])));
        writer.WriteArray(Array.Empty<string>());
        connection.TrySendMessage(writer.CreateMessage());
    }

    public ValueTask HandleMethodAsync(MethodContext context)
    {
        lock (_gate)
        {
            if (!_disposed)
            {
                Handle(context);
            }
        }
        return default;
    }

    private void Handle(MethodContext context)
    {
        var request = context.Request;
        switch (request.InterfaceAsString, request.MemberAsString)
        {
            case (PropertiesInterface, "Get"):
            {
                var reader = request.GetBodyReader();
                var properties = Properties(reader.ReadString());
                if (properties == null || !properties.TryGetValue(reader.ReadString(), out var value))
                {
                    context.ReplyError("org.freedesktop.DBus.Error.UnknownProperty", "No such property");
                    break;
                }
                using var writer = context.CreateReplyWriter("v");
                writer.WriteVariant(value);
                context.Reply(writer.CreateMessage());
                break;
            }
            case (PropertiesInterface, "GetAll"):
            {
                var properties = Properties(request.GetBodyReader().ReadString()) ?? new();
                using var writer = context.CreateReplyWriter("a{sv}");
                writer.WriteDictionary(properties);
                context.Reply(writer.CreateMessage());
                break;
            }
            case (PlayerInterface, "Play"):
                _player.Play();
                break;
            case (PlayerInterface, "Pause"):
                _player.Pause();
                break;
            case (PlayerInterface, "PlayPause"):
                if (_player.IsPlaying)
                {
                    _player.Pause();
                }
                else
                {
                    _player.Play();
                }
                break;
            case (PlayerInterface, "Stop"):
                _player.Stop();
                break;
            case (PlayerInterface, "Next" or "Previous" or "Seek" or "SetPosition" or "OpenUri"):
            case (RootInterface, "Raise" or "Quit"):
                break;
            default:
                context.ReplyUnknownMethodError();
                break;
        }
        if (!context.ReplySent && !context.NoReplyExpected)
        {
            using var writer = context.CreateReplyWriter(null);
            context.Reply(writer.CreateMessage());
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
        }
        _connection?.Dispose();
        if (_coverFolder != null)
        {
            Directory.Delete(_coverFolder, true);
        }
    }
}
