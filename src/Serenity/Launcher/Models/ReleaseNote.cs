using System;
using System.Collections.Generic;

namespace Serenity.Launcher.Models;

/// <summary>One release in the changelog: its version, day, headline and the changes it brought.</summary>
public sealed record ReleaseNote(string Version, DateTimeOffset Date, string Title, IReadOnlyList<string> Changes);
