using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Serenity.Utilities;

public class SettingsFile
{
    private string settingsFile;

    public SettingsFile()
        : this("settings.ini")
    {
    }

    public SettingsFile(string settingsFile)
    {
        this.settingsFile = settingsFile;
        
        if (!File.Exists(settingsFile))
        {
            using (File.Create(settingsFile))
            {
            }
        }
    }

    public T ReadSetting<T>(string section, string setting, T defaultValue)
    {
        section = $"[{section}]";
        string[] settings = File.ReadLines(this.settingsFile).ToArray();

        List<string> sectionBlock = this.ExtractSectionBlock(section, settings);

        return this.ReadValue(sectionBlock, setting, defaultValue);
    }

    public void WriteSetting<T>(string section, string setting, T value)
    {
        section = $"[{section}]";

        string[] settings = File.ReadLines(this.settingsFile).ToArray();

        List<string> sectionBlock = this.ExtractSectionBlock(section, settings);

        List<string> newSectionBlock = this.WriteValue(sectionBlock, section, setting, value);

        string[] newSettings = this.UpdateSettings(settings, newSectionBlock, sectionBlock.Count);

        File.WriteAllLines(this.settingsFile, newSettings);
    }

    private List<string> ExtractSectionBlock(string section, string[] settings)
    {
        var sectionBlock = new List<string>();
        bool blockStarted = false;

        for (int i = 0; i < settings.Length; i++)
        {
            if (settings[i] == section || blockStarted)
            {
                if (settings[i] != section &&
                    settings[i].StartsWith("[") &&
                    settings[i].EndsWith("]"))
                {
                    break;
                }

                blockStarted = true;
                sectionBlock.Add(settings[i]);
            }
        }

        return sectionBlock;
    }

    private T ReadValue<T>(List<string> sectionBlock, string setting, T defaultValue)
    {
        string? value = null;
        foreach (string line in sectionBlock)
        {
            if (KeyOf(line) == setting)
            {
                value = line.Substring(line.IndexOf('=') + 1);
            }
        }

        if (string.IsNullOrWhiteSpace(value))
        {
            return defaultValue;
        }

        try
        {
            return (T)Convert.ChangeType(value, typeof(T));
        }
        catch (FormatException)
        {
            return defaultValue;
        }
    }

    private static string? KeyOf(string line)
    {
        if (line.StartsWith("[") && line.EndsWith("]"))
        {
            return null;
        }
        int separator = line.IndexOf('=');
        return separator >= 0 ? line.Substring(0, separator) : null;
    }

    private string[] UpdateSettings(string[] settings, List<string> newSectionBlock, int blockSizeToRemove)
    {
        var newSettings = settings.ToList();
        int startIndex = 0;
        bool blockStarted = false;

        for (int i = 0; i < newSettings.Count; i++)
        {
            if (newSettings[i] == newSectionBlock[0] || blockStarted)
            {
                if (newSettings[i] == newSectionBlock[0])
                {
                    startIndex = i;
                }

                blockStarted = true;
                if (newSettings[i] != newSectionBlock[0] &&
                    newSettings[i].StartsWith("[") &&
                    newSettings[i].EndsWith("]"))
                {
                    break;
                }
            }
        }

        if (blockStarted)
        {
            newSettings.RemoveRange(startIndex, blockSizeToRemove);
        }
        newSettings.InsertRange(startIndex, newSectionBlock);

        return newSettings.ToArray();
    }

    private List<string> WriteValue<T>(List<string> sectionBlock, string section, string setting, T value)
    {
        // Work on an independent copy of the block so the caller's list isn't mutated.
        var newSectionBlock = new List<string>(sectionBlock.ToArray());

        if (sectionBlock.Count == 0)
        {
            newSectionBlock.Add(section);
            newSectionBlock.Add($"{setting}={value}");

            return newSectionBlock;
        }

        if (!sectionBlock.Any(x => KeyOf(x) == setting))
        {
            newSectionBlock.Add($"{setting}={value}");
        }
        else
        {
            for (int i = 0; i < sectionBlock.Count; i++)
            {
                if (KeyOf(sectionBlock[i]) == setting)
                {
                    newSectionBlock[i] = $"{setting}={value}";
                }
            }
        }

        return newSectionBlock;
    }
}
