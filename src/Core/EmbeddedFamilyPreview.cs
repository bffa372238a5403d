/*
 * Opens an RFA file as COM structured storage for reading, denying writers, and pulls two things
 * from it: the saved format year from the BasicFileInfo stream, and a PNG from the first stream
 * whose name starts with RevitPreview and holds one. ReadWindows owns the storage and enumerator
 * and releases both in its finally block. ReadStream opens, sizes and fully reads one named
 * stream. ReadSavedYear and ExtractPng only parse the returned bytes and can be called on their
 * own. A missing year gives 0, and when no preview stream yields a valid PNG the image is null.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;
using Talnozo.Compatibility;

namespace Talnozo.Core;

/// <summary>Reads only the saved format and the complete preview PNG from an RFA file.</summary>
public static class EmbeddedFamilyPreview
{
    private const int ReadShareDenyWrite = 0x00000020;
    /// <summary>
    /// Upper bound on a stream's byte size and on one PNG chunk length; anything larger is rejected
    /// before any array is allocated.
    /// </summary>
    private const int MaximumStreamSize = 16 * 1024 * 1024;
    private const int StreamElementType = 2;

    /// <summary>
    /// Returns the HRESULT as is; callers pass it to Marshal.ThrowExceptionForHR so failures
    /// surface as exceptions.
    /// </summary>
    [DllImport("ole32.dll", CharSet = CharSet.Unicode, EntryPoint = "StgOpenStorage")]
    private static extern int StgOpenStorage(
        string path, IStorage? priority, int mode, nint exclude, int reserved, out IStorage storage);

    public static StoredFamilyInfo Read(string path)
    {
        if (!RuntimeCompat.IsWindows)
        {
            throw new PlatformNotSupportedException("Reading an RFA preview requires Windows.");
        }

        return ReadWindows(path);
    }

    [SupportedOSPlatform("windows")]
    private static StoredFamilyInfo ReadWindows(string path)
    {
        IStorage? storage = null;
        IEnumStorage? entries = null;
        try
        {
            Marshal.ThrowExceptionForHR(StgOpenStorage(
                path, null, ReadShareDenyWrite, nint.Zero, 0, out storage));
            var savedYear = 0;
            try
            {
                // The year comes from its own stream first. Only the filtered HRESULT below is
                // swallowed, which leaves savedYear at 0; other failures, such as an oversized
                // stream, propagate.
                savedYear = ReadSavedYear(ReadStream(storage, "BasicFileInfo"));
            }
            catch (COMException ex) when (ex.HResult == unchecked((int)0x80030002))
            {
                // Some valid saved families have no BasicFileInfo stream.
            }
            Marshal.ThrowExceptionForHR(storage.EnumElements(0, nint.Zero, 0, out entries));
            var buffer = new STATSTG[1];
            // Looks at no more than 256 root entries. A RevitPreview stream without a valid PNG is
            // skipped so that a later one can still be tried.
            for (var scanned = 0; scanned < 256; scanned++)
            {
                Marshal.ThrowExceptionForHR(entries.Next(1, buffer, out var fetched));
                if (fetched == 0)
                {
                    break;
                }

                if (buffer[0].type == StreamElementType
                    && buffer[0].pwcsName.StartsWith("RevitPreview", StringComparison.OrdinalIgnoreCase))
                {
                    var png = ExtractPng(ReadStream(storage, buffer[0].pwcsName));
                    if (png is not null)
                    {
                        return new StoredFamilyInfo(png, savedYear);
                    }
                }
            }

            return new StoredFamilyInfo(null, savedYear);
        }
        finally
        {
            // Final release lets go of the COM objects as soon as the method ends rather than at
            // finalization; the enumerator goes first because it came from the storage.
            if (entries is not null) Marshal.FinalReleaseComObject(entries);
            if (storage is not null) Marshal.FinalReleaseComObject(storage);
        }
    }

    [SupportedOSPlatform("windows")]
    private static byte[] ReadStream(IStorage storage, string name)
    {
        IStream? stream = null;
        // Unmanaged int into which IStream.Read writes the number of bytes read; it is freed in
        // finally on every path.
        var count = Marshal.AllocCoTaskMem(sizeof(int));
        try
        {
            Marshal.ThrowExceptionForHR(storage.OpenStream(
                name, nint.Zero, 0x00000010, 0, out stream));
            stream.Stat(out var stat, 1);
            // The size is checked before allocating, so a corrupt size cannot force a huge array,
            // and the long cbSize fits the int cast below only after this check.
            if (stat.cbSize < 0 || stat.cbSize > MaximumStreamSize)
            {
                throw new InvalidDataException("The saved preview is too large.");
            }

            var data = new byte[(int)stat.cbSize];
            // A single Read must return every byte; a short read throws instead of handing back a
            // partly filled buffer.
            stream.Read(data, data.Length, count);
            if (Marshal.ReadInt32(count) != data.Length)
            {
                throw new EndOfStreamException("The saved preview is incomplete.");
            }

            return data;
        }
        finally
        {
            Marshal.FreeCoTaskMem(count);
            if (stream is not null) Marshal.FinalReleaseComObject(stream);
        }
    }

    /// <summary>Revit BasicFileInfo stores the displayed format in UTF-16LE text.</summary>
    public static int ReadSavedYear(ReadOnlySpan<byte> bytes)
    {
        var littleEndian = bytes.ToArray();
        // Some files expose the same UTF-16 text from an odd byte offset,
        // so the text is also decoded starting one byte in.
        var shiftedSource = bytes.Length > 0 ? bytes[1..].ToArray() : littleEndian;
        // These are tried in order: UTF-16LE from the first byte, UTF-16LE from the second byte,
        // then UTF-8, and the first one that matches decides the year. For empty input both UTF-16
        // sources are the same empty array, so nothing matches and 0 is returned.
        var sources = new[]
        {
            System.Text.Encoding.Unicode.GetString(littleEndian),
            System.Text.Encoding.Unicode.GetString(shiftedSource),
            System.Text.Encoding.UTF8.GetString(littleEndian)
        };
        foreach (var text in sources)
        {
            // Accepts a 20xx year after Format, or after Revit with an optional Architecture,
            // Structure or MEP edition, ignoring case and allowing a colon. For example, "Format:
            // 2023" gives 2023 and "Revit Architecture 2021" gives 2021, while "Format: 1999" does
            // not match.
            var match = System.Text.RegularExpressions.Regex.Match(
                text,
                @"(?:Format|Revit(?:\s+(?:Architecture|Structure|MEP))?)\s*:?\s*(20\d{2})\b",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase
                    | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            if (match.Success)
            {
                return int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        return 0;
    }

    public static byte[]? ExtractPng(ReadOnlySpan<byte> data)
    {
        var start = data.IndexOf(PngSignature);
        if (start < 0)
        {
            return null;
        }

        var offset = start + PngSignature.Length;
        var sawImage = false;
        var sawDataChunk = false;
        // Each chunk is length, type, data and CRC, so it takes length plus 12 bytes. The loop
        // stops once fewer than 12 bytes are left for another header and CRC.
        while (offset <= data.Length - 12)
        {
            var length = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(offset, 4));
            // Rejects a chunk whose data and CRC would run past the end of the buffer; comparing
            // against the remaining count avoids overflow in offset + length.
            if (length > MaximumStreamSize || length > data.Length - offset - 12)
            {
                return null;
            }

            var type = data.Slice(offset + 4, 4);
            if (!sawImage)
            {
                // The first chunk must be IHDR with 13 data bytes, and its width and height must
                // each lie between 1 and 8192.
                if (!type.SequenceEqual(Ihdr) || length != 13)
                {
                    return null;
                }

                var width = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(offset + 8, 4));
                var height = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(offset + 12, 4));
                if (width == 0 || height == 0 || width > 8192 || height > 8192)
                {
                    return null;
                }
                sawImage = true;
            }
            if (type.SequenceEqual(Idat))
            {
                sawDataChunk = true;
            }

            // Example: a signature at 0 puts the first chunk at 8. IHDR with 13 bytes moves offset
            // to 33, an IDAT with 100 bytes moves it to 145, and an empty IEND moves it to 157, so
            // the image returned is bytes 0 through 156.
            offset += (int)length + 12;
            if (type.SequenceEqual(Iend))
            {
                // IEND must be empty and must follow at least one IDAT. The copy ends at the IEND
                // CRC, so any trailing bytes are dropped.
                if (length != 0 || !sawDataChunk)
                {
                    return null;
                }
                return data.Slice(start, offset - start).ToArray();
            }
        }

        return null;
    }

    private static ReadOnlySpan<byte> PngSignature =>
        new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 };

    private static ReadOnlySpan<byte> Ihdr => "IHDR"u8;

    private static ReadOnlySpan<byte> Idat => "IDAT"u8;

    private static ReadOnlySpan<byte> Iend => "IEND"u8;

    /// <summary>
    /// Every method is declared in the COM interface's slot order because calls through a ComImport
    /// interface go by vtable position; removing or reordering an entry would invoke the wrong
    /// slot.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("0000000B-0000-0000-C000-000000000046")]
    private interface IStorage
    {
        [PreserveSig]
        int CreateStream([MarshalAs(UnmanagedType.LPWStr)] string name,
            int mode, int reserved1, int reserved2, out IStream stream);

        [PreserveSig]
        int OpenStream([MarshalAs(UnmanagedType.LPWStr)] string name,
            nint reserved1, int mode, int reserved2, out IStream stream);

        [PreserveSig]
        int CreateStorage([MarshalAs(UnmanagedType.LPWStr)] string name,
            int mode, int reserved1, int reserved2, out IStorage storage);

        [PreserveSig]
        int OpenStorage([MarshalAs(UnmanagedType.LPWStr)] string name,
            IStorage? priority, int mode, nint exclude, int reserved, out IStorage storage);

        [PreserveSig]
        int CopyTo(int count, nint interfaces, nint exclude, IStorage destination);

        [PreserveSig]
        int MoveElementTo([MarshalAs(UnmanagedType.LPWStr)] string name,
            IStorage destination, [MarshalAs(UnmanagedType.LPWStr)] string newName, int flags);

        [PreserveSig]
        int Commit(int flags);

        [PreserveSig]
        int Revert();

        [PreserveSig]
        int EnumElements(int reserved1, nint reserved2, int reserved3, out IEnumStorage entries);

        [PreserveSig]
        int DestroyElement([MarshalAs(UnmanagedType.LPWStr)] string name);

        [PreserveSig]
        int RenameElement([MarshalAs(UnmanagedType.LPWStr)] string oldName,
            [MarshalAs(UnmanagedType.LPWStr)] string newName);

        [PreserveSig]
        int SetElementTimes([MarshalAs(UnmanagedType.LPWStr)] string name,
            nint created, nint accessed, nint modified);

        [PreserveSig]
        int SetClass(ref Guid id);

        [PreserveSig]
        int SetStateBits(int bits, int mask);

        [PreserveSig]
        int Stat(out STATSTG stat, int flags);
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("0000000D-0000-0000-C000-000000000046")]
    private interface IEnumStorage
    {
        /// <summary>
        /// SizeParamIndex 0 makes the marshaller size the returned array from count, so the buffer
        /// passed in must hold at least count items.
        /// </summary>
        [PreserveSig]
        int Next(uint count, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)]
            STATSTG[] items, out uint fetched);

        [PreserveSig]
        int Skip(uint count);

        [PreserveSig]
        int Reset();

        [PreserveSig]
        int Clone(out IEnumStorage copy);
    }
}
