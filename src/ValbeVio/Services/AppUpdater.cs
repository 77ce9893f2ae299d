/*
 * Checks a version file on an update server and, when asked, downloads a zip for this platform
 * plus a separate updater program, starts the updater and ends this process. CheckUpdate must run
 * first for the Latest properties to hold anything. It fetches the JSON, deserializes it, records
 * the published version and compares it with the running one. IsRunOnLocalServer chooses between
 * the localhost and remote addresses for every download. Network and parse failures are caught and
 * turned into false.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

#pragma warning disable CA1416
namespace Talrovel.Services;

internal class AppUpdater
{
    /// <summary>
    /// Because this is a const, switching servers needs a rebuild.
    /// </summary>
    private const bool IsRunOnLocalServer = false;

    private const string UpdateJsonPath_Local = "http://localhost/talrovel/update/update.json";
    private const string UpdateZipPath_Local = "http://localhost/talrovel/update/talrovel.zip";
    private const string UpdaterPath_Local = "http://localhost/talrovel/update/updater.exe";

    private const string UpdateJsonPath = "https://updates.example/product/talrovel/update/update.json";
    private const string UpdateZipPath_x64 = "https://updates.example/product/talrovel/update/talrovel_x64.zip";
    private const string UpdateZipPath_x86 = "https://updates.example/product/talrovel/update/talrovel_x86.zip";
    private const string UpdaterPath = "https://updates.example/product/talrovel/update/updater.exe";
    private const string VersionFilePath_SKLOG = "https://updates.example/product/sk-log/update/Version.txt";

    /// <summary>
    /// Where the update program is kept; App deletes its folder at start.
    /// </summary>
    public static string UpdateProgramPath => Path.Combine(App.LocalAppDataPath, "update", "updater.exe");

    /// <summary>
    /// CheckUpdate sets these whenever the JSON parses, newer or not. They keep 0 or their last
    /// values if the fetch or the parse fails.
    /// </summary>
    public static uint LatestMajorVersion { get; set; }
    public static uint LatestMinorVersion { get; set; }
    public static uint LatestReleaseVersion { get; set; }

    private static async Task<string?> GetVersionJsonString()
    {
        using var client = new HttpClient();

        try
        {
            return await client.GetStringAsync(IsRunOnLocalServer ? UpdateJsonPath_Local : UpdateJsonPath);
        }
        catch
        {
            // Any HTTP or network error becomes null, which CheckUpdate treats as no update.
            return null;
        }
    }

    private static UpdateJsonInfo? Deserialize(string jsonString)
    {
        try
        {
            // System.Text.Json matches property names case-sensitively by default, so the keys
            // must read MajorVersion, MinorVersion, ReleaseVersion and Hash exactly. Absent keys
            // leave 0 or an empty string, and a JSON literal null returns null.
            return JsonSerializer.Deserialize<UpdateJsonInfo>(jsonString);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns true only if A is strictly later, comparing major, then minor, then release. For
    /// example, 2.0.0 against 1.9.9 is true and 1.4.2 against 1.4.2 is false. 1.5.0 against 1.4.9
    /// is true because a larger minor skips the release check.
    /// </summary>
    private static bool IsVersionNewer(VersionInfo versionA, VersionInfo versionB)
    {
        if (versionA.Major <= versionB.Major)
        {
            if (versionA.Major < versionB.Major)
            {
                return false;
            }
            if (versionA.Minor <= versionB.Minor)
            {
                if (versionA.Minor < versionB.Minor)
                {
                    return false;
                }
                if (versionA.Release <= versionB.Release)
                {
                    return false;
                }
            }
        }
        return true;
    }

    public static async Task<bool> CheckUpdate(VersionInfo currentVersion)
    {
        string? jsonString = await GetVersionJsonString();

        if (jsonString is not null)
        {
            UpdateJsonInfo? info = Deserialize(jsonString);

            if (info is not null)
            {
                LatestMajorVersion = info.MajorVersion;
                LatestMinorVersion = info.MinorVersion;
                LatestReleaseVersion = info.ReleaseVersion;

                if (IsVersionNewer(new VersionInfo { Major = info.MajorVersion, Minor = info.MinorVersion, Release = info.ReleaseVersion }, currentVersion))
                {
                    return true;
                }
            }
        }

        return false;
    }

    public static async Task<bool> StartUpdater()
    {
        using var client = new HttpClient();
        string zipPath;

        // The localhost setting wins; otherwise the zip matches this process's bitness.
        if (IsRunOnLocalServer)
        {
            zipPath = UpdateZipPath_Local;
        }
        else if (Environment.Is64BitProcess)
        {
            zipPath = UpdateZipPath_x64;
        }
        else
        {
            zipPath = UpdateZipPath_x86;
        }

        try
        {
            using var stream = await client.GetStreamAsync(zipPath);

            if (stream is null)
            {
                return false;
            }

            // The zip and the updater are downloaded beside UpdateProgramPath, and the local copies are handed on.
            Directory.CreateDirectory(Path.GetDirectoryName(UpdateProgramPath)!);
            // Only the file name is kept from the zip's URL, so the local copy has the same name
            // inside the update folder.
            zipPath = Path.Combine(Path.GetDirectoryName(UpdateProgramPath)!, Path.GetFileName(zipPath));

            using (var fileStream = File.Create(zipPath))
            {
                await stream.CopyToAsync(fileStream);
            }
            using (var updaterStream = await client.GetStreamAsync(IsRunOnLocalServer ? UpdaterPath_Local : UpdaterPath))
            using (var updaterFile = File.Create(UpdateProgramPath))
            {
                await updaterStream.CopyToAsync(updaterFile);
            }

            var path = Environment.ProcessPath;
            // The updater receives two quoted arguments: first the local zip path, then this
            // executable's path.
            Process.Start(new ProcessStartInfo(UpdateProgramPath) { Arguments = $"\"{zipPath}\" \"{path}\"", UseShellExecute = false });

            // Environment.Exit ends the process with code 0 and does not return, so a caller never
            // sees true after the updater has started.
            Environment.Exit(0);

            return true;
        }
        catch
        {
            // Any failure while downloading, writing or starting returns false; files already
            // written stay in the update folder.
            return false;
        }
    }

    public struct VersionInfo
    {
        public uint Major { set; get; }
        public uint Minor { set; get; }
        public uint Release { set; get; }
    }

    /// <summary>
    /// This is the shape of the update JSON that Deserialize fills.
    /// </summary>
    public class UpdateJsonInfo
    {
        public uint MajorVersion { set; get; }
        public uint MinorVersion { set; get; }
        public uint ReleaseVersion { set; get; }
        public string Hash { set; get; } = string.Empty;
    }
}

#pragma warning restore CA1416
