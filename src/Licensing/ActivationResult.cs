namespace ColorTuner.Licensing
{
    public sealed class LicenseInfo
    {
        public string Key, MachineId;
        /// <summary>Plan name, e.g. "trial" or "monthly".</summary>
        public string Plan;
        public long ExpiresAt;
        public long IssuedAt;
        public long? RenewsAt;

        /// <summary>
        /// The plan names are compared exactly, so any other spelling or case counts as neither
        /// monthly nor trial.
        /// </summary>
        public bool IsMonthly { get { return Plan == "monthly"; } }
        public bool IsTrial { get { return Plan == "trial"; } }

        public string MaskedKey
        {
            get
            {
                // Null or keys of six characters or fewer are returned unmasked. Longer keys show
                // only the last five characters behind a fixed prefix.
                if (Key == null || Key.Length <= 6) return Key;
                return "CT-•••••-•••••-•••••-" + Key.Substring(Key.Length - 5);
            }
        }
    }

    public sealed class ActivationResult
    {
        public bool Ok;
        public string Error;
        public string Message;
        /// <summary>The server answered and refused. False means we never got an answer.</summary>
        public bool Definitive;
    }

    /// <summary>
    /// Settings and formatting for the one-time free-hour discount offer.
    /// </summary>
    public static class FreeHour
    {
        /// <summary>How long it stays claimable once offered.</summary>
        public const int OfferHours = 24;
        public const int Percent = 10;

        /// <summary>Short form of a seconds count for the countdown line.</summary>
        public static string Left(long seconds)
        {
            // Minutes are rounded down. For example, 3725 seconds shows as "1 h 2 m", and 59
            // seconds or fewer, including negative counts, show as "under a minute".
            if (seconds < 60) return "under a minute";
            long h = seconds / 3600, m = (seconds % 3600) / 60;
            return h > 0 ? string.Format("{0} h {1} m", h, m) : string.Format("{0} m", m);
        }
    }
}
