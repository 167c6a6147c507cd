// ChannelReader.ReadAllAsync, which the net462 build of System.Threading.Channels lacks: the smallest
// shim, reading as the newer library does until the channel completes.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace System.Threading.Channels
{
    internal static class ChannelReaderCompat
    {
        public static async IAsyncEnumerable<T> ReadAllAsync<T>(this ChannelReader<T> reader, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            while (await reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
            {
                while (reader.TryRead(out var item))
                {
                    yield return item;
                }
            }
        }
    }
}
