// HashAlgorithm.ComputeHashAsync, which net48 lacks: the smallest shim, hashing on the thread pool.
namespace System.Security.Cryptography
{
    internal static class HashAlgorithmCompat
    {
        public static Threading.Tasks.Task<byte[]> ComputeHashAsync(this HashAlgorithm algorithm, IO.Stream stream, Threading.CancellationToken cancellationToken)
            => Threading.Tasks.Task.Run(() => algorithm.ComputeHash(stream), cancellationToken);
    }
}
