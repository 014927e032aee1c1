using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using BranoMex.Models;
using Newtonsoft.Json;

namespace BranoMex.Services;

/// <summary>
/// Finds, downloads and starts an update. The manifest at the update URL is a JSON object:
/// <c>{"version":"1.5.0","sizeBytes":123,"notes":"...","url":"https://.../BranoMex-1.5.0.zip","sha256":"..."}</c>;
/// the package is a zip of the new version's folder with BranoMex.exe at its root.
/// </summary>
public sealed class UpdateService
{
    /// <summary>
    /// First argument of a start as the applier: then the install folder, the previous process's ID
    /// and the flags to relaunch with.
    /// </summary>
    public const string ApplyUpdateArg = "--apply-update";

    private static readonly HttpClient Http = new();

    private readonly string _updateUrl;

    /// <summary>
    /// Downloads and unpacked packages live here until the next run's CleanStaleStaging.
    /// </summary>
    private static string StagingDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BranoMex", "update");

    /// <summary>
    /// An available version as the manifest describes it.
    /// </summary>
    /// <param name="Version">Major.Minor.Build of the new version.</param>
    /// <param name="SizeBytes">Package size, for the prompt and as a fallback for progress.</param>
    /// <param name="Notes">Release notes; empty when the manifest has none.</param>
    /// <param name="PackageUrl">Where the zip is downloaded from.</param>
    /// <param name="Sha256">Hex SHA-256 of the zip.</param>
    public sealed record UpdateInfo(Version Version, long SizeBytes, string Notes, string PackageUrl, string Sha256);

    private sealed class Manifest
    {
        [JsonProperty("version")]
        public string? Version { get; set; }

        [JsonProperty("sizeBytes")]
        public long SizeBytes { get; set; }

        [JsonProperty("notes")]
        public string? Notes { get; set; }

        [JsonProperty("url")]
        public string? Url { get; set; }

        [JsonProperty("sha256")]
        public string? Sha256 { get; set; }
    }

    /// <summary>
    /// Creates a service that reads the manifest at updateUrl.
    /// </summary>
    public UpdateService(string updateUrl)
    {
        _updateUrl = updateUrl;
    }

    /// <summary>
    /// Returns the manifest's version when it is newer than AppVersion.Current, and null when it
    /// is not, when the manifest is malformed or when the request fails.
    /// </summary>
    public async Task<UpdateInfo?> CheckAsync(CancellationToken ct)
    {
        try
        {
            var manifest = JsonConvert.DeserializeObject<Manifest>(await Http.GetStringAsync(_updateUrl, ct));
            if (manifest == null || !Version.TryParse(manifest.Version, out var parsed)
                || string.IsNullOrEmpty(manifest.Url) || string.IsNullOrEmpty(manifest.Sha256))
            {
                UpdateApplier.Log("update manifest is malformed");
                return null;
            }
            // Compared as Major.Minor.Build, like AppVersion.Current: "1.4.2.0" is not newer than 1.4.2.
            var version = new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0));
            if (version <= Version.Parse(AppVersion.Current))
            {
                return null;
            }
            return new UpdateInfo(version, manifest.SizeBytes, manifest.Notes ?? string.Empty, manifest.Url, manifest.Sha256);
        }
        catch (Exception ex)
        {
            UpdateApplier.Log("update check failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Downloads the package into the staging folder, reporting whole percents, and returns its
    /// path once its SHA-256 matches; null, with no file left, when the download fails or the
    /// hash differs.
    /// </summary>
    public async Task<string?> DownloadAsync(UpdateInfo info, IProgress<int> percent, CancellationToken ct)
    {
        var path = Path.Combine(StagingDir, $"BranoMex-{info.Version.ToString(3)}.zip");
        try
        {
            Directory.CreateDirectory(StagingDir);
            using var response = await Http.GetAsync(info.PackageUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            long total = response.Content.Headers.ContentLength ?? info.SizeBytes;
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var input = await response.Content.ReadAsStreamAsync(ct))
            await using (var output = File.Create(path))
            {
                var buffer = new byte[81920];
                long done = 0;
                int read, reported = -1;
                while ((read = await input.ReadAsync(buffer, ct)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    sha.AppendData(buffer, 0, read);
                    done += read;
                    // Without a known size no percent is reported.
                    int p = total > 0 ? (int)Math.Min(100, done * 100 / total) : -1;
                    if (p > reported)
                    {
                        reported = p;
                        percent.Report(p);
                    }
                }
            }
            if (!Convert.ToHexString(sha.GetHashAndReset()).Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                UpdateApplier.Log($"{info.Version} package hash mismatch; discarded");
                File.Delete(path);
                return null;
            }
            return path;
        }
        catch (Exception ex)
        {
            UpdateApplier.Log("update download failed: " + ex.Message);
            try
            {
                File.Delete(path);
            }
            catch
            {
            }
            return null;
        }
    }

    /// <summary>
    /// Unpacks the package beside it in the staging folder and starts its BranoMex.exe as the
    /// applier for installDir, with this process's ID and --tray when the window is hidden.
    /// True when the applier started; the caller then exits so the copy can proceed.
    /// </summary>
    public static bool LaunchApplier(string package, string installDir, bool hidden)
    {
        try
        {
            var folder = Path.Combine(Path.GetDirectoryName(package)!, Path.GetFileNameWithoutExtension(package));
            ZipFile.ExtractToDirectory(package, folder, overwriteFiles: true);
            var startInfo = new ProcessStartInfo(Path.Combine(folder, "BranoMex.exe")) { UseShellExecute = false, WorkingDirectory = folder };
            startInfo.ArgumentList.Add(ApplyUpdateArg);
            startInfo.ArgumentList.Add(installDir);
            startInfo.ArgumentList.Add(Environment.ProcessId.ToString());
            if (hidden)
                startInfo.ArgumentList.Add("--tray");
            using var process = Process.Start(startInfo);
            UpdateApplier.Log($"started the applier from {folder}");
            return process != null;
        }
        catch (Exception ex)
        {
            UpdateApplier.Log("could not start the applier: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Removes the staging folder left by earlier runs. A file still locked, such as the exe of an
    /// applier that has not quite exited, is left for the next run.
    /// </summary>
    public static void CleanStaleStaging()
    {
        try
        {
            if (Directory.Exists(StagingDir))
                Directory.Delete(StagingDir, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            UpdateApplier.Log("stale update staging not removed: " + ex.Message);
        }
    }
}
