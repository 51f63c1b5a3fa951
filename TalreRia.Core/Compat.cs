/*
 * net48 stand-ins for the newer .NET members the library's files call, as C# 14 extension members
 * and a few small types. Under Mono this build stands in for Windows, so IsWindows reports true.
 */
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace System
{
    /// <summary>
    /// Extension blocks that add static and instance members to framework types, so the library's
    /// calls compile and run on .NET Framework 4.8.
    /// </summary>
    public static class CompatExtensions
    {
        extension(OperatingSystem)
        {
            public static bool IsWindows() => true;
        }

        extension(nint)
        {
            public static nint Zero => 0;
        }

        extension(Environment)
        {
            public static int ProcessId => Process.GetCurrentProcess().Id;
            // The location of the entry assembly, or null when there is no managed entry assembly.
            public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
        }

        extension(Math)
        {
            // There is no check that min is at most max: Clamp(5, 10, 3) returns 10 from the first
            // test.
            public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        }

        extension(Convert)
        {
            // BitConverter gives uppercase pairs separated by dashes, such as 0A-FF; removing the
            // dashes leaves 0AFF.
            public static string ToHexString(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");
        }

        /// <summary>
        /// Each call creates and disposes its own SHA256 instance, so no hasher is shared between
        /// calls.
        /// </summary>
        extension(SHA256)
        {
            // Hashes from the stream's current position to its end.
            public static byte[] HashData(Stream stream) { using var sha = SHA256.Create(); return sha.ComputeHash(stream); }
            public static byte[] HashData(byte[] data) { using var sha = SHA256.Create(); return sha.ComputeHash(data); }
        }

        extension(RandomNumberGenerator)
        {
            // Fills a new array of count bytes from the cryptographic random generator.
            public static byte[] GetBytes(int count)
            {
                var bytes = new byte[count];
                using var random = RandomNumberGenerator.Create();
                random.GetBytes(bytes);
                return bytes;
            }
        }

        extension(File)
        {
            // Cancellation is checked once, before reading; the read itself is not given the
            // token.
            public static async Task<string> ReadAllTextAsync(string path, CancellationToken cancellationToken = default)
            {
                using var reader = new StreamReader(path);
                cancellationToken.ThrowIfCancellationRequested();
                return await reader.ReadToEndAsync();
            }
        }

        extension(char)
        {
            // ASCII only: accented and other Unicode letters give false.
            public static bool IsAsciiLetterOrDigit(char c) => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9';
        }

        extension(string value)
        {
            // The char is searched as a one-character string so that the comparison mode applies.
            public bool Contains(char c, StringComparison comparison) => value.IndexOf(c.ToString(), comparison) >= 0;
            public bool Contains(string text, StringComparison comparison) => value.IndexOf(text, comparison) >= 0;
            public static string Join(char separator, params string[] values) => string.Join(separator.ToString(), values);
        }

        extension<TKey, TValue>(Dictionary<TKey, TValue> dictionary)
        {
            public bool TryAdd(TKey key, TValue item)
            {
                if (dictionary.ContainsKey(key)) return false;
                dictionary.Add(key, item);
                return true;
            }
            // Returns default(TValue) for a missing key, for example 0 for int, which the
            // classification counts rely on.
            public TValue? GetValueOrDefault(TKey key) => dictionary.TryGetValue(key, out var found) ? found : default;
        }

        extension<T>(Queue<T> queue)
        {
            public bool TryDequeue(out T item)
            {
                // An empty queue sets item to default and returns false instead of throwing.
                if (queue.Count == 0) { item = default!; return false; }
                item = queue.Dequeue();
                return true;
            }
        }

        extension(Stream stream)
        {
            public void Write(byte[] buffer) => stream.Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// StatusCode takes the first three digits followed by a space and an opening parenthesis
        /// in the message, so a message containing 404 (Not Found) yields 404. No match yields
        /// null.
        /// </summary>
        extension(HttpRequestException exception)
        {
            /// <summary>net48's EnsureSuccessStatusCode names the code only in its message.</summary>
            public HttpStatusCode? StatusCode => Regex.Match(exception.Message, @"\b(\d{3}) \(") is { Success: true } match
                ? (HttpStatusCode)int.Parse(match.Groups[1].Value) : null;
        }

        extension(HttpClient client)
        {
            // Reading always gives HTTP/1.1 and setting does nothing, so a requested version has
            // no effect in this build.
            public Version DefaultRequestVersion { get => HttpVersion.Version11; set { } }
            // Reads give the enum's first value and writes are ignored.
            public Net.Http.HttpVersionPolicy DefaultVersionPolicy { get => default; set { } }
        }

        extension(HttpVersion)
        {
            // Supplies a version value for code that names HTTP/2.
            public static Version Version20 => new(2, 0);
        }
    }
}

namespace System.Net.Http
{
    /// <summary>
    /// Declared so that code naming a version policy compiles; the shown members neither store nor
    /// act on it.
    /// </summary>
    public enum HttpVersionPolicy { RequestVersionOrLower, RequestVersionOrHigher, RequestVersionExact }

    /// <summary>net48 handler with the connection settings the program sets; the pool ones have no
    /// counterpart there.</summary>
    public sealed class SocketsHttpHandler : HttpClientHandler
    {
        /// <summary>
        /// These properties only hold values; the inherited HttpClientHandler does not read them.
        /// </summary>
        public TimeSpan ConnectTimeout { get; set; }
        public bool EnableMultipleHttp2Connections { get; set; }
        public TimeSpan PooledConnectionIdleTimeout { get; set; }
        public TimeSpan PooledConnectionLifetime { get; set; }
    }
}

namespace System.Text.RegularExpressions
{
    /// <summary>
    /// Holds the pattern that FromAttribute reads back by reflection.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class GeneratedRegexAttribute(string pattern) : Attribute
    {
        public string Pattern { get; } = pattern;
    }
}

namespace System.Security.Cryptography
{
    /// <summary>AES-GCM over BouncyCastle: ciphertext and tag are kept apart as in .NET's AesGcm.</summary>
    public sealed class AesGcm(byte[] key, int tagSizeInBytes) : IDisposable
    {
        /// <summary>
        /// BouncyCastle appends the tag to the ciphertext. The first plaintext.Length bytes go to
        /// ciphertext and the next tagSizeInBytes go to tag, so 20 bytes of text with a 16-byte tag
        /// give 36 bytes, split 20 and 16.
        /// </summary>
        public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag)
        {
            var output = Run(true, nonce, plaintext.ToArray());
            output.AsSpan(0, plaintext.Length).CopyTo(ciphertext);
            output.AsSpan(plaintext.Length, tagSizeInBytes).CopyTo(tag);
        }

        /// <summary>
        /// Ciphertext and tag are joined in that order before decryption, and a failed tag check is
        /// rethrown as CryptographicException.
        /// </summary>
        public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext)
        {
            var input = new byte[ciphertext.Length + tag.Length];
            ciphertext.CopyTo(input);
            tag.CopyTo(input.AsSpan(ciphertext.Length));
            try { Run(false, nonce, input).CopyTo(plaintext); }
            catch (Org.BouncyCastle.Crypto.InvalidCipherTextException error) { throw new CryptographicException(error.Message); }
        }

        /// <summary>
        /// A new GCM cipher is built for each call, so the object keeps only the key and the tag
        /// size; BouncyCastle takes the tag size in bits.
        /// </summary>
        byte[] Run(bool encrypt, ReadOnlySpan<byte> nonce, byte[] input)
        {
            var cipher = new Org.BouncyCastle.Crypto.Modes.GcmBlockCipher(new Org.BouncyCastle.Crypto.Engines.AesEngine());
            cipher.Init(encrypt, new Org.BouncyCastle.Crypto.Parameters.AeadParameters(
                new Org.BouncyCastle.Crypto.Parameters.KeyParameter(key), tagSizeInBytes * 8, nonce.ToArray()));
            // When decrypting, GetOutputSize leaves out the tag, so the array holds exactly the
            // plaintext.
            var output = new byte[cipher.GetOutputSize(input.Length)];
            var length = cipher.ProcessBytes(input, 0, input.Length, output, 0);
            cipher.DoFinal(output, length);
            return output;
        }

        /// <summary>
        /// Nothing to release, since no cipher outlives a call.
        /// </summary>
        public void Dispose() { }
    }
}

namespace TalreRia.Core
{
    public static partial class DeliveryEnvironmentProbe
    {
        /// <summary>
        /// Builds the regex from the GeneratedRegex pattern on the method of the same name.
        /// </summary>
        private static partial Regex CommitSuffix() => FromAttribute(nameof(CommitSuffix));
        private static partial Regex SafeBuildChars() => FromAttribute(nameof(SafeBuildChars));

        /// <summary>
        /// Finds the method by name among the non-public statics and compiles its pattern; a new
        /// Regex is built on every call.
        /// </summary>
        private static Regex FromAttribute(string method) => new(typeof(DeliveryEnvironmentProbe)
            .GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!
            .GetCustomAttribute<GeneratedRegexAttribute>()!.Pattern, RegexOptions.Compiled);
    }
}
