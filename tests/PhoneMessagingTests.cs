/*
 * Covers phone notifications through Pushover and Telegram. NightFrontMessenger forwards activity
 * entries and images to channel objects. Here the channels send to a base URL served by
 * PhoneServicesStandIn, which records each request and can be told how to reply. Other tests pin
 * reply parsing for rate limits, chat migration and redaction, as well as text truncation. They
 * also cover the per-service image interval with its slot tickets and which targets' lights are
 * sent.
 */
using NightFrontPhoneServices;
using NINA.Image.ImageData;
using NINA.Image.Interfaces;
using NINA.Profile;
using NINA.WPF.Base.Interfaces.Mediator;
using NINA.WPF.Base.Mediator;
using RenvaLix.NINA.Nightfront.Activity;
using RenvaLix.NINA.Nightfront.Import;
using RenvaLix.NINA.Nightfront.Messaging;
using Xunit;

namespace RenvaLix.NINA.Nightfront.Tests {
    public class PhoneMessagingTests {
        /// <summary>
        /// Both services switched on with fixed credentials; individual tests switch one off.
        /// </summary>
        private static NightFrontMessagingSettings Both() => new NightFrontMessagingSettings {
            PushoverOn = true, PushoverAppToken = "app-token", PushoverUserKey = "user-key",
            TelegramOn = true, TelegramBotToken = "123:bot-token", TelegramChatId = "-100",
        };

        /// <summary>
        /// A delay that returns at once, so channel retries do not wait.
        /// </summary>
        private static Task NoPause(TimeSpan delay, CancellationToken cancel) => Task.CompletedTask;

        [Fact]
        public void EntryReachesBothServicesOnTheStandInNamedByTheEnvironment() {
            using var services = new PhoneServicesStandIn();
            // The base URL variable is read when the messenger is built, so the finally block
            // clears it right after.
            Environment.SetEnvironmentVariable(NightFrontMessenger.BaseUrlVariable, services.BaseUrl);
            NightFrontMessenger messenger;
            try {
                messenger = new NightFrontMessenger(Both);
            } finally {
                Environment.SetEnvironmentVariable(NightFrontMessenger.BaseUrlVariable, null);
            }
            // Forward queues the entry. Shutdown waits up to ten seconds for the queue to drain
            // and returns true when it did.
            messenger.Forward(new NightFrontActivityEntry {
                Time = new DateTimeOffset(2026, 12, 14, 22, 37, 0, TimeSpan.Zero), Kind = "flats",
                Level = "warning", Text = "Sky flats stopped: the sky is too dark.",
            });
            Assert.True(messenger.Shutdown(TimeSpan.FromSeconds(10)));

            var pushover = Assert.Single(services.Requests, r => r.Service == "Pushover");
            Assert.Equal("app-token", pushover.Fields["token"]);
            // The title is built from the level and kind, and the message starts with the entry's
            // time as hours and minutes.
            Assert.Equal("NightFront · Warning · Flats", pushover.Fields["title"]);
            Assert.Equal("22:37 Sky flats stopped: the sky is too dark.", pushover.Fields["message"]);
            var telegram = Assert.Single(services.Requests, r => r.Service == "Telegram");
            Assert.Equal(("123:bot-token", "sendMessage", "-100"), (telegram.Token, telegram.Method, telegram.Fields["chat_id"]));
            // Telegram gets the title, a blank line and then the message, all in one text field.
            Assert.StartsWith("NightFront · Warning · Flats\n\n22:37 Sky flats", telegram.Fields["text"]);
        }

        [Fact]
        public void SendFailureIsLoggedOnceAndShownAsTheStatus() {
            using var services = new PhoneServicesStandIn();
            var warnings = new List<string>();
            // Only a Pushover channel is supplied, with pauses removed, and warnings are
            // collected.
            var messenger = new NightFrontMessenger(Both, channels: new object[] { new NightFrontPushoverChannel(services.BaseUrl, NoPause) },
                logWarning: warnings.Add);
            for (var i = 0; i < 2; i++) {
                services.ReplyNext(400, "{\"user\":\"invalid\",\"errors\":[\"user key user-key is invalid\"],\"status\":0}");
                messenger.Forward(new NightFrontActivityEntry { Time = DateTimeOffset.Now, Kind = "mount", Text = "Parked " + i });
            }
            Assert.True(messenger.Shutdown(TimeSpan.FromSeconds(10)));

            // Both refused sends reach the service, but the warning is logged once, with the
            // settings' user key replaced by <redacted>. The status keeps the failure.
            Assert.Equal(2, services.Requests.Count);
            var warning = Assert.Single(warnings);
            Assert.Contains("Pushover could not send a message: Pushover refused it (HTTP 400): user key <redacted> is invalid", warning);
            Assert.Contains("failed: Pushover refused it (HTTP 400)", messenger.StatusOf("Pushover"));
        }

