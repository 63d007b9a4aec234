using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenvaLix.NINA.Nightfront.Import
{
    /// <summary>
    /// Static seam through which the current focuser consumer and offsets
    /// committer are shared.
    /// </summary>
    public static class NightFrontFilterOffsetsServices
    {
        // Plain volatile fields, not a versioned record: each field's read
        // only needs atomicity, and the two are read one at a time.
        private static volatile NightFrontFilterOffsetsCommitter committer;
        /// <summary>
        /// Both fields may be null before Register or after Unregister. Readers must handle that.
        /// </summary>
        private static volatile NightFrontFocuserConsumer focuserConsumer;

        public static NightFrontFilterOffsetsCommitter Committer => committer;
        public static NightFrontFocuserConsumer FocuserConsumer => focuserConsumer;

        /// <summary>
        /// Installs both fields. Each field write is atomic on its own; the
        /// pair is not written as one unit.
        /// </summary>
        internal static void Register(NightFrontFocuserConsumer consumer, NightFrontFilterOffsetsCommitter offsetsCommitter)
        {
            // Consumer is written before committer. A reader between the two writes can see the
            // new consumer with the previous committer.
            focuserConsumer = consumer;
            committer = offsetsCommitter;
        }

        /// <summary>
        /// Retires the caller's own pair only: each field is cleared only if
        /// the given instance is still the installed one, so an owner that
        /// was already replaced does not clear its successor's hooks.
        /// Identity comparison.
        /// </summary>
        internal static void Unregister(NightFrontFocuserConsumer consumer, NightFrontFilterOffsetsCommitter offsetsCommitter)
        {
            // Each field is checked on its own, so one can be cleared while the other stays
            // installed by a newer owner.
            if (ReferenceEquals(focuserConsumer, consumer)) focuserConsumer = null;
            if (ReferenceEquals(committer, offsetsCommitter)) committer = null;
        }
    }

    /// <summary>
    /// Filter offsets document: a schema version plus per-profile entries.
    /// Unknown members survive rewrites.
    /// </summary>
    public class NightFrontFilterOffsetsDocument
    {
        /// <summary>
        /// Newtonsoft collects JSON members with no matching property here and writes them back on
        /// serialization. This is what keeps unknown members across rewrites.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> ExtensionData { get; set; }

        /// <summary>
        /// A document without this member keeps version 1.
        /// </summary>
        public int SchemaVersion { get; set; } = 1;

        /// <summary>
        /// A document without Profiles keeps this empty dictionary.
        /// </summary>
        public Dictionary<string, NightFrontFilterOffsetsProfile> Profiles { get; set; }
            = new Dictionary<string, NightFrontFilterOffsetsProfile>();
    }
}
