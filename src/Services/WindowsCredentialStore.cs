/*
 * Generic credentials in the Windows Credential Manager (advapi32 CredReadW, CredWriteW,
 * CredDeleteW), stored for the local machine user. Failures throw Win32Exception (and, where
 * advapi32 does not exist, DllNotFoundException or EntryPointNotFoundException); callers turn
 * them into notices.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace ZenbeRa.Windows.Services;

internal static class WindowsCredentialStore
{
    private const int CredTypeGeneric = 1;
    private const int CredPersistLocalMachine = 2;
    private const int ErrorNotFound = 1168;

    /// <summary>False when no credential has that target; the secret is read as UTF-8 text.</summary>
    public static bool TryRead(string target, out string? userName, out string? secret)
    {
        userName = null;
        secret = null;
        if (!CredRead(target, CredTypeGeneric, 0, out var handle))
        {
            var error = Marshal.GetLastWin32Error();
            if (error == ErrorNotFound) return false;
            throw new Win32Exception(error);
        }
        try
        {
            var credential = Marshal.PtrToStructure<Credential>(handle);
            userName = credential.UserName;
            secret = credential.CredentialBlobSize == 0
                ? string.Empty
                : Marshal.PtrToStringUTF8(credential.CredentialBlob, credential.CredentialBlobSize);
            return true;
        }
        finally
        {
            CredFree(handle);
        }
    }

    /// <summary>The secret is stored as UTF-8, which keeps a session of tokens under the 2,560-byte cap of a blob.</summary>
    public static void Write(string target, string userName, string secret)
    {
        var blob = Encoding.UTF8.GetBytes(secret);
        var blobPointer = Marshal.AllocHGlobal(Math.Max(blob.Length, 1));
        try
        {
            Marshal.Copy(blob, 0, blobPointer, blob.Length);
            var credential = new Credential
            {
                Type = CredTypeGeneric,
                TargetName = target,
                UserName = userName,
                CredentialBlob = blobPointer,
                CredentialBlobSize = blob.Length,
                Persist = CredPersistLocalMachine,
            };
            if (!CredWrite(ref credential, 0)) throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        finally
        {
            Marshal.FreeHGlobal(blobPointer);
        }
    }

    /// <summary>Deleting a credential that does not exist is not an error.</summary>
    public static void Delete(string target)
    {
        if (CredDelete(target, CredTypeGeneric, 0)) return;
        var error = Marshal.GetLastWin32Error();
        if (error != ErrorNotFound) throw new Win32Exception(error);
    }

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
        public string UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, int type, int flags, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref Credential credential, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, int type, int flags);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern void CredFree(IntPtr buffer);
}
