/*
 * Frames encrypted journal records in an append-only stream: an "AHP1" magic, a little-endian
 * length, the ciphertext, its SHA-256 and a "DONE" marker. That is 44 bytes of overhead per
 * record, so a 100-byte ciphertext occupies 144 bytes. ReadLast validates every record and returns
 * the newest one, and Append adds a record at the end.
 */
namespace Talnozo.Licensing.Native;

using System.Buffers.Binary;

internal static class PilotJournalFraming
{
    private const int MaxRecord = 64 * 1024;
    private const int MaxBytes = 16 * 1024 * 1024;

    /// <summary>
    /// Returns null for an empty stream. One truncated or corrupt record anywhere rejects the whole
    /// journal instead of skipping it.
    /// </summary>
    public static byte[]? ReadLast(System.IO.Stream stream)
    {
        if (stream.Length > MaxBytes) throw new PilotProfileRejectedException();
        stream.Position = 0;
        byte[]? last = null;
        var head = new byte[8];
        while (stream.Position < stream.Length)
        {
            Compatibility.RuntimeCompat.ReadExactly(stream, head);
            var length = BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(4));
            // Requires length+36 bytes to remain after the header, covering the ciphertext, the
            // hash and the marker.
            if (!head.AsSpan(0, 4).SequenceEqual("AHP1"u8) || length < 1 || length > MaxRecord || stream.Length - stream.Position < length + 36) throw new PilotProfileRejectedException();
            var ciphertext = new byte[length];
            Compatibility.RuntimeCompat.ReadExactly(stream, ciphertext);
            var tail = new byte[36];
            Compatibility.RuntimeCompat.ReadExactly(stream, tail);
            if (!tail.AsSpan(32).SequenceEqual("DONE"u8) || !Compatibility.RuntimeCompat.FixedTimeEquals(Compatibility.RuntimeCompat.Sha256(ciphertext), tail.AsSpan(0, 32))) throw new PilotProfileRejectedException();
            last = ciphertext;
        }
        return last;
    }

    public static void Append(System.IO.Stream stream, byte[] ciphertext)
    {
        // The size check keeps the stream, including the new 44-byte frame, within MaxBytes, so
        // ReadLast will still accept it.
        if (ciphertext.Length < 1 || ciphertext.Length > MaxRecord || stream.Length + ciphertext.Length + 44L > MaxBytes) throw new PilotProfileRejectedException();
        var head = new byte[8]; "AHP1"u8.CopyTo(head);
        BinaryPrimitives.WriteInt32LittleEndian(head.AsSpan(4), ciphertext.Length);
        var tail = Compatibility.RuntimeCompat.Sha256(ciphertext);
        var marker = System.Text.Encoding.ASCII.GetBytes("DONE");
        stream.Position = stream.Length; stream.Write(head, 0, head.Length); stream.Write(ciphertext, 0, ciphertext.Length); stream.Write(tail, 0, tail.Length); stream.Write(marker, 0, marker.Length);
    }
}
