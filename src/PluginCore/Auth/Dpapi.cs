/*
 * Wraps the Windows data-protection calls in crypt32 to seal and unseal bytes with caller-supplied
 * entropy, returning null instead of throwing on any failure or on a non-Windows platform. Both
 * public methods share one routine. It pins the managed arrays, passes them as length-plus-pointer
 * blobs, copies the native output into a new array, and frees the native buffer, zeroing it first
 * when it held unsealed data.
 */
using System;
using System.Runtime.InteropServices;

namespace SelleLix.PluginCore.Auth
{
    public static class Dpapi
    {
        /// <summary>
        /// Mirrors the native blob: a byte count followed by a pointer, in that order, which
        /// Sequential layout preserves.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DataBlob
        {
            public int cbData;
            public IntPtr pbData;
        }

        /// <summary>
        /// Tells the API never to show a prompt; a call that would need one fails instead.
        /// </summary>
        private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptProtectData(
            ref DataBlob pDataIn, string? szDataDescr, ref DataBlob pOptionalEntropy,
            IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, ref DataBlob pDataOut);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptUnprotectData(
            ref DataBlob pDataIn, IntPtr ppszDataDescr, ref DataBlob pOptionalEntropy,
            IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, ref DataBlob pDataOut);

        /// <summary>
        /// Output buffers are allocated by the native API, so they are released with LocalFree
        /// rather than by the garbage collector.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr hMem);

        public static byte[]? Protect(byte[] data, byte[] entropy) => Run(data, entropy, protect: true);
        public static byte[]? Unprotect(byte[] data, byte[] entropy) => Run(data, entropy, protect: false);

        private static byte[]? Run(byte[] data, byte[] entropy, bool protect)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return null;

            // Pinning keeps the arrays from moving while native code reads them through raw
            // pointers; both handles are freed in finally.
            GCHandle dataH = GCHandle.Alloc(data, GCHandleType.Pinned);
            GCHandle entropyH = GCHandle.Alloc(entropy, GCHandleType.Pinned);
            DataBlob output = default(DataBlob);
            try
            {
                var input = new DataBlob { cbData = data.Length, pbData = dataH.AddrOfPinnedObject() };
                var ent = new DataBlob { cbData = entropy.Length, pbData = entropyH.AddrOfPinnedObject() };

                bool ok = protect
                    ? CryptProtectData(ref input, null, ref ent, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, ref output)
                    : CryptUnprotectData(ref input, IntPtr.Zero, ref ent, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, ref output);
                // A false return and a null output pointer both map to null, giving callers a
                // single failure signal.
                if (!ok || output.pbData == IntPtr.Zero) return null;

                var result = new byte[output.cbData];
                Marshal.Copy(output.pbData, result, 0, output.cbData);
                return result;
            }
            catch (Exception) { return null; }
            finally
            {
                if (output.pbData != IntPtr.Zero)
                {
                    // On unprotect the native buffer holds plaintext, so it is overwritten with
                    // zeros before being freed; sealed output is freed unchanged.
                    if (!protect) Marshal.Copy(new byte[output.cbData], 0, output.pbData, output.cbData);
                    LocalFree(output.pbData);
                }
                dataH.Free();
                entropyH.Free();
            }
        }
    }
}
