using System.Runtime.InteropServices;
using System.Text;

namespace Evvovel.Arc.Updater.Playtesting;

/// <summary>Thrown when the per-user protection cannot run right now; the store then keeps the session in memory only.</summary>
public sealed class PlaytestingSessionProtectionUnavailableException(string message, Exception? inner = null)
    : Exception(message, inner);

/// <summary>
/// Per-user encryption of the stored session. Windows has it (DPAPI, bound to the user account,
/// with the store's scope as extra entropy, header PTSESSION3). Elsewhere there is none:
/// ForCurrentUser returns null and the store keeps the file plain, readable by its owner only.
/// </summary>
public sealed class PlaytestingSessionProtection
{
    /// <summary>CRYPTPROTECT_UI_FORBIDDEN: never prompt, fail instead.</summary>
    private const int UiForbidden = 0x1;

    private PlaytestingSessionProtection(string header) => Header = header;

    /// <summary>
    /// ASCII, ending in a newline. PTSESSION2 files (the earlier, scope-less version) no longer
    /// match, so the store drops them instead of decrypting them.
    /// </summary>
    public string Header { get; }

    public static PlaytestingSessionProtection? ForCurrentUser() =>
        OperatingSystem.IsWindows() ? new PlaytestingSessionProtection("PTSESSION3\n") : null;

    public byte[] Protect(byte[] plain, string scope) => Run(plain, scope, protect: true);

    public byte[] Unprotect(byte[] cipher, string scope) => Run(cipher, scope, protect: false);

    private static byte[] Run(byte[] input, string scope, bool protect)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlaytestingSessionProtectionUnavailableException("Session protection is only available on Windows.");
        }
        var entropy = Encoding.UTF8.GetBytes(scope);
        var inputHandle = GCHandle.Alloc(input, GCHandleType.Pinned);
        var entropyHandle = GCHandle.Alloc(entropy, GCHandleType.Pinned);
        try
        {
            var inBlob = new DataBlob(input.Length, inputHandle.AddrOfPinnedObject());
            var entropyBlob = new DataBlob(entropy.Length, entropyHandle.AddrOfPinnedObject());
            bool ok;
            DataBlob outBlob;
            try
            {
                ok = protect
                    ? CryptProtectData(ref inBlob, null, ref entropyBlob, IntPtr.Zero, IntPtr.Zero, UiForbidden, out outBlob)
                    : CryptUnprotectData(ref inBlob, IntPtr.Zero, ref entropyBlob, IntPtr.Zero, IntPtr.Zero, UiForbidden, out outBlob);
            }
            catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
            {
                throw new PlaytestingSessionProtectionUnavailableException("Session protection is unavailable.", error);
            }
            if (!ok)
            {
                // A wrong scope or another user's file fails here; the store counts that as no session.
                throw new System.Security.Cryptography.CryptographicException(Marshal.GetLastPInvokeError());
            }
            try
            {
                var output = new byte[outBlob.Size];
                Marshal.Copy(outBlob.Data, output, 0, outBlob.Size);
                return output;
            }
            finally
            {
                LocalFree(outBlob.Data);
            }
        }
        finally
        {
            inputHandle.Free();
            entropyHandle.Free();
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DataBlob(int size, IntPtr data)
    {
        public int Size = size;
        public IntPtr Data = data;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DataBlob dataIn, string? description, ref DataBlob entropy,
        IntPtr reserved, IntPtr prompt, int flags, out DataBlob dataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref DataBlob dataIn, IntPtr description, ref DataBlob entropy,
        IntPtr reserved, IntPtr prompt, int flags, out DataBlob dataOut);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);
}
