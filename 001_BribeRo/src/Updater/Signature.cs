/*
 * Decides whether a downloaded file can be accepted in two stages. The Windows trust API must
 * first verify the file's embedded signature, and then the signing certificate's simple name must
 * match an expected publisher. Problem is the only entry point: it calls Verify, and only a zero
 * result lets it go on to read the signer. Verify builds the native request structures by hand in
 * unmanaged memory, runs a verify call and a matching close call on the same request, and frees
 * everything in a finally block.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace BribeRo.Updater;

static class Signature
{
    // WinTrust, for one signed file: the embedded code-signing signature with
    // no UI, no revocation check (the machine may be off the internet), and
    // default certificate verification.
    const uint WTD_UI_NONE = 2;
    const uint WTD_REVOKE_NONE = 0;
    const uint WTD_CHOICE_FILE = 1;
    const uint WTD_STATEACTION_VERIFY = 1;
    const uint WTD_STATEACTION_CLOSE = 2;
    const uint WTD_REVOCATION_CHECK_NONE = 0x00000010;

    /// <summary>
    /// Returns zero when the file is trusted and an error code otherwise. The action GUID is
    /// marshalled as a pointer to the struct.
    /// </summary>
    [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    static extern int WinVerifyTrust(
        IntPtr hwnd,
        [MarshalAs(UnmanagedType.LPStruct)] Guid action,
        IntPtr data);

    /// <summary>
    /// The action identifier passed to both WinVerifyTrust calls; its value comes from the trust
    /// API and is not chosen here.
    /// </summary>
    static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// Field order and sizes must match the native layout, because the struct is copied byte for
    /// byte into unmanaged memory. cbStruct carries the struct's own size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WintrustFileInfo
    {
        public uint cbStruct;
        public IntPtr pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// The same rule applies here: adding, removing or reordering a field breaks the native call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WintrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    // Is the file validly signed by the publisher? The reason when it isn't,
    // e.g. "it is signed by <whom>, not <publisher>"; null when it is.
    public static string? Problem(string file, string publisher)
    {
        // X8 prints the two's-complement bits of a negative code; for example, -2146762496 is
        // shown as 0x800B0100.
        var trust = Verify(file);
        if (trust != 0) return $"its signature isn't valid (0x{trust:X8})";

        // This is reached only for a valid signature. The comparison ignores case, so an expected
        // name in capitals matches a mixed-case certificate name. A null signer never matches and
        // is reported as "nobody".
        var signer = Signer(file);
        return !string.Equals(signer, publisher, StringComparison.OrdinalIgnoreCase)
            ? $"it is signed by {signer ?? "nobody"}, not {publisher}"
            : null;
    }

    // Who a file is signed by: the simple name of its signing certificate.
    static string? Signer(string file)
    {
        try
        {
            // This reads the certificate that signed the file; its validity was already settled by
            // Verify.
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
            return certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
        }
        catch
        {
            return null;   // no signature to read
        }
    }

    static int Verify(string file)
    {
        // The path, file info and request each live in unmanaged memory. The two pointers start at
        // zero so the finally block frees only what was actually allocated.
        var path = Marshal.StringToHGlobalUni(file);
        var info = IntPtr.Zero;
        var data = IntPtr.Zero;
        try
        {
            var fileInfo = new WintrustFileInfo
            {
                cbStruct = (uint)Marshal.SizeOf<WintrustFileInfo>(),
                pcwszFilePath = path,
            };
            info = Marshal.AllocHGlobal(Marshal.SizeOf<WintrustFileInfo>());
            Marshal.StructureToPtr(fileInfo, info, fDeleteOld: false);

            // The union choice tells the API that pFile points at a file info. The verify state
            // action makes the API keep its state in hWVTStateData for the later close call.
            var request = new WintrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WintrustData>(),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_NONE,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = info,
                dwStateAction = WTD_STATEACTION_VERIFY,
                dwProvFlags = WTD_REVOCATION_CHECK_NONE,
            };
            data = Marshal.AllocHGlobal(Marshal.SizeOf<WintrustData>());
            Marshal.StructureToPtr(request, data, fDeleteOld: false);

            var result = WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, data);

            // A verification that isn't closed leaks its state.
            request = Marshal.PtrToStructure<WintrustData>(data);
            // The request is read back so that the hWVTStateData filled in by the first call
            // reaches the close call. The close result is ignored and the verify result is
            // returned.
            request.dwStateAction = WTD_STATEACTION_CLOSE;
            Marshal.StructureToPtr(request, data, fDeleteOld: false);
            WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, data);

            return result;
        }
        finally
        {
            if (data != IntPtr.Zero) Marshal.FreeHGlobal(data);
            if (info != IntPtr.Zero) Marshal.FreeHGlobal(info);
            Marshal.FreeHGlobal(path);
        }
    }
}
