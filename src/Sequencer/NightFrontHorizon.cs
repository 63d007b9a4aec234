using NINA.Profile.Interfaces;

namespace RenvaLix.NINA.Nightfront.Sequencer
{
    /// <summary>
    /// The custom horizon file configured in NINA's active profile, if any.
    /// </summary>
    public static class NightFrontHorizon
    {
        /// <summary>The horizon file path from the active profile, or null when none is set.</summary>
        public static string ResolvedPath(IProfileService profileService)
        {
            string path = profileService?.ActiveProfile?.AstrometrySettings?.HorizonFilePath;
            // A blank or whitespace path counts as none set.
            if (!string.IsNullOrWhiteSpace(path))
            {
                return path;
            }

            return null;
        }

        /// <summary>The <c>--horizon</c> flag for the configured file, or null when none is set.</summary>
        public static string BuildFlagOrNull(IProfileService profileService)
        {
            string path = ResolvedPath(profileService);
            if (path != null)
            {
                // The path is added without quoting; the value follows the equals sign as one
                // argument.
                return "--horizon=" + path;
            }

            return null;
        }

        public static string DescribeForOptionsTab(IProfileService profileService)
        {
            return ResolvedPath(profileService)
                ?? "No custom horizon configured in NINA — NightFront will use the horizon in its own config, if that config states one.";
        }
    }
}