        [Fact]
        public async Task TestMessageFollowsAMigratedChatAndAdoptsItsId() {
            using var services = new PhoneServicesStandIn();
            // Sends to chat -100 are answered with a migration to -1001234.
            services.MoveChat("-100", "-1001234");
            var saved = new List<string>();
            var settings = Both();
            // Telegram is switched off in the settings, yet SendTest still sends and delivers.
            settings.TelegramOn = false;
            var messenger = new NightFrontMessenger(() => settings,
                channels: new object[] { new NightFrontTelegramChannel(services.BaseUrl, NoPause) }, saveChatId: saved.Add);

            var result = await messenger.SendTest("Telegram");
            messenger.Dispose();

            Assert.True(result.Delivered);
            // The first request uses the old id and the retry uses the migrated one. The new id is
            // passed to saveChatId once.
            Assert.Equal(new[] { "-100", "-1001234" }, services.Requests.Select(r => r.Fields["chat_id"]));
            Assert.StartsWith("NightFront · Test\n\n", services.Requests[1].Fields["text"]);
            Assert.Equal(new[] { "-1001234" }, saved);
            // A channel the messenger does not have is reported as Refused.
            Assert.Equal(NightFrontSendFailure.Refused, (await messenger.SendTest("Signal")).Failure);
        }

        [Fact]
        public void RepliesAreReadForRateLimitsMigrationAndRedactedRefusals() {
            // Secrets are trimmed and null ones skipped. The longer secret is replaced whole
            // rather than only its shorter "key" part.
            var redactor = new NightFrontRedactor(new[] { " key ", "key-long", null });
            Assert.Equal("<redacted> and <redacted>", redactor.Redact("key-long and key"));

            var limited = NightFrontWire.Response(429, "{\"ok\":false,\"description\":\"Too Many Requests: retry after 3\",\"parameters\":{\"retry_after\":3}}");
            // retry_after 3 becomes three seconds, and 0.3 is raised to one second. A string value
            // is not read, so it gives DefaultRetryAfter.
            Assert.Equal(TimeSpan.FromSeconds(3), NightFrontTelegramChannel.RetryAfter(limited));
            Assert.Equal(TimeSpan.FromSeconds(1), NightFrontTelegramChannel.RetryAfter(NightFrontWire.Response(429, "{\"parameters\":{\"retry_after\":0.3}}")));
            Assert.Equal(NightFrontTelegramChannel.DefaultRetryAfter, NightFrontTelegramChannel.RetryAfter(NightFrontWire.Response(429, "{\"parameters\":{\"retry_after\":\"3\"}}")));
            // Marking the reply as already retried adds ", after one retry" to the message.
            limited.Retried = true;
            var telegram = NightFrontTelegramChannel.Interpret(limited, redactor, null);
            Assert.Equal((NightFrontSendFailure.RateLimited, "Telegram is rate-limiting this bot (HTTP 429): Too Many Requests: retry after 3, after one retry"),
                (telegram.Failure, telegram.Message));
            Assert.Equal(NightFrontSendFailure.RateLimited, NightFrontPushoverChannel.Interpret(NightFrontWire.Response(429, "{}"), redactor).Failure);

            // A migration id is read only from a numeric field, and only on a non-200 reply.
            Assert.Equal("-1001234", NightFrontTelegramChannel.MigrateTo(NightFrontWire.Response(400, "{\"parameters\":{\"migrate_to_chat_id\":-1001234}}")));
            Assert.Null(NightFrontTelegramChannel.MigrateTo(NightFrontWire.Response(400, "{\"parameters\":{\"migrate_to_chat_id\":\"-1001234\"}}")));
            Assert.Null(NightFrontTelegramChannel.MigrateTo(NightFrontWire.Response(200, "{\"parameters\":{\"migrate_to_chat_id\":-1001234}}")));

            // Pushover status 0 counts as a refusal, and the token is redacted from its error
            // text; a body that is not JSON is Malformed.
            var refused = NightFrontPushoverChannel.Interpret(NightFrontWire.Response(200, "{\"status\":0,\"errors\":[\"token key-long is invalid\"]}"), redactor);
            Assert.Equal((NightFrontSendFailure.Refused, "Pushover did not accept it: token <redacted> is invalid"), (refused.Failure, refused.Message));
            Assert.Equal(NightFrontSendFailure.Malformed, NightFrontPushoverChannel.Interpret(NightFrontWire.Response(200, "<html/>"), redactor).Failure);
        }

