/*
 * Defines the contract every messaging channel meets and the reasons a send can fail. A channel
 * reports its name, its image size limit and whether given settings make it ready, then sends text
 * or a JPEG through an HttpClient the caller supplies, honouring cancellation and returning a
 * NightFrontSendResult.
 */
using RenvaLix.NINA.Nightfront.Import;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NINA.Core.Utility.Notification;
using System.ComponentModel.Composition;
using System.Windows;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace RenvaLix.NINA.Nightfront.Messaging {
    internal interface INightFrontMessageChannel {
        string Name { get; }
        long MaxImageBytes { get; }
        bool IsReady(NightFrontMessagingSettings settings);
        Task<NightFrontSendResult> SendText(
            HttpClient client,
            NightFrontMessagingSettings settings,
            string title,
            string body,
            CancellationToken cancel);
        Task<NightFrontSendResult> SendImage(
            HttpClient client,
            NightFrontMessagingSettings settings,
            byte[] jpeg,
            string caption,
            CancellationToken cancel);
    }

    /// <summary>
    /// What stopped a send, when it stopped badly.
    /// </summary>
    public enum NightFrontSendFailure {
        /// <summary>
        /// None is member zero, so a default-initialized value reads as no failure.
        /// </summary>
        None,
        Connect,
        Timeout,
        Network,
        Refused,
        RateLimited,
        Server,
        Malformed,
        Image,
    }
}
