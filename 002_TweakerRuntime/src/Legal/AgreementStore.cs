using System.Text.Json;

namespace Tweaker.Runtime.Legal;

/// <summary>Remembers which version of the licence agreement was accepted, and when, in a small JSON
/// file.</summary>
public sealed class AgreementStore(string path)
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>Versions are compared as text.</summary>
    public bool IsAccepted(string version) => Load()?.Version == version;

    public DateTimeOffset? AcceptedAt() => Load()?.AcceptedAt;

    /// <summary>Written through a temp file and one move. Throws IOException or
    /// UnauthorizedAccessException when the file cannot be written.</summary>
    public void Accept(string version)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(new Acceptance(version, DateTimeOffset.UtcNow), Options));
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>A missing or unreadable file means not accepted.</summary>
    private Acceptance? Load()
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<Acceptance>(File.ReadAllBytes(path), Options) : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private sealed record Acceptance(string Version, DateTimeOffset AcceptedAt);
}
