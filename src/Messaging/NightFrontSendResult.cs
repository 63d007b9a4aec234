namespace RenvaLix.NINA.Nightfront.Messaging {

    /// <summary>
    /// What happened when a message was put to a chat service.
    /// </summary>
    public sealed class NightFrontSendResult {
        /// <summary>
        /// True when the service took the message. A refusal, a timeout and a transport failure
        /// are all false.
        /// </summary>
        public bool Delivered { get; private set; }

        /// <summary>Why it was not delivered. None when it was.</summary>
        public NightFrontSendFailure Failure { get; private set; }

        /// <summary>
        /// Wording shown to the operator. <b>Must be run through the redactor</b> before it is set.
        /// </summary>
        public string Message { get; private set; }

        /// <summary>Telegram's re-pointed chat ID, when the first answer named one.</summary>
        public string AdoptedChatId { get; private set; }

        /// <summary>A confirmed delivery. <paramref name="adoptedChatId"/> rides only on Telegram.</summary>
        public static NightFrontSendResult Ok(string adoptedChatId = null) {
            // Failure stays at its default and Message stays null on success.
            return new NightFrontSendResult { Delivered = true, AdoptedChatId = adoptedChatId };
        }

        public static NightFrontSendResult Failed(NightFrontSendFailure failure, string message) {
            return new NightFrontSendResult { Failure = failure, Message = message };
        }

        public override string ToString() {
            // A delivery prints no message, since Ok sets none.
            return Delivered ? "delivered" : $"{Failure}: {Message}";
        }
    }
}
