/*
 * Turns a failed CLI call into a message for the user. A first stderr line that ends in "Config
 * file not found: " followed by the subcommand means the deployed executable is too old; otherwise
 * the trimmed line is appended to whatWasNotDone.
 */
using System;

namespace RenvaLix.NINA.Nightfront.Import;

/// <summary>Built without the process or the WPF reference so the classification is testable on its own.</summary>
public static class NightFrontCliFailure
{
    public static string Describe(string? subcommand, string? stderrFirstLine, string whatWasNotDone)
    {
        var first = string.IsNullOrWhiteSpace(stderrFirstLine) ? string.Empty : stderrFirstLine.Trim();
        if (!string.IsNullOrWhiteSpace(subcommand))
        {
            const string Prefix = "Config file not found: ";
            var index = first.LastIndexOf(Prefix, StringComparison.OrdinalIgnoreCase);
            if (index >= 0 && string.Equals(first[(index + Prefix.Length)..].Trim(), subcommand, StringComparison.OrdinalIgnoreCase))
            {
                return "This needs a newer nightfront-cli.exe than the one deployed beside the plugin. Rebuild or update the plugin.";
            }
        }

        // Empty stderr gives "whatWasNotDone." and anything else gives "whatWasNotDone: line".
        return string.IsNullOrEmpty(first) ? whatWasNotDone + "." : whatWasNotDone + ": " + first;
    }
}
