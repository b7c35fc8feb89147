/*
 * Stand-in for Squirrel's UpdateInfo: what CheckForUpdate found, the installed release (null when
 * unknown), the newest release of the feed, and the packages that lead from one to the other.
 */
using System.Collections.Generic;

namespace Squirrel
{
    public class UpdateInfo
    {
        public UpdateInfo(ReleaseEntry currentlyInstalledVersion, ReleaseEntry futureReleaseEntry, List<ReleaseEntry> releasesToApply)
        {
            CurrentlyInstalledVersion = currentlyInstalledVersion;
            FutureReleaseEntry = futureReleaseEntry;
            ReleasesToApply = releasesToApply;
        }

        public ReleaseEntry CurrentlyInstalledVersion { get; }
        public ReleaseEntry FutureReleaseEntry { get; }
        public List<ReleaseEntry> ReleasesToApply { get; }
    }
}
