/*
 * Static helpers that give the rest of the program one way to reach platform facilities: process
 * and OS facts, range clamping, Windows-style path checks, millisecond timing, SHA-256 hashing,
 * hex formatting, secure random bytes, constant-time byte comparison, file replacement, exact
 * stream reads, process waiting and command-line quoting. Each member stands alone, with no shared
 * state and no required call order.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Talnozo.Compatibility;

internal static class RuntimeCompat
{
    internal static int ProcessId => Process.GetCurrentProcess().Id;

    internal static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    internal static FileOptions AsyncFileOptions => FileOptions.Asynchronous;

    /// <summary>
    /// The bounds are checked before the value, so a reversed range throws even when the value is
    /// inside it; Clamp(15, 0, 10) returns 10.
    /// </summary>
    internal static int Clamp(int value, int minimum, int maximum)
    {
        if (minimum > maximum) throw new ArgumentException("Minimum cannot exceed maximum.");
        if (value < minimum) return minimum;
        if (value > maximum) return maximum;
        return value;
    }

    /// <summary>
    /// A NaN value fails both comparisons and is returned unchanged, and NaN bounds never trigger
    /// the exception.
    /// </summary>
    internal static double Clamp(double value, double minimum, double maximum)
    {
        if (minimum > maximum) throw new ArgumentException("Minimum cannot exceed maximum.");
        if (value < minimum) return minimum;
        if (value > maximum) return maximum;
        return value;
    }

    internal static bool IsFinite(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    /// <summary>
    /// Only a leading double backslash or a drive letter, colon and separator count, so "C:foo",
    /// "/usr" and "dir\file" all return false.
    /// </summary>
    internal static bool IsPathFullyQualified(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        if (path.StartsWith(@"\\", StringComparison.Ordinal)) return true;
        return path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/');
    }

    internal static void ZeroMemory(byte[] value)
    {
        if (value == null) return;
        Array.Clear(value, 0, value.Length);
    }

    /// <summary>
    /// Stopwatch ticks are scaled to milliseconds through a double; with a frequency of 10,000,000,
    /// a timestamp of 25,000,000 gives 2500.
    /// </summary>
    internal static long TickCount64 => (long)(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);

    internal static byte[] Sha256(byte[] value)
    {
        using var sha = SHA256.Create();
        return sha.ComputeHash(value);
    }

    internal static byte[] Sha256(Stream value)
    {
        using var sha = SHA256.Create();
        return sha.ComputeHash(value);
    }

    internal static string Hex(byte[] value)
    {
        var builder = new StringBuilder(value.Length * 2);
        foreach (var item in value) builder.Append(item.ToString("X2", System.Globalization.CultureInfo.InvariantCulture));
        return builder.ToString();
    }

    internal static string Hex(ReadOnlySpan<byte> value)
    {
        var builder = new StringBuilder(value.Length * 2);
        foreach (var item in value) builder.Append(item.ToString("X2", System.Globalization.CultureInfo.InvariantCulture));
        return builder.ToString();
    }

    internal static void FillRandom(Span<byte> destination)
    {
        RandomNumberGenerator.Fill(destination);
    }

    /// <summary>
    /// OR-ing the XOR of every byte pair makes the loop visit every byte wherever the first
    /// mismatch is; only a length difference returns early.
    /// </summary>
    internal static bool FixedTimeEquals(ReadOnlySpan<byte> left, ReadOnlySpan<byte> right)
    {
        if (left.Length != right.Length) return false;
        var diff = 0;
        for (var index = 0; index < left.Length; ++index) diff |= left[index] ^ right[index];
        return diff == 0;
    }

    /// <summary>
    /// File.Replace needs an existing destination, hence the branch; the null argument means no
    /// backup copy is kept.
    /// </summary>
    internal static void MoveReplace(string source, string destination)
    {
        if (File.Exists(destination)) File.Replace(source, destination, null);
        else File.Move(source, destination);
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked for, so this loops until the buffer is full; a
    /// zero read means the stream ended early. An empty buffer returns at once.
    /// </summary>
    internal static void ReadExactly(Stream stream, byte[] buffer)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            var read = stream.Read(buffer, offset, buffer.Length - offset);
            if (read == 0) throw new EndOfStreamException();
            offset += read;
        }
    }

    internal static async Task WaitForExitAsync(Process process, CancellationToken cancellation)
    {
        await process.WaitForExitAsync(cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// Strings with no whitespace or quote come back unchanged; an empty string becomes two quote
    /// characters.
    /// </summary>
    internal static string QuoteArgument(string value)
    {
        if (value.Length > 0 && value.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0) return value;
        var result = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var character in value)
        {
            if (character == '\\') ++backslashes;
            else
            {
                // Backslashes before a quote are doubled and one more escapes the quote, so a\"b
                // becomes "a\\\"b" inside the outer quotes.
                if (character == '"') result.Append('\\', backslashes * 2 + 1).Append(character);
                else result.Append('\\', backslashes).Append(character);
                backslashes = 0;
            }
        }
        // Trailing backslashes are doubled so they cannot escape the closing quote: my dir\
        // becomes "my dir\\".
        result.Append('\\', backslashes * 2).Append('"');
        return result.ToString();
    }
}
