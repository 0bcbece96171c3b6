using System.Security.Cryptography;
using System.Text;

namespace Serenity.Launcher.Infrastructure;

/// <summary>This PC as the licensing server's PC lock knows it: a hash, so the machine name never leaves it.</summary>
public static class PcIdentity
{
    /// <summary>Lowercase hex SHA-256 of the machine name.</summary>
    public static string Hash { get; } = Convert.ToHexStringLower(
        SHA256.HashData(Encoding.UTF8.GetBytes("serenity-pc:" + Environment.MachineName.ToUpperInvariant())));
}
