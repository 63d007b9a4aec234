using System;
using System.Collections.Generic;
using System.Linq;

namespace RenvaLix.NINA.Nightfront.Messaging {

    /// <summary>
    /// Replaces secret values in third-party wording with a placeholder before that wording is
    /// shown, because it can otherwise arrive back with a key in it.
    /// </summary>
    /// <remarks>
    /// Only the exact, trimmed secret values are replaced; blank values are ignored.
    /// </remarks>
    public sealed class NightFrontRedactor {
        private readonly List<string> secrets;

        public NightFrontRedactor(IEnumerable<string> secrets) {
            // Null input means no secrets. Trimming first makes padded duplicates collapse under
            // Distinct; ordinal comparison keeps case-differing secrets apart.
            this.secrets = (secrets ?? Enumerable.Empty<string>())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => s.Trim())
                .Distinct(System.StringComparer.Ordinal)
                .OrderByDescending(s => s.Length)
                .ToList();
        }

        /// <summary>
        /// <paramref name="text"/> with every secret replaced. Longest-first, so a secret that
        /// is contained inside a longer one is not left half-exposed: removing the short one
        /// first would turn the long one into <c>&lt;redacted&gt;x</c>, which no longer matches.
        /// </summary>
        public string Redact(string text) {
            // Null comes back as empty, so callers can always concatenate the result.
            if (string.IsNullOrEmpty(text)) {
                return text ?? string.Empty;
            }
            foreach (var secret in secrets) {
                // Ordinal and case-sensitive: a secret in different casing is left as it stands.
                text = text.Replace(secret, "<redacted>", StringComparison.Ordinal);
            }
            return text;
        }
    }
}
