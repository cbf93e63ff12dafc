/*
 * Holds the app's fixed version, release notes, public links and two key constants. It also
 * resolves which license server host to use, with an environment variable able to replace the
 * built-in default.
 */
using System;

namespace ColorTuner.Licensing
{
    public static class AppConfig
    {
        public const string Version = "1.6.0";

        public const string ReleaseNotes = "• Shadow boost: a new slider that lifts only the dark parts, so players in dark corners show up (Cop Spotter, Night Heist and Competitive now use it)\n• My looks: save your own looks with a name (up to 12) and switch in one click. The Next look hotkey flips between them\n• Share codes now carry Shadow boost (old codes still work)";

        /// <summary>Where the license server lives.</summary>
        public const string DefaultWebsite = "https://license-server.example";

        public const string DiscordUrl = "https://discord.gg/INVITE_CODE";

        public const string PublicKeyX = "H7sCKSHsyb0ydC0bvK9wgW5tXmsVlR1Gnb2kIaB1nB0";
        public const string PublicKeyY = "VGWzjIZSQUWgoy3ecpwv1O4F74cd3zL2oh649Hhk-YE";

        /// <summary>
        /// COLORTUNER_API overrides the host.
        /// </summary>
        public static string Website
        {
            get
            {
                // The variable is read on every access, so a change takes effect without a
                // restart. An empty or whitespace-only value falls back to DefaultWebsite.
                // Otherwise surrounding spaces go and every trailing slash is removed, so " host//
                // " becomes "host".
                string env = Environment.GetEnvironmentVariable("COLORTUNER_API");
                if (!string.IsNullOrWhiteSpace(env)) return env.Trim().TrimEnd('/');
                return DefaultWebsite;
            }
        }
    }
}
