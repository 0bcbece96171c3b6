namespace Serenity.Services;

public interface IFileAssociationService
{
    bool IsSupported { get; }

    /// <summary>Makes the player open the supported audio files; false when that failed.</summary>
    bool RegisterAudioFiles();
}
