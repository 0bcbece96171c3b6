using Avalonia.Controls;

namespace Serenity.Services;

/// <summary>
/// Keeps window position and size between runs.
/// </summary>
public interface IWindowStateService
{
    void Load(Window window);

    void Save(Window window);

    /// <summary>Applies the state saved under the section; false when none was saved.</summary>
    bool TryLoad(Window window, string section);

    void Save(Window window, string section);
}
