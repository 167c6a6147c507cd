// Members that net48 lacks and neither Polyfill nor PolySharp gives: the smallest shims, with only
// the members that the code calls.
using System.Security.Cryptography;

namespace System
{
    internal static class StringCompat
    {
        extension(StringSplitOptions)
        {
            public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
        }

        /// <summary>
        /// net48's Split refuses TrimEntries: each entry is trimmed, then empty entries are dropped
        /// when RemoveEmptyEntries is asked for, as the newer Split does.
        /// </summary>
        public static string[] SplitTrimmed(this string text, char[] separators, StringSplitOptions options)
        {
            var parts = text.Split(separators).Select(part => (options & StringSplitOptions.TrimEntries) != 0 ? part.Trim() : part);
            if ((options & StringSplitOptions.RemoveEmptyEntries) != 0) parts = parts.Where(part => part.Length > 0);
            return parts.ToArray();
        }

        public static string[] SplitTrimmed(this string text, char separator, StringSplitOptions options) =>
            text.SplitTrimmed(new[] { separator }, options);

        public static string Replace(this string text, string oldValue, string newValue, StringComparison comparison)
        {
            var result = new Text.StringBuilder();
            var start = 0;
            int index;
            while ((index = text.IndexOf(oldValue, start, comparison)) >= 0)
            {
                result.Append(text, start, index - start).Append(newValue);
                start = index + oldValue.Length;
            }
            return result.Append(text, start, text.Length - start).ToString();
        }
    }

    internal static class EnvironmentCompat
    {
        extension(Environment)
        {
            /// <summary>Milliseconds since the system started, without the 32-bit wrap of TickCount.</summary>
            public static long TickCount64 => Diagnostics.Stopwatch.GetTimestamp() * 1000 / Diagnostics.Stopwatch.Frequency;
        }
    }

    internal static class CryptographyCompat
    {
        extension(Rfc2898DeriveBytes)
        {
            public static byte[] Pbkdf2(string password, byte[] salt, int iterations, HashAlgorithmName hashAlgorithm, int outputLength)
            {
                using var derive = new Rfc2898DeriveBytes(password, salt, iterations, hashAlgorithm);
                return derive.GetBytes(outputLength);
            }
        }
    }
}

namespace System.Threading.Channels
{
    internal static class ChannelReaderCompat
    {
        /// <summary>ChannelReader.ReadAllAsync, which the netstandard2.0 build of Channels lacks.</summary>
        public static async IAsyncEnumerable<T> ReadAllAsync<T>(this ChannelReader<T> reader, [Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            while (await reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
            {
                while (reader.TryRead(out var item)) yield return item;
            }
        }
    }
}
