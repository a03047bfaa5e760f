/*
 * Defines the fixed status strings that a query item can carry, and the three modes that choose
 * which fees a query run covers.
 */
namespace PatentRuntime {
    public static partial class ProgramCore {
        /// <summary>
        /// These are plain string constants, so stored and compared statuses must match these
        /// spellings exactly.
        /// </summary>
        public static class OfficialQueryItemStatus {
            public const string Pending = "pending";
            public const string InFlight = "in_flight";
            public const string Succeeded = "succeeded";
            public const string Failed = "failed";
            public const string SkippedCached = "skipped_cached";
            public const string SkippedPolicy = "skipped_policy";
            public const string SkippedReview = "skipped_review";
            public const string SkippedUnsupported = "skipped_unsupported";
            public const string Unknown = "unknown";
            public const string Cancelled = "cancelled";
        }

        public enum OfficialQueryMode {
            Due,
            HighRisk,
            All
        }
    }
}
