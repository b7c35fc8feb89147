/*
 * Stand-in for Squirrel's ReleaseEntry: one line of a RELEASES file, "SHA1 filename size", where the
 * file name reads "<app>-<version>-full.nupkg" or "<app>-<version>-delta.nupkg".
 */
using System;
using System.Text.RegularExpressions;

namespace Squirrel
{
    public class ReleaseEntry
    {
        private static readonly Regex _filenamePattern =
            new Regex(@"^(?<app>.+?)-(?<version>\d+(\.\d+)*(-[A-Za-z][0-9A-Za-z.]*)?)-(?<kind>full|delta)\.nupkg$", RegexOptions.IgnoreCase);

        public ReleaseEntry(string sha1, string filename, long filesize)
        {
            var match = _filenamePattern.Match(filename);
            if (!match.Success)
            {
                throw new FormatException($"Release file name '{filename}' is not <app>-<version>-full|delta.nupkg");
            }

            SHA1 = sha1;
            Filename = filename;
            Filesize = filesize;
            Version = new SemanticVersion(match.Groups["version"].Value);
            IsDelta = match.Groups["kind"].Value.Equals("delta", StringComparison.OrdinalIgnoreCase);
        }

        public string SHA1 { get; }
        public string Filename { get; }
        public long Filesize { get; }
        public SemanticVersion Version { get; }
        public bool IsDelta { get; }

        public string EntryAsString => $"{SHA1} {Filename} {Filesize}";

        public static ReleaseEntry ParseReleaseEntry(string line)
        {
            var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 3 || !long.TryParse(parts[2], out var size))
            {
                throw new FormatException($"Release line '{line}' is not 'SHA1 filename size'");
            }

            return new ReleaseEntry(parts[0], parts[1], size);
        }
    }
}
