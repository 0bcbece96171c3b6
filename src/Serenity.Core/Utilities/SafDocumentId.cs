using System;

namespace Serenity.Utilities;

/// <summary>
/// Helpers for manipulating SAF (content://) document ids. These plain document ids
/// behave like regular filenames: the extension follows the last '.' when present,
/// otherwise it can simply be appended.
/// </summary>
public static class SafDocumentId
{
    /// <summary>
    /// Returns a document id with its extension replaced by the supplied one. The extension may be
    /// given with or without a leading dot. Any existing extension is removed first.
    /// </summary>
    /// <param name="documentId">The original document id.</param>
    /// <param name="extension">The new extension, with or without a leading dot.</param>
    /// <returns>The document id carrying the new extension.</returns>
    public static string ChangeExtension(string documentId, string extension)
    {
        string normalized = extension.StartsWith('.') ? extension : "." + extension;
        int dotIndex = documentId.LastIndexOf('.');
        int slashIndex = documentId.LastIndexOf('/');
        string baseName = dotIndex > slashIndex ? documentId.Substring(0, dotIndex) : documentId;
        return baseName + normalized;
    }
}
