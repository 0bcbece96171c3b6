/*
 * Contract for the launcher's diagnostic log: its folder, plus info and error entries.
 */
namespace Serenity.Launcher.Services.Contracts;

/// <summary>The launcher's diagnostic log.</summary>
public interface ILogService
{
    string LogDirectory { get; }

    void Info(string message);

    void Error(string message, Exception? ex = null);
}
