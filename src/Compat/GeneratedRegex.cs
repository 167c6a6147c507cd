// net48 has no regex source generator: GeneratedRegexAttribute is declared here, and each
// [GeneratedRegex] partial method gets a body that builds its Regex from its own attribute,
// so no pattern is written twice.
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace System.Text.RegularExpressions
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    internal sealed class GeneratedRegexAttribute : Attribute
    {
        public GeneratedRegexAttribute(string pattern) : this(pattern, RegexOptions.None) { }

        public GeneratedRegexAttribute(string pattern, RegexOptions options)
        {
            Pattern = pattern;
            Options = options;
        }

        public string Pattern { get; }
        public RegexOptions Options { get; }
    }
}

namespace ValnoVik.Compat
{
    internal static class GeneratedRegexCache
    {
        private static readonly ConcurrentDictionary<(Type, string), Regex> Cache = new();

        public static Regex For(Type owner, [CallerMemberName] string method = "") =>
            Cache.GetOrAdd((owner, method), key =>
            {
                var attribute = key.Item1.GetMethod(key.Item2, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!
                    .GetCustomAttribute<GeneratedRegexAttribute>()!;
                return new Regex(attribute.Pattern, attribute.Options | RegexOptions.Compiled);
            });
    }
}

namespace ValnoVik.Services
{
    using ValnoVik.Compat;

    public static partial class PrivacyRedactionService
    {
        private static partial Regex DiscordWebhookRegex() => GeneratedRegexCache.For(typeof(PrivacyRedactionService));
        private static partial Regex BearerTokenRegex() => GeneratedRegexCache.For(typeof(PrivacyRedactionService));
        private static partial Regex StripeSecretRegex() => GeneratedRegexCache.For(typeof(PrivacyRedactionService));
        private static partial Regex JwtRegex() => GeneratedRegexCache.For(typeof(PrivacyRedactionService));
        private static partial Regex SensitiveKeyValueRegex() => GeneratedRegexCache.For(typeof(PrivacyRedactionService));
        private static partial Regex SteamAccountCommandRegex() => GeneratedRegexCache.For(typeof(PrivacyRedactionService));
        private static partial Regex SensitiveCommandLineRegex() => GeneratedRegexCache.For(typeof(PrivacyRedactionService));
    }

    public static partial class TemplateEngine
    {
        private static partial Regex TokenRegex() => GeneratedRegexCache.For(typeof(TemplateEngine));
    }
}
