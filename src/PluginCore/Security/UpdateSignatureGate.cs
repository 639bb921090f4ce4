/*
 * Decides whether a downloaded add-in DLL may be staged or applied by comparing its Authenticode
 * signature with that of the running add-in. Allow wraps Decide and logs each verdict. Decide
 * checks the platform first. It then verifies the running assembly and the candidate through
 * Verify (WinVerifyTrust), and last compares the thumbprints of their signing certificates from
 * SignerThumbprint. Any failed check, and any exception on the way, ends in false with a reason,
 * so a refusal never surfaces as an error.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace SelleLix.PluginCore.Security;

/// <summary>
/// Lets an update through only when its Authenticode signature verifies and it was signed by the
/// same certificate as the running add-in. Fails closed: an unsigned running add-in, an unsigned or
/// altered candidate, another signer, or a platform with no Authenticode verifier refuses the update.
/// </summary>
public static class UpdateSignatureGate
{
    /// <summary>
    /// Mirrors the native WINTRUST_FILE_INFO. Sequential layout keeps the field order the native
    /// call reads, and the path goes in as an unmanaged string pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public int cbStruct;
        public IntPtr pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// Mirrors the native WINTRUST_DATA field for field. cbStruct carries the marshalled size so
    /// the native side knows which layout it was handed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public int cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public int dwUIChoice;
        public int fdwRevocationChecks;
        public int dwUnionChoice;
        public IntPtr pFile;
        public int dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public int dwProvFlags;
        public int dwUIContext;
        public IntPtr pSignatureSettings;
    }

    private const int WTD_UI_NONE = 2;
    private const int WTD_REVOKE_NONE = 0;
    private const int WTD_CHOICE_FILE = 1;
    private const int WTD_STATEACTION_IGNORE = 0;
    /// <summary>
    /// Not readonly because it is passed by ref to WinVerifyTrust, which a static readonly field
    /// cannot be outside the static constructor.
    /// </summary>
    private static Guid WintrustActionGenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [DllImport("wintrust.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WinTrustData pWVTData);

    /// <summary>Whether <paramref name="dllPath"/> may be staged or applied; <paramref name="reason"/> says why.</summary>
    public static bool Allow(string dllPath, string version, string baseUrl, string host, string channelKey, string stage, out string reason)
    {
        bool ok = Decide(dllPath, out reason);
        // Decide sets reason on every path, so each line names the stage, the verdict and why.
        // Refusals log at Warn, allowed updates at Info.
        var line = $"{stage}: {(ok ? "allowed" : "REFUSED")} version={version} host={host} channel={channelKey} base_url={baseUrl} — {reason}";
        if (ok) PluginLog.Info("UpdateSignature", line);
        else PluginLog.Warn("UpdateSignature", line);
        return ok;
    }

    private static bool Decide(string dllPath, out string reason)
    {
        // Checked first: wintrust.dll exists only on Windows, so on any other platform the update
        // is refused without attempting the native call.
        if (Environment.OSVersion.Platform != PlatformID.Win32NT)
        {
            reason = "no Authenticode verifier on this platform, so the update's signature cannot be checked";
            return false;
        }
        try
        {
            // The host assembly, when set, is the signer reference; otherwise this library's own
            // assembly is.
            var running = (BuildInfo.HostAssembly ?? typeof(UpdateSignatureGate).Assembly).Location;
            // The running file must verify itself, or there is no signer to compare the update
            // with.
            if (Verify(running) != 0)
            {
                reason = "the running add-in is not signed, so no update can be checked against its signer";
                return false;
            }
            int status = Verify(dllPath);
            if (status != 0)
            {
                reason = $"the update's signature does not verify (WinVerifyTrust 0x{status:X8}): it is unsigned or was altered";
                return false;
            }
            // Both files have verified by now, so each has a signer certificate to read.
            // Thumbprints are hex strings, hence the case-insensitive compare.
            var expected = SignerThumbprint(running);
            var actual = SignerThumbprint(dllPath);
            if (!string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
            {
                reason = $"the update is signed by {actual}, not by the running add-in's signer {expected}";
                return false;
            }
            reason = "signature verified, signer " + actual;
            return true;
        }
        catch (Exception ex)
        {
            // Also covers a file that cannot be read or has no certificate; the exception's type
            // and message become the logged reason.
            reason = "signature check failed: " + ex.GetType().Name + ": " + ex.Message;
            return false;
        }
    }

    private static string SignerThumbprint(string path)
    {
        // CreateFromSignedFile pulls the certificate out of the file's Authenticode signature, and
        // the X509Certificate2 built from it supplies the Thumbprint. Both are disposed.
        using var signed = X509Certificate.CreateFromSignedFile(path);
        using var cert = new X509Certificate2(signed);
        return cert.Thumbprint;
    }

    /// <summary>WinVerifyTrust on a file: 0 when its Authenticode signature verifies.</summary>
    private static int Verify(string path)
    {
        IntPtr pathPtr = Marshal.StringToCoTaskMemUni(path);
        IntPtr filePtr = IntPtr.Zero;
        try
        {
            var file = new WinTrustFileInfo { cbStruct = Marshal.SizeOf<WinTrustFileInfo>(), pcwszFilePath = pathPtr };
            // pFile takes a pointer, so the struct is copied into fresh unmanaged memory; false,
            // because there is no earlier content to release.
            filePtr = Marshal.AllocCoTaskMem(file.cbStruct);
            Marshal.StructureToPtr(file, filePtr, false);
            var data = new WinTrustData
            {
                cbStruct = Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_NONE,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = filePtr,
                dwStateAction = WTD_STATEACTION_IGNORE,
            };
            // The -1 window handle together with WTD_UI_NONE keeps the check from showing UI. With
            // WTD_STATEACTION_IGNORE there is no state handle to close afterwards.
            return WinVerifyTrust(new IntPtr(-1), ref WintrustActionGenericVerifyV2, ref data);
        }
        finally
        {
            // filePtr is still zero if anything threw before the allocation, and both blocks are
            // freed whatever WinVerifyTrust returned.
            if (filePtr != IntPtr.Zero) Marshal.FreeCoTaskMem(filePtr);
            Marshal.FreeCoTaskMem(pathPtr);
        }
    }
}
