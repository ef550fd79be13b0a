/*
 * Stores, reads and deletes secrets in the Windows Credential Manager through the advapi32 Cred
 * functions. Each public method runs its native calls on the thread pool through Task.Run. Secrets
 * are written as UTF-16 bytes and read back by halving the byte count. All three methods name the
 * credential through Target, so an id written by StorePasswordAsync is found by the other two.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace ZalveBex.Security;

/// <summary>
/// Keeps secrets in the Windows Credential Manager as generic credentials named
/// "ZalveBex:{id}", so settings hold only the id that points at them.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsCredentialService
{
    private const int CredTypeGeneric = 1;
    private const int CredPersistLocalMachine = 2;
    /// <summary>
    /// The code CredDelete leaves when the target is absent; DeletePasswordAsync treats it as
    /// success.
    /// </summary>
    private const int ErrorNotFound = 1168;

    /// <summary>
    /// Field order and types must match the native credential structure, since CredRead's result is
    /// read with PtrToStructure and CredWrite takes it by reference; LastWritten holds the
    /// timestamp as a 64-bit value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Credential
    {
        public int Flags;
        public int Type;
        public string TargetName;
        public string? Comment;
        public long LastWritten;
        public int CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error read the failure code after a false return.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref Credential credential, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, int type, int flags, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, int type, int flags);

    /// <summary>
    /// Releases the block that CredRead allocated.
    /// </summary>
    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr buffer);

    private static string Target(string id) => "ZalveBex:" + id;

    public Task StorePasswordAsync(string id, string secret) => Task.Run(() =>
    {
        // Encoding.Unicode is UTF-16LE, two bytes per character: "abc" gives 6 bytes.
        byte[] blob = Encoding.Unicode.GetBytes(secret);
        // At least one byte is allocated so an empty secret still has a buffer; its recorded size
        // stays 0.
        IntPtr buffer = Marshal.AllocHGlobal(Math.Max(blob.Length, 1));
        try
        {
            Marshal.Copy(blob, 0, buffer, blob.Length);
            var credential = new Credential
            {
                Type = CredTypeGeneric,
                TargetName = Target(id),
                CredentialBlobSize = blob.Length,
                CredentialBlob = buffer,
                Persist = CredPersistLocalMachine,
                UserName = Environment.UserName
            };
            // The unmanaged buffer is freed in finally once CredWrite returns, whether it
            // succeeded or threw.
            if (!CredWrite(ref credential, 0))
                throw new InvalidOperationException($"Credential Manager refused the secret (error {Marshal.GetLastWin32Error()}).");
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    });

    /// <summary>The stored secret, or null when no credential has this id.</summary>
    public Task<string?> RetrievePasswordAsync(string id) => Task.Run<string?>(() =>
    {
        // Every false return from CredRead maps to null, whatever the error code.
        if (!CredRead(Target(id), CredTypeGeneric, 0, out IntPtr pointer)) return null;
        try
        {
            var credential = Marshal.PtrToStructure<Credential>(pointer);
            // The size is in bytes and PtrToStringUni takes characters: 6 bytes give 3 characters.
            return credential.CredentialBlobSize == 0
                ? string.Empty
                : Marshal.PtrToStringUni(credential.CredentialBlob, credential.CredentialBlobSize / 2);
        }
        finally
        {
            // Runs even when PtrToStructure throws, so the native block is always released.
            CredFree(pointer);
        }
    });

    /// <summary>Deleting an id that is not stored is not an error.</summary>
    public Task DeletePasswordAsync(string id) => Task.Run(() =>
    {
        // Only ERROR_NOT_FOUND is tolerated; any other failure code throws.
        if (!CredDelete(Target(id), CredTypeGeneric, 0) && Marshal.GetLastWin32Error() != ErrorNotFound)
            throw new InvalidOperationException($"Credential Manager could not delete the secret (error {Marshal.GetLastWin32Error()}).");
    });
}
