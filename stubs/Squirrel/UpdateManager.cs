/*
 * Stand-in for Squirrel's UpdateManager, a small working updater. The feed (a folder or an http(s)
 * URL) holds a RELEASES list and the packages it names. Packages are downloaded into
 * %LOCALAPPDATA%/<app>/packages and checked against their SHA1; applying a release installs nothing
 * into the system, it records the release in that folder's own RELEASES list, which is what the
 * next check takes as the installed version (before any apply: the entry assembly's version).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace Squirrel
{
    public class UpdateManager : IDisposable
    {
        private readonly string _feed;
        private readonly string _appName;
        private readonly string _packagesDirectory;
        private readonly HttpClient _http = new HttpClient();

        public UpdateManager(string urlOrPath)
        {
            _feed = urlOrPath.TrimEnd('/', '\\');
            _appName = Assembly.GetEntryAssembly()?.GetName().Name ?? "App";
            _packagesDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), _appName, "packages");
        }

        private bool IsHttp => _feed.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || _feed.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

        private string LocalReleasesFile => Path.Combine(_packagesDirectory, "RELEASES");

        public async Task<UpdateInfo> CheckForUpdate(bool ignoreDeltaUpdates = false, Action<int> progress = null)
        {
            progress?.Invoke(0);
            var text = IsHttp
                ? await _http.GetStringAsync(_feed + "/RELEASES").ConfigureAwait(false)
                : File.ReadAllText(Path.Combine(_feed, "RELEASES"));
            var remote = ParseReleases(text);
            var future = remote.Where(r => !r.IsDelta).OrderBy(r => r.Version).LastOrDefault()
                ?? throw new InvalidOperationException("The remote RELEASES list names no full package.");

            var current = File.Exists(LocalReleasesFile)
                ? ParseReleases(File.ReadAllText(LocalReleasesFile)).OrderBy(r => r.Version).LastOrDefault()
                : InstalledFromEntryAssembly();

            var toApply = new List<ReleaseEntry>();
            if (current == null || current.Version < future.Version)
            {
                // Deltas are used only when they lead from the installed version right up to the
                // newest one; otherwise the newest full package is taken.
                var deltas = remote.Where(r => r.IsDelta && current != null && current.Version < r.Version && !(future.Version < r.Version))
                    .OrderBy(r => r.Version).ToList();
                toApply = !ignoreDeltaUpdates && deltas.Count > 0 && deltas.Last().Version.CompareTo(future.Version) == 0
                    ? deltas
                    : new List<ReleaseEntry> { future };
            }

            progress?.Invoke(100);
            return new UpdateInfo(current, future, toApply);
        }

        public async Task DownloadReleases(IEnumerable<ReleaseEntry> releasesToDownload, Action<int> progress = null)
        {
            var releases = releasesToDownload.ToList();
            Directory.CreateDirectory(_packagesDirectory);
            for (var i = 0; i < releases.Count; i++)
            {
                progress?.Invoke(i * 100 / releases.Count);
                var target = Path.Combine(_packagesDirectory, releases[i].Filename);
                if (IsHttp)
                {
                    using (var response = await _http.GetAsync(_feed + "/" + releases[i].Filename).ConfigureAwait(false))
                    using (var file = File.Create(target))
                    {
                        response.EnsureSuccessStatusCode();
                        await response.Content.CopyToAsync(file).ConfigureAwait(false);
                    }
                }
                else
                {
                    File.Copy(Path.Combine(_feed, releases[i].Filename), target, true);
                }

                if (!string.Equals(Sha1Of(target), releases[i].SHA1, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(target);
                    throw new InvalidDataException($"{releases[i].Filename} does not match its SHA1 in RELEASES.");
                }
            }

            progress?.Invoke(100);
        }

        /// <summary>
        /// Checks that every package is downloaded intact, records the newest release as installed
        /// and returns its version.
        /// </summary>
        public Task<string> ApplyReleases(UpdateInfo updateInfo, Action<int> progress = null)
        {
            return Task.Run(() =>
            {
                var releases = updateInfo.ReleasesToApply;
                for (var i = 0; i < releases.Count; i++)
                {
                    progress?.Invoke(i * 100 / releases.Count);
                    var path = Path.Combine(_packagesDirectory, releases[i].Filename);
                    if (!File.Exists(path) || !string.Equals(Sha1Of(path), releases[i].SHA1, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new FileNotFoundException($"{releases[i].Filename} is missing or damaged; download it first.", path);
                    }
                }

                if (releases.Count > 0)
                {
                    File.AppendAllText(LocalReleasesFile, updateInfo.FutureReleaseEntry.EntryAsString + Environment.NewLine);
                }

                progress?.Invoke(100);
                return updateInfo.FutureReleaseEntry.Version.ToString();
            });
        }

        /// <summary>Downloads and applies the newest full package, whatever is installed.</summary>
        public async Task FullInstall(bool silentInstall = false, Action<int> progress = null)
        {
            var info = await CheckForUpdate(true).ConfigureAwait(false);
            var full = new UpdateInfo(info.CurrentlyInstalledVersion, info.FutureReleaseEntry, new List<ReleaseEntry> { info.FutureReleaseEntry });
            await DownloadReleases(full.ReleasesToApply, p => progress?.Invoke(p / 2)).ConfigureAwait(false);
            await ApplyReleases(full, p => progress?.Invoke(50 + p / 2)).ConfigureAwait(false);
        }

        public void Dispose()
        {
            _http.Dispose();
        }

        private static List<ReleaseEntry> ParseReleases(string text)
        {
            return text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(line => line.Trim().Length > 0)
                .Select(ReleaseEntry.ParseReleaseEntry)
                .ToList();
        }

        private ReleaseEntry InstalledFromEntryAssembly()
        {
            var version = Assembly.GetEntryAssembly()?.GetName().Version;
            return version == null ? null : new ReleaseEntry("", $"{_appName}-{new SemanticVersion(version)}-full.nupkg", 0);
        }

        private static string Sha1Of(string path)
        {
            using (var sha1 = SHA1.Create())
            using (var file = File.OpenRead(path))
            {
                return BitConverter.ToString(sha1.ComputeHash(file)).Replace("-", "");
            }
        }
    }
}
