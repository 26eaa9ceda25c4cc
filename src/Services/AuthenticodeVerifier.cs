namespace PhotoAny.Services;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using PhotoAny.Models;

/// <summary>
/// Checks a downloaded installer's Authenticode signature with the Windows trust API, then matches
/// the certificate that signed it against the configured publisher subject and thumbprints. Every
/// failure throws, including a machine without the trust API and a build with no publisher
/// configured, so an unverified installer is never accepted.
/// </summary>
public static class AuthenticodeVerifier
{
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    private const uint WtdUiNone = 2;
    private const uint WtdRevokeWholeChain = 1;
    private const uint WtdChoiceFile = 1;
    private const uint WtdStateActionVerify = 1;
    private const uint WtdStateActionClose = 2;
    private const uint WtdRevocationCheckChainExcludeRoot = 0x80;

    public static void Verify(string installerPath, LicenseSettings settings)
    {
        string fullPath = Path.GetFullPath(installerPath);
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException("Update installer does not exist.", fullPath);
        }

        X509Certificate2 signer;
        try
        {
            signer = VerifyTrustAndGetSigner(fullPath);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or PlatformNotSupportedException)
        {
            throw new PlatformNotSupportedException("Authenticode verification needs the Windows trust API, which this machine does not provide.", ex);
        }

        using (signer)
        {
            string expectedSubject = settings.UpdatePublisherSubject?.Trim() ?? string.Empty;
            HashSet<string> expectedThumbprints = (settings.UpdateCertificateThumbprints ?? [])
                .Select(NormalizeThumbprint)
                .Where(value => value.Length > 0)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // With nothing to match, any validly signed file would pass, so the check fails closed.
            if (expectedSubject.Length == 0 && expectedThumbprints.Count == 0)
            {
                throw new InvalidOperationException("No update publisher is configured, so the installer signer cannot be accepted.");
            }

            // The subject matches either the whole distinguished name or its common name.
            if (expectedSubject.Length > 0
                && !string.Equals(signer.Subject, expectedSubject, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(signer.GetNameInfo(X509NameType.SimpleName, false), expectedSubject, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Update installer publisher does not match the configured subject.");
            }

            if (expectedThumbprints.Count > 0 && !expectedThumbprints.Contains(NormalizeThumbprint(signer.Thumbprint)))
            {
                throw new InvalidOperationException("Update installer certificate thumbprint is not trusted.");
            }
        }

        AppLogService.Info("Update installer Authenticode signature and publisher verified.");
    }

    /// <summary>
    /// Runs WinVerifyTrust with the whole chain checked for revocation, then takes the signer
    /// certificate from the same verification state, so the certificate matched is the one that
    /// was verified.
    /// </summary>
    private static X509Certificate2 VerifyTrustAndGetSigner(string filePath)
    {
        IntPtr pathPointer = Marshal.StringToHGlobalUni(filePath);
        IntPtr fileInfoPointer = IntPtr.Zero;
        Guid action = GenericVerifyV2;
        WinTrustData data = default;
        bool stateOpened = false;
        try
        {
            WinTrustFileInfo fileInfo = new()
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                pcwszFilePath = pathPointer
            };
            fileInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
            Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);

            data = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = WtdUiNone,
                fdwRevocationChecks = WtdRevokeWholeChain,
                dwUnionChoice = WtdChoiceFile,
                pFile = fileInfoPointer,
                dwStateAction = WtdStateActionVerify,
                dwProvFlags = WtdRevocationCheckChainExcludeRoot
            };

            int result = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            stateOpened = true;
            if (result != 0)
            {
                throw new InvalidOperationException($"Update installer Authenticode verification failed (0x{result:X8}).");
            }

            IntPtr providerData = WTHelperProvDataFromStateData(data.hWVTStateData);
            IntPtr signer = providerData == IntPtr.Zero ? IntPtr.Zero : WTHelperGetProvSignerFromChain(providerData, 0, false, 0);
            IntPtr providerCert = signer == IntPtr.Zero ? IntPtr.Zero : WTHelperGetProvCertFromChain(signer, 0);
            // CRYPT_PROVIDER_CERT starts with a DWORD size, padded to pointer alignment, then the
            // certificate context.
            IntPtr certificateContext = providerCert == IntPtr.Zero ? IntPtr.Zero : Marshal.ReadIntPtr(providerCert, IntPtr.Size);
            if (certificateContext == IntPtr.Zero)
            {
                throw new InvalidOperationException("Update installer signer certificate could not be read.");
            }

            // The constructor duplicates the context, so it outlives the state closed below.
            return new X509Certificate2(certificateContext);
        }
        finally
        {
            if (stateOpened)
            {
                data.dwStateAction = WtdStateActionClose;
                WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            }

            if (fileInfoPointer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(fileInfoPointer);
            }

            Marshal.FreeHGlobal(pathPointer);
        }
    }

    /// <summary>
    /// Copies from certificate dialogs carry spaces, colons and an invisible direction mark.
    /// </summary>
    private static string NormalizeThumbprint(string? value)
    {
        return new string((value ?? string.Empty).Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
    }

    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionId, ref WinTrustData pWvtData);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperProvDataFromStateData(IntPtr hStateData);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperGetProvSignerFromChain(
        IntPtr pProvData,
        uint idxSigner,
        [MarshalAs(UnmanagedType.Bool)] bool fCounterSigner,
        uint idxCounterSigner);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperGetProvCertFromChain(IntPtr pSgnr, uint idxCert);

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        public IntPtr pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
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
}