        [Fact]
        public void TruncateKeepsCodePointsWholeAndEndsWithTheEllipsis() {
            // The limit counts code points, so the emoji counts as one and is never split. The
            // ellipsis takes the last place: three code points plus … make four.
            Assert.Equal("a😀b…", NightFrontMessagingText.Truncate("a😀bcdef", 4));
            // Text exactly at the limit is unchanged, and a limit of 0 leaves text untruncated.
            Assert.Equal("a😀bc", NightFrontMessagingText.Truncate("a😀bc", 4));
            Assert.Equal("abc", NightFrontMessagingText.Truncate("abc", 0));
        }

        /// <summary>
        /// Minimal image data carrying only properties and metadata: it has no pixel array, and
        /// rendering throws.
        /// </summary>
        private sealed class Frame : IImageData {
            public ImageProperties Properties { get; } = new ImageProperties();
            public ImageMetaData MetaData { get; } = new ImageMetaData();
            public IImageArray Data => null;
            public IRenderedImage RenderImage() => throw new NotSupportedException();
        }

        [Fact]
        public async Task LightOfAChosenTargetIsQueuedAndOneOfAnotherTargetIsNot() {
            // Telegram only, sending lights of the chosen targets, with only t-m31 chosen.
            var settings = Both();
            settings.PushoverOn = false;
            settings.ImageMode = NightFrontImageModes.These;
            settings.ImageTargetIds = new[] { "t-m31" };
            var messenger = new NightFrontMessenger(() => settings, channels: new object[] { new NightFrontTelegramChannel("http://unused.invalid", NoPause) });
            var mediator = new ImageSaveMediator();
            var targets = new List<NightFrontConfigTarget> {
                new NightFrontConfigTarget { TargetId = "t-m31", Name = "M31" },
                new NightFrontConfigTarget { TargetId = "t-m42", Name = "M42" },
            };
            var rows = new[] { new NightFrontPlanTargetRow("t-m31", "M31"), new NightFrontPlanTargetRow("t-m42", "M42") };
            // The stretch returns a task that never completes, so an admitted light stays in its
            // stretch for the rest of the test.
            using var images = new NightFrontLightImages(mediator, () => new Profile(), messenger, () => settings, () => rows,
                () => new NightFrontImageChoice(targets), stretch: (data, profile) => new TaskCompletionSource<IRenderedImage>().Task);
            images.Start();
            images.SetChoice(new NightFrontImageChoice(targets));
            // Subscribed after the follower, so it reads what the follower noted in each before pass.
            var noted = new List<int>();
            // Each value records how many lights were pending when that save began.
            mediator.BeforeImageSaved += (sender, args) => { noted.Add(images.PendingCount); return Task.CompletedTask; };

            // M42 is not chosen and adds nothing. "m31 " matches M31 despite its case and trailing
            // space, so one light becomes pending.
            foreach (var name in new[] { "M42", "m31 " }) {
                var frame = new Frame();
                frame.MetaData.Target.Name = name;
                await mediator.Save(frame, new ImageSavedEventArgs { MetaData = frame.MetaData, Filter = "Ha", Duration = 300 });
            }

            // The M31 light went on to its stretch (which never ends here) and holds Telegram's image
            // slot for the interval.
            Assert.Equal(new[] { 0, 1 }, noted);
            Assert.Equal(0, images.PendingCount);
            Assert.Empty(messenger.AdmitImage(DateTime.Now, settings));
        }

