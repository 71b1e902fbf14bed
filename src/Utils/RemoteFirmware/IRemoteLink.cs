using System;
using System.Threading;
using System.Threading.Tasks;

namespace SelsaRa.App.Utils.RemoteFirmware
{
    /// <summary>Minimal message-level link: send a chunk of request bytes,
    /// wait a bounded time for the firmware's reply bytes.</summary>
    public interface IRemoteLink : IDisposable
    {
        /// <summary>
        /// Each call passes a whole request message; callers should not split one request across
        /// several sends.
        /// </summary>
        ValueTask SendAsync(byte[] message, CancellationToken cancellationToken);
        /// <summary>
        /// The wait is bounded by the timeout, and the cancellation token can end it earlier.
        /// </summary>
        ValueTask<byte[]> ReceiveAsync(TimeSpan timeout, CancellationToken cancellationToken);
    }
}
