using System;
using System.Collections.Generic;

namespace RenvaLix.NINA.Nightfront.Messaging
{
    /// <summary>
    /// One image to send: the encoded frame, its caption per service and the tickets that go with it.
    /// </summary>
    internal sealed class NightFrontImageJob
    {
        public byte[] Jpeg { get; set; }
        public IReadOnlyDictionary<string, string> Captions { get; set; }
        public IReadOnlyList<NightFrontImageTicket> Tickets { get; set; }
    }

    /// <summary>Which service a ticket belongs to, and how that service stood when the image was taken.</summary>
    internal sealed class NightFrontImageTicket
    {
        public string Service { get; set; }
        /// <summary>
        /// The number of frames not sent to this service since its last image; it is printed in the
        /// caption.
        /// </summary>
        public int Skipped { get; set; }
        /// <summary>
        /// Compared against the interval to decide whether this service is due another image.
        /// </summary>
        public DateTime? Previous { get; set; }   // the service's last image, for the cap
        public long Stamp { get; set; }
    }
}
