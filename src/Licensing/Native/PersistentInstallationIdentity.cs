/*
 * Gives a device one stable installation id, stored encrypted through the injected protector in a
 * file under an absolute root. Resolve takes a cross-process lock file before anything else. It
 * then returns the stored id if the file exists, or writes the proposed id when it does not. The
 * first caller to write wins, and later proposals are ignored.
 */
namespace Talnozo.Licensing.Native;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

public sealed class PersistentInstallationIdentity : INativeInstallationIdentity
{
    private static readonly UTF8Encoding Utf8 = new(false, true);
    private const string Prefix = "talnozo-installation-identity-v1\n";
    private readonly string root;
    private readonly string path;
    private readonly string lockPath;
    private readonly INativeByteProtector protector;

    public PersistentInstallationIdentity(string root, INativeByteProtector protector)
    {
        // The root must be fully qualified, so the identity location never depends on the current
        // directory.
        if (!Compatibility.RuntimeCompat.IsPathFullyQualified(root)) throw new ArgumentException("Absolute device identity root required.", nameof(root));
        this.root = Path.GetFullPath(root);
        path = Path.Combine(this.root, "installation-identity.bin");
        lockPath = path + ".lock";
        this.protector = protector ?? throw new ArgumentNullException(nameof(protector));
    }

    public string Resolve(string proposedInstallationId)
    {
        NativeWire.Uuid(proposedInstallationId);
        Directory.CreateDirectory(root);
        // The lock stays held across both the read and the create, so two processes cannot each
        // write a different id.
        using var handle = EnterExclusive();
        // Only a missing file or directory leads to creation; a corrupt or undecryptable file
        // throws rather than being replaced.
        try { return ReadExisting(); }
        catch (FileNotFoundException) { return Create(proposedInstallationId); }
        catch (DirectoryNotFoundException) { return Create(proposedInstallationId); }
    }

    private FileStream EnterExclusive()
    {
        IOException? last = null;
        // Retries 40 times with 25 ms sleeps, roughly one second, and then rethrows the last
        // sharing failure. Disposing the returned stream releases the lock, and the lock file
        // itself remains on disk.
        for (var attempt = 0; attempt < 40; attempt++)
        {
            try { return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException error) { last = error; Thread.Sleep(25); }
        }
        throw last ?? new IOException("Unable to acquire the installation identity lock.");
    }

    private string ReadExisting()
    {
        byte[]? plain = null;
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (file.Length <= 0 || file.Length > 4096) throw new NativeProtocolException();
        var protectedBytes = new byte[checked((int)file.Length)];
        Compatibility.RuntimeCompat.ReadExactly(file, protectedBytes);
        try
        {
            plain = protector.Unprotect(protectedBytes);
            var text = Utf8.GetString(plain);
            // The plaintext must be the prefix followed by exactly 36 characters, which must form
            // a canonical UUID.
            if (!text.StartsWith(Prefix, StringComparison.Ordinal) || text.Length != Prefix.Length + 36) throw new NativeProtocolException();
            var value = text.Substring(Prefix.Length);
            NativeWire.Uuid(value);
            return value;
        }
        finally { if (plain != null) Compatibility.RuntimeCompat.ZeroMemory(plain); }
    }

    private string Create(string proposedInstallationId)
    {
        string? temporary = null;
        var plain = Utf8.GetBytes(Prefix + proposedInstallationId);
        byte[]? protectedBytes = null;
        try
        {
            protectedBytes = protector.Protect(plain);
            if (protectedBytes.Length <= 0 || protectedBytes.Length > 4096) throw new NativeProtocolException();
            // Writing to a unique temp file with CreateNew and flushing to disk before the move
            // means the final path is never seen half-written.
            temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { file.Write(protectedBytes, 0, protectedBytes.Length); file.Flush(true); }
            File.Move(temporary, path); temporary = null;
            return proposedInstallationId;
        }
        finally
        {
            Compatibility.RuntimeCompat.ZeroMemory(plain);
            if (protectedBytes != null) Compatibility.RuntimeCompat.ZeroMemory(protectedBytes);
            // A leftover temp file is removed on failure, and cleanup errors are swallowed so the
            // original exception propagates.
            if (temporary != null) { try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        }
    }
}
