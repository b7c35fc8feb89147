/*
 * Stand-in for the version type of Squirrel's release entries: numeric parts with an optional
 * pre-release tag ("1.2.0", "1.3.0-beta"). A release sorts after its pre-releases.
 */
using System;
using System.Linq;

namespace Squirrel
{
    public class SemanticVersion : IComparable<SemanticVersion>
    {
        private readonly Version _version;
        private readonly string _special;

        public SemanticVersion(string version)
        {
            var dash = version.IndexOf('-');
            _special = dash < 0 ? "" : version.Substring(dash + 1);
            var numbers = (dash < 0 ? version : version.Substring(0, dash)).Split('.');
            _version = new Version(string.Join(".", numbers.Concat(Enumerable.Repeat("0", Math.Max(0, 2 - numbers.Length)))));
        }

        public SemanticVersion(Version version)
        {
            _version = version;
            _special = "";
        }

        public int CompareTo(SemanticVersion other)
        {
            var numbers = Normalize(_version).CompareTo(Normalize(other._version));
            if (numbers != 0 || _special == other._special)
            {
                return numbers;
            }

            // Equal numbers: the release without a tag is the newer one.
            return _special == "" ? 1 : other._special == "" ? -1 : string.CompareOrdinal(_special, other._special);
        }

        public static bool operator <(SemanticVersion a, SemanticVersion b) => a.CompareTo(b) < 0;

        public static bool operator >(SemanticVersion a, SemanticVersion b) => a.CompareTo(b) > 0;

        public override string ToString()
        {
            var numbers = _version.Revision > 0 ? _version.ToString() : _version.ToString(3 - (_version.Build < 0 ? 1 : 0));
            return _special == "" ? numbers : numbers + "-" + _special;
        }

        private static Version Normalize(Version v) => new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
    }
}
