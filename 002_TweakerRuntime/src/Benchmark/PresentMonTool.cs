/*
 * Finds a PresentMon executable that passes an Authenticode check for the expected signer, or
 * fetches the latest x64 console build from the project's release feed. Find tries the configured
 * path, then the tools folder with the newest file first, and returns the first copy that
 * verifies. A download goes to a .download file, is verified, and only then gets its final name.
 * One shared static HttpClient, with a user agent and a five-minute timeout, serves every request.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Tweaker.Windows;

namespace Tweaker.Runtime.Benchmark;

/// <summary>A PresentMon executable whose signature checked out.</summary>
public sealed record PresentMonLocation(string Path, string Signer);

/// <summary>Finds Intel PresentMon, or downloads the console build from its GitHub releases. Only a copy signed by Intel is used.</summary>
public static partial class PresentMonTool
{
    public const string Signer = "Intel Corporation";
    private const string LatestRelease = "https://api.github.com/repos/GameTechDev/PresentMon/releases/latest";
    private static readonly HttpClient Http = CreateClient();

    /// <summary>The configured path first, then the newest copy in the tools folder; null when none is signed by Intel.</summary>
    public static PresentMonLocation? Find(string configuredPath, string toolsDir)
    {
        var candidates = new List<string>();
        // Quotes around a pasted path are stripped.
        if (!string.IsNullOrWhiteSpace(configuredPath)) candidates.Add(configuredPath.Trim().Trim('"'));
        if (Directory.Exists(toolsDir))
            candidates.AddRange(Directory.EnumerateFiles(toolsDir, "PresentMon*.exe").OrderByDescending(File.GetLastWriteTimeUtc));
        foreach (var path in candidates.Where(File.Exists))
        {
            // The verified handle is only a check and is disposed at once; the error text is not
            // used here.
            using var verified = Authenticode.OpenVerified(path, Signer, out _);
            if (verified is not null) return new(Path.GetFullPath(path), Signer);
        }
        return null;
    }

    /// <summary>Downloads the latest console release into the tools folder. A file without Intel's signature is deleted and the call throws.</summary>
    public static async Task<PresentMonLocation> DownloadLatestAsync(string toolsDir, IProgress<string> progress, CancellationToken ct)
    {
        progress.Report("Looking up the latest PresentMon release");
        using var release = JsonDocument.Parse(await Http.GetStringAsync(LatestRelease, ct));
        // Picks the first asset whose name is PresentMon-, digits and dots, then -x64.exe,
        // ignoring case.
        var asset = release.RootElement.GetProperty("assets").EnumerateArray()
            .Select(a => (Name: a.GetProperty("name").GetString() ?? "", Url: a.GetProperty("browser_download_url").GetString() ?? ""))
            .FirstOrDefault(a => ConsoleBuild().IsMatch(a.Name));
        if (asset.Name.Length == 0)
            throw new InvalidOperationException("The latest PresentMon release has no console build for x64.");

        Directory.CreateDirectory(toolsDir);
        var target = Path.Combine(toolsDir, asset.Name);
        var partial = target + ".download";
        // Only the headers are awaited, so the body streams into the file instead of being
        // buffered in memory.
        using (var response = await Http.GetAsync(asset.Url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength;
            await using var source = await response.Content.ReadAsStreamAsync(ct);
            await using var file = File.Create(partial);
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, ct)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), ct);
                done += read;
                // A percentage when the length is known (40960 of 81920 bytes gives 50 %),
                // otherwise the kilobytes received so far.
                progress.Report(total is > 0
                    ? $"Downloading {asset.Name}: {100 * done / total.Value} %"
                    : $"Downloading {asset.Name}: {done / 1024} KB");
            }
        }

        progress.Report("Checking the signature");
        // The using blocks above have closed the partial file before it is checked; a failed check
        // deletes it and nothing is moved.
        using (var verified = Authenticode.OpenVerified(partial, Signer, out var error))
        {
            if (verified is null)
            {
                File.Delete(partial);
                throw new InvalidOperationException($"The downloaded file was deleted because it is not signed by {Signer}: {error}");
            }
        }
        // An older file with the same name is replaced only after verification.
        File.Move(partial, target, overwrite: true);
        return new(target, Signer);
    }

    private static HttpClient CreateClient()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        // GitHub's API refuses requests without a user agent.
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Tweaker");
        return http;
    }

    [GeneratedRegex(@"^PresentMon-[\d.]+-x64\.exe$", RegexOptions.IgnoreCase)]
    private static partial Regex ConsoleBuild();
}
