/*
 * Wraps the Windows DPAPI calls in crypt32 to turn a UTF-8 string into base64 ciphertext and back.
 * Protect and Unprotect only convert between text and bytes. Run copies the bytes into unmanaged
 * memory, calls the native function and copies the result back out.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace EcfSapAgente;

/// <summary>
/// DPAPI con alcance LOCAL_MACHINE: lo cifra esta máquina y solo esta máquina lo lee.
/// Así la contraseña de SAP no queda en claro en los archivos del agente.
/// </summary>
public static class Dpapi
{
    /// <summary>
    /// These flags give machine scope when encrypting and forbid any prompt, so a scheduled run
    /// cannot block waiting for input.
    /// </summary>
    private const int LocalMachine = 4;
    private const int UiForbidden = 1;

    /// <summary>
    /// Matches the native blob layout: a byte count followed by a data pointer, in that order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Blob { public int Size; public IntPtr Data; }

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptProtectData(ref Blob input, string desc,
        IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, ref Blob output);

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptUnprotectData(ref Blob input, IntPtr desc,
        IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, ref Blob output);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr mem);

    private static byte[] Run(byte[] data, bool protect)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("DPAPI solo existe en Windows.");

        // The input buffer is allocated here and freed with FreeHGlobal. The output buffer is
        // allocated by DPAPI and must be released with LocalFree.
        var inp = new Blob { Size = data.Length, Data = Marshal.AllocHGlobal(data.Length) };
        var outp = new Blob();
        try
        {
            Marshal.Copy(data, 0, inp.Data, data.Length);
            bool ok = protect
                ? CryptProtectData(ref inp, "e-CF SAP", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                                   LocalMachine | UiForbidden, ref outp)
                : CryptUnprotectData(ref inp, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                                     UiForbidden, ref outp);
            // SetLastError on the imports is what lets the Win32 error code be read here.
            if (!ok)
                throw new InvalidOperationException($"DPAPI falló (error {Marshal.GetLastWin32Error()}).");
            var res = new byte[outp.Size];
            Marshal.Copy(outp.Data, res, 0, outp.Size);
            return res;
        }
        finally
        {
            Marshal.FreeHGlobal(inp.Data);
            // The output pointer stays zero when the call fails without allocating, so it is freed
            // only when set.
            if (outp.Data != IntPtr.Zero) LocalFree(outp.Data);
        }
    }

    public static string Protect(string plain) =>
        Convert.ToBase64String(Run(Encoding.UTF8.GetBytes(plain), protect: true));

    /// <summary>
    /// Decryption passes only the no-prompt flag. Invalid base64 throws FormatException before any
    /// native call is made.
    /// </summary>
    public static string Unprotect(string b64) =>
        Encoding.UTF8.GetString(Run(Convert.FromBase64String(b64), protect: false));
}
