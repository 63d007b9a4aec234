using RenvaLix.NINA.Nightfront.Activity;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace RenvaLix.NINA.Nightfront.Messaging
{
    /// <summary>
    /// What a plan line or an image caption becomes for each service's size limit. Pure string work,
    /// so it is covered for the edges: these have to always produce something the services accept.
    /// </summary>
    public static class NightFrontMessagingText
    {
        public const string Pushover = "Pushover";
        public const string Telegram = "Telegram";

        /// <summary>Pushover's message length; it rejects anything past this outright.</summary>
        public const int PushoverMaxMessage = 1024;

        /// <summary>Pushover's title length.</summary>
        public const int PushoverMaxTitle = 250;

        /// <summary>Telegram's text length for sendMessage.</summary>
        public const int TelegramMaxText = 4096;

        /// <summary>Telegram's caption length for sendPhoto/sendDocument.</summary>
        public const int TelegramMaxCaption = 1024;

        public const string TestTitle = "NightFront · Test";
        public const string NothingSentYet = "Nothing sent yet.";
        public const string NotSetUp = "Not set up: enter the credentials and switch it on.";
        public const string TestSending = "Sending a test message…";

        /// <summary>What the notification settings page says alongside its tokens.</summary>
        public const string PlaintextNote = "Saved in NINA's plugin settings on this computer as plain text, like the desktop app's.";

        /// <summary>The heading for each kind of activity line; an unknown kind shows as itself.</summary>
        public static string KindLabel(string? kind) => kind switch
        {
            "plan" => "Nightly Update",
            "replan" => "Replan",
            "refill" => "Fill the night",
            "target-start" => "Target started",
            "target-end" => "Target finished",
            "trigger" => "Trigger",
            "flats" => "Flats",
            "filter-offset" => "Filter offsets",
            "night-log" => "Night's log",
            "transit-exposure" => "Transit exposure",
            "transit" => "Transit",
            "moving-target" => "Comet or asteroid",
            "reservation" => "Reservation",
            "site" => "Site",
            "plugin-update" => "Plugin update",
            "mount" => "Mount",
            "warning" => "Warning",
            "failure" => "Failure",
            _ => string.IsNullOrWhiteSpace(kind) ? "Activity" : kind!.Trim(),
        };

        /// <summary>Only warnings and errors name their level; other levels add nothing to a title.</summary>
        public static string? LevelLabel(string? level) => level switch
        {
            "warning" => "Warning",
            "error" => "Error",
            _ => null,
        };

        /// <summary>
        /// Plan signals are titled by what they say, with the level in front when it is a warning
        /// or an error and differs from the kind's own label.
        /// </summary>
        public static string Title(NightFrontActivityEntry entry)
        {
            string? level = LevelLabel(entry?.Level);
            string kind = KindLabel(entry?.Kind);
            // When the level label and the kind label are the same, for example a warning entry of
            // kind "warning", it appears only once.
            return level != null && !string.Equals(level, kind, StringComparison.Ordinal)
                ? "NightFront · " + level + " · " + kind
                : "NightFront · " + kind;
        }

        /// <summary>
        /// A plan line as a person reads it: the event's one short sentence, then one line per
        /// target with its own window and its own filters. Built from the activity record's own
        /// body parts, so the phone matches the screen.
        /// </summary>
        public static string Body(NightFrontActivityEntry? entry)
        {
            if (entry == null)
            {
                return string.Empty;
            }
            var text = new StringBuilder();
            text.Append(NightFrontActivityText.Clock(entry.Time)).Append(' ').Append(entry.Text ?? string.Empty);
            foreach (NightFrontActivityPlanTarget target in entry.Targets ?? Enumerable.Empty<NightFrontActivityPlanTarget>())
            {
                if (target == null)
                {
                    continue;
                }
                var parts = new List<string> { target.Name ?? string.Empty };
                string window = NightFrontActivityText.Window(target.Start, target.End);
                if (!string.IsNullOrEmpty(window))
                {
                    parts.Add(window);
                }
                // Filters are passed with false; that flag picks the form of the filter line that
                // is used on the phone.
                String filters = NightFrontActivityText.FilterLine(target.Filters, false);
                if (!string.IsNullOrEmpty(filters))
                {
                    parts.Add(filters);
                }
                // Two spaces separate name, window and filters; each target begins on its own
                // bullet line.
                text.Append('\n').Append("• ").Append(string.Join("  ", parts));
            }
            return text.ToString();
        }

        /// <summary>
        /// The single text of a Telegram message: the title, then a blank line and the body when
        /// there is one.
        /// </summary>
        public static string TelegramText(string title, string body)
        {
            return string.IsNullOrWhiteSpace(body)
                ? title
                : title + "\n\n" + body;
        }

        /// <summary>
        /// Text cut to at most 'max' characters, the 'max'th being the ellipsis. Cut on
        /// character boundaries rather than surrogate halves, so an emoji is never split in two.
        /// Length is counted in code points, a surrogate pair being one.
        /// </summary>
        public static string Truncate(string? text, int max)
        {
            // With no room to cut (max at 0 or below) the text comes back as it is, not emptied.
            if (string.IsNullOrEmpty(text) || max <= 0)
            {
                return text ?? string.Empty;
            }
            int count = 0;
            for (int position = 0; position < text.Length;)
            {
                count++;
                // Each surrogate pair counts as one. "a😀b" has 4 UTF-16 units but counts as 3.
                position += char.IsSurrogatePair(text, position) ? 2 : 1;
            }
            if (count <= max)
            {
                return text;
            }
            // With max 5 and a longer text, 4 code points are kept and the ellipsis makes the
            // fifth.
            int budget = max - 1;   // the ellipsis is this string's own addition
            var cut = new StringBuilder();
            for (int taken = 0, position = 0; position < text.Length && taken < budget; taken++)
            {
                // Steps over a whole pair so the cut never lands between the halves of a
                // surrogate.
                int length = char.IsSurrogatePair(text, position) ? 2 : 1;
                cut.Append(text, position, length);
                position += length;
            }
            return cut.Append('…').ToString();
        }

        /// <summary>
        /// The caption both services show under an image: target, filter, exposure and time on the
        /// first line; HFR and star count on the second, only when the image carried any; and the
        /// number of frames the cap skipped on the third, only when it skipped some.
        /// </summary>
        public static string ImageCaption(string? target, string? filter, double exposureSeconds, DateTime time, double? hfr, int? stars, int skipped)
        {
            var labels = new List<string> { string.IsNullOrWhiteSpace(target) ? "Light" : target!.Trim() };
            if (!string.IsNullOrWhiteSpace(filter))
            {
                labels.Add(filter!.Trim());
            }
            // A zero, negative or NaN exposure is left out instead of printed as "0 s".
            if (!double.IsNaN(exposureSeconds) && exposureSeconds > 0)
            {
                // Invariant culture keeps a point as the decimal separator on every machine. 2.5
                // shows as "2.5 s", 300 as "300 s".
                labels.Add(exposureSeconds.ToString("0.###", CultureInfo.InvariantCulture) + " s");
            }
            labels.Add(NightFrontActivityText.Clock(time));
            var text = new StringBuilder("NightFront · " + string.Join(" · ", labels));
            var quality = new List<string>();
            if (hfr.HasValue && !double.IsNaN(hfr.Value) && hfr.Value > 0)
            {
                quality.Add("HFR " + hfr.Value.ToString("0.00", CultureInfo.InvariantCulture));
            }
            if (stars.HasValue && stars.Value > 0)
            {
                quality.Add(stars.Value.ToString(CultureInfo.InvariantCulture) + " stars");
            }
            if (quality.Count > 0)
            {
                text.Append('\n').Append(string.Join(" · ", quality));
            }
            if (skipped > 0)
            {
                // For example: "3 frames skipped since the last image". A skipped count of exactly
                // 1 uses the singular.
                text.Append($"\n{skipped.ToString(CultureInfo.InvariantCulture)} frame{(skipped == 1 ? "" : "s")} skipped since the last image");
            }
            return text.ToString();
        }

        /// <summary>
        /// The Options page's test message, so a bad token or chat id is visible immediately rather
        /// than on the next real event.
        /// </summary>
        public static string TestBody(DateTime now)
        {
            return NightFrontActivityText.Clock(now) + " A test message from the NightFront plugin in NINA.";
        }

        /// <summary>What the Options page shows as the last send's outcome.</summary>
        public static string LastSend(DateTime when, bool delivered, string failure)
        {
            return delivered
                ? "Last send " + NightFrontActivityText.Clock(when) + ": delivered."
                : "Last send " + NightFrontActivityText.Clock(when) + " failed: " + failure;
        }

        /// <summary>
        /// <see cref="NightFrontMessenger"/>'s drop counters as the page's line - empty while
        /// nothing has been dropped, so the page only shows the line when it has something to say.
        /// </summary>
        public static string Dropped(int messages, int images)
        {
            var parts = new List<string>();
            if (messages > 0)
            {
                parts.Add($"{messages} message{(messages == 1 ? "" : "s")}");
            }
            if (images > 0)
            {
                parts.Add($"{images} image{(images == 1 ? "" : "s")}");
            }
            return parts.Count == 0
                ? string.Empty
                : "Sending fell behind: the oldest " + string.Join(" and ", parts) + " not yet sent were dropped since NINA started.";
        }

        /// <summary>
        /// What an interval costs a night, to reason about before picking one: the chosen interval,
        /// never below the minimum, turned into a count of images over the given hours, sent to
        /// each service that is switched on.
        /// </summary>
        public static string ImageEstimate(int intervalSeconds, double nightHours, int services)
        {
            int interval = Math.Max(NightFrontMessagingSettings.MinImageIntervalSeconds, intervalSeconds);
            // Example: 8 hours at 60 s gives 28800 / 60 = 480. Anything below 10 s is counted as
            // 10 s, so 8 hours gives at most 2880.
            int count = (int)Math.Round(nightHours * 3600 / interval);
            string serving = services == 1 ? "the service that is on" : (services > 1 ? "each service that is on" : "a service once one is on");
            return $"At most one image every {Interval(interval)}: up to about {count} in {nightHours.ToString("0", CultureInfo.InvariantCulture)} hours of imaging, to {serving}.";
        }

        private static string Interval(int seconds)
        {
            // 90 reads "90 s", 60 reads "minute" (after "every"), 120 reads "2 minutes".
            if (seconds % 60 != 0)
            {
                return $"{seconds} s";
            }
            return seconds == 60 ? "minute" : $"{seconds / 60} minutes";
        }

        /// <summary>What the poster puts in the log when a service first fails on a night.</summary>
        public static string LogFailure(string service, string what, string failure)
        {
            return $"NightFront: {service} could not send {what}: {failure}. Said once a night; the Options page shows the latest.";
        }
    }
}
