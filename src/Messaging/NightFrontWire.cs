namespace RenvaLix.NINA.Nightfront.Messaging {

    /// <summary>
    /// The raw outcome of one POST, before it is read as a <see cref="NightFrontSendResult"/>.
    /// Kept apart from that type so that "the chat refused" and "the body never came back" are
    /// two different shapes.
    /// </summary>
    internal sealed class NightFrontWire {
        /// <summary>0 when <see cref="Transport"/> is set and no status was read.</summary>
        public int Status { get; private set; }

        /// <summary>
        /// Never null for a response; null for a fault, which carries Detail instead.
        /// </summary>
        public string Body { get; private set; }

        /// <summary>None when an HTTP answer came back at all, whatever the status.</summary>
        public NightFrontSendFailure Transport { get; private set; }

        /// <summary>Fixed wording that never echoes a URL or a body.</summary>
        public string Detail { get; private set; }

        /// <summary>
        /// Status alone cannot tell a fault apart, since it is 0 only when no answer came.
        /// </summary>
        public bool IsTransport => Transport != NightFrontSendFailure.None;

        /// <summary>Set only when one attempt was retried, so the operator reads that truth.</summary>
        public bool Retried { get; set; }

        public static NightFrontWire Response(int status, string body) {
            return new NightFrontWire { Status = status, Body = body ?? string.Empty };
        }

        public static NightFrontWire Fault(NightFrontSendFailure kind, string detail) {
            return new NightFrontWire { Transport = kind, Detail = detail };
        }
    }
}
