using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace DorroBex.App.Services;

/// <summary>The newest release as the feed describes it: its version tag and installer URL.</summary>
public sealed record UpdateInfo(string Version, string Url);

/// <summary>
/// Reads the release feed named by "UpdateFeedUrl" in the appsettings.json beside the exe. The
/// feed answers one JSON object, e.g. { "version": "v1.2.0", "url": "https://…/setup.exe" }.
/// An empty or unreadable setting or feed throws.
/// </summary>
public static class UpdateService
{
    private static readonly HttpClient Http = new();

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
    };

    /// <summary>Null when the feed's release is not newer than the running version.</summary>
    public static async Task<UpdateInfo?> CheckAsync(CancellationToken ct)
    {
        var info = await Http.GetFromJsonAsync<UpdateInfo>(FeedUri(), Json, ct)
            ?? throw new InvalidDataException("The release feed is empty.");
        var latest = Version.Parse(info.Version.TrimStart('v', 'V'));
        return latest > typeof(UpdateService).Assembly.GetName().Version ? info : null;
    }

    /// <summary>Saves the installer to the user's Downloads folder; progress is a fraction 0–1.</summary>
    public static async Task<string> DownloadAsync(UpdateInfo info, IProgress<double> progress, CancellationToken ct)
    {
        var uri = Address(info.Url);
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, Path.GetFileName(uri.LocalPath));

        using var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength ?? 0;
        await using var source = await response.Content.ReadAsStreamAsync(ct);
        await using var target = File.Create(path);
        var buffer = new byte[81920];
        long done = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, ct)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), ct);
            done += read;
            if (total > 0) progress.Report((double)done / total);
        }
        return path;
    }

    public static void RevealInExplorer(string path) =>
        Process.Start("explorer.exe", $"/select,\"{path}\"");

    private static Uri FeedUri()
    {
        using var settings = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));
        return Address(settings.RootElement.GetProperty("UpdateFeedUrl").GetString());
    }

    private static Uri Address(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
            ? uri
            : throw new InvalidOperationException($"Not an address: '{url}'.");
}