        [Fact]
        public void ImageAdmissionHoldsEachServiceToItsIntervalAndReturnsAnUndeliveredSlot() {
            var settings = Both();
            settings.PushoverOn = false;
            settings.ImageIntervalSeconds = 60;
            var messenger = new NightFrontMessenger(() => settings, channels: new object[] { new NightFrontTelegramChannel("http://unused.invalid", NoPause) });
            var start = new DateTime(2026, 12, 14, 22, 0, 0);

            // The first admission gives Telegram the number 0, and the number rises by one with
            // each admission.
            Assert.Equal(0, messenger.AdmitImage(start, settings)["Telegram"]);
            // At 59 s the 60 s interval still holds.
            Assert.Empty(messenger.AdmitImage(start.AddSeconds(59), settings));
            var due = messenger.AdmitImage(start.AddSeconds(60), settings, out var tickets);
            Assert.Equal(1, due["Telegram"]);
            // Releasing the tickets returns the slot, so an admission one second later succeeds
            // with number 2.
            messenger.ReleaseImage(tickets);
            Assert.Equal(2, messenger.AdmitImage(start.AddSeconds(61), settings)["Telegram"]);
            // An interval of zero admits no images.
            settings.ImageIntervalSeconds = 0;
            Assert.Empty(messenger.AdmitImage(start.AddSeconds(70), settings));
        }

        [Fact]
        public void ImageTheServiceRefusedHandsItsSlotBack() {
            using var services = new PhoneServicesStandIn();
            var settings = Both();
            settings.PushoverOn = false;
            settings.ImageIntervalSeconds = 60;
            var messenger = new NightFrontMessenger(() => settings, channels: new object[] { new NightFrontTelegramChannel(services.BaseUrl, NoPause) });
            var start = new DateTime(2026, 12, 14, 22, 0, 0);
            // The slot is taken at the start, and its tickets travel with the job.
            messenger.AdmitImage(start, settings, out var tickets);
            services.ReplyNext(400, "{\"ok\":false,\"description\":\"Bad Request: chat not found\"}");

            messenger.EnqueueImage(new NightFrontImageJob {
                Jpeg = new byte[] { 0xFF, 0xD8 }, Captions = new Dictionary<string, string> { ["Telegram"] = "M 31" }, Tickets = tickets,
            });
            // Within the interval, the next light is admitted once the refused image has handed its slot back.
            Assert.True(SpinWait.SpinUntil(() => messenger.AdmitImage(start.AddSeconds(1), settings).ContainsKey("Telegram"), TimeSpan.FromSeconds(10)));
            // Only one sendPhoto request is made, so the refusal is not retried.
            Assert.Equal("sendPhoto", Assert.Single(services.Requests).Method);
        }

        [Fact]
        public void ImageChoiceSendsActiveTargetsOrTheChosenKeysWithAMosaicAsOne() {
            // Two panels of one mosaic, plus an inactive target without an id.
            var targets = new List<NightFrontConfigTarget> {
                new NightFrontConfigTarget { TargetId = "p1", Name = "M31 Panel 1", MosaicName = "M31", MosaicId = "mosaic-7" },
                new NightFrontConfigTarget { TargetId = "p2", Name = "M31 Panel 2", MosaicName = "M31", MosaicId = "mosaic-7" },
                new NightFrontConfigTarget { Name = "NGC 7000", Category = "INACTIVE" },
            };
            var choice = new NightFrontImageChoice(targets);

            // A mosaic panel is chosen by its mosaic's key, so the panel's own id does not select
            // it.
            Assert.Equal("mosaic:mosaic-7", NightFrontImageChoice.ChoiceKey(targets[1]));
            Assert.True(choice.Allows("these", new[] { "mosaic:mosaic-7" }, "p2", "M31 Panel 2"));
            Assert.False(choice.Allows("these", new[] { "p2" }, "p2", "M31 Panel 2"));
            // The mode is trimmed and matched regardless of case, as is the target name. "all"
            // skips inactive targets, "off" allows nothing, and a choice built from no target list
            // allows nothing.
            Assert.True(choice.Allows(" All", null, null, "m31 panel 1"));
            Assert.False(choice.Allows("all", null, null, "NGC 7000"));
            Assert.False(choice.Allows("off", new[] { "mosaic:mosaic-7" }, "p1", "M31 Panel 1"));
            Assert.False(new NightFrontImageChoice(null).Allows("all", null, "p1", "M31 Panel 1"));
        }
    }
}
