/*
 * Asks Windows through WinVerifyTrust whether a file is trusted, either by the signature inside
 * the file or through a system catalog that lists the file's hash. Each path fills its own union
 * struct, and Verifica copies that struct into unmanaged memory and points DatiFiducia at it.
 * AttendibileAncheDaCatalogo tries the catalog only after the embedded check fails, and
 * ChiLhaFirmato reads the signer's name separately from the signed file.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32.SafeHandles;

namespace BraleTra.Helpers;

/// <summary>
/// La firma digitale d'un eseguibile, verificata da Windows (WinVerifyTrust): quella scritta nel
/// file e, per i file di Windows che non la portano dentro, quella dei cataloghi di sistema.
/// Nessun controllo in rete: la revoca non si chiede.
/// </summary>
public static class FirmaDigitale
{
    private static readonly Guid VerificaGenerica = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    /// <summary>
    /// These values go into DatiFiducia in Verifica: SenzaFinestre into dwUIChoice, SoloCache into
    /// dwProvFlags, and UnFile or UnCatalogo into dwUnionChoice, which tells WinVerifyTrust which
    /// struct pUnion points to.
    /// </summary>
    private const uint SenzaFinestre = 2, SoloCache = 0x1000, UnFile = 1, UnCatalogo = 2;

    /// <summary>
    /// The field order and the Unicode charset must match the native layout, because WinVerifyTrust
    /// reads these fields by offset; cbStruct is filled from Marshal.SizeOf.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct InfoFile
    {
        public uint cbStruct;
        public string pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct InfoCatalogo
    {
        public uint cbStruct;
        public uint dwCatalogVersion;
        public string pcwszCatalogFilePath;
        public string pcwszMemberTag;
        public string pcwszMemberFilePath;
        public nint hMemberFile;
        public nint pbCalculatedFileHash;
        public uint cbCalculatedFileHash;
        public nint pcCatalogContext;
        public nint hCatAdmin;
    }

    /// <summary>
    /// This struct is passed by ref, so its field order must stay exactly as it is. Fields left at
    /// zero, such as fdwRevocationChecks, keep their default meaning.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DatiFiducia
    {
        public uint cbStruct;
        public nint pPolicyCallbackData, pSIPClientData;
        public uint dwUIChoice, fdwRevocationChecks, dwUnionChoice;
        public nint pUnion;
        public uint dwStateAction;
        public nint hWVTStateData, pwszURLReference;
        public uint dwProvFlags, dwUIContext;
        public nint pSignatureSettings;
    }

    /// <summary>
    /// The 260-character buffer is inline, so CryptCATCatalogInfoFromContext can write the catalog
    /// path straight into the struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct InfoDelCatalogo
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string wszCatalogFile;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(nint finestra, ref Guid azione, ref DatiFiducia dati);

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern bool CryptCATAdminAcquireContext(out nint admin, nint sottosistema, uint flag);

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern bool CryptCATAdminCalcHashFromFileHandle(SafeFileHandle file, ref uint lunghezza,
        [Out] byte[]? hash, uint flag);

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern nint CryptCATAdminEnumCatalogFromHash(nint admin, byte[] hash, uint lunghezza, uint flag,
        nint precedente);

    [DllImport("wintrust.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptCATCatalogInfoFromContext(nint catalogo, ref InfoDelCatalogo info, uint flag);

    [DllImport("wintrust.dll")]
    private static extern bool CryptCATAdminReleaseCatalogContext(nint admin, nint catalogo, uint flag);

    [DllImport("wintrust.dll")]
    private static extern bool CryptCATAdminReleaseContext(nint admin, uint flag);

    /// <summary>Se il file porta una firma valida, di un editore di cui Windows si fida.</summary>
    public static bool Attendibile(string file)
    {
        // A missing file returns false before any native call is made.
        if (!File.Exists(file)) return false;
        var info = new InfoFile { cbStruct = (uint)Marshal.SizeOf<InfoFile>(), pcwszFilePath = file };
        return Verifica(UnFile, info);
    }

    /// <summary>Come <see cref="Attendibile"/>, oppure firmato attraverso un catalogo di sistema.</summary>
    public static bool AttendibileAncheDaCatalogo(string file) => Attendibile(file) || DaCatalogo(file);

    /// <summary>Il nome di chi ha firmato il file (il soggetto del certificato); vuoto se non è firmato.</summary>
    public static string ChiLhaFirmato(string file)
    {
        try
        {
            // CreateFromSignedFile throws on an unsigned or unreadable file, and the catch turns
            // that into an empty name.
            using var certificato = new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
            return certificato.GetNameInfo(X509NameType.SimpleName, false) ?? "";
        }
        catch { return ""; }
    }

    private static bool DaCatalogo(string file)
    {
        if (!File.Exists(file)) return false;
        nint admin = 0;
        try
        {
            // These share flags let the file be opened even while another process has it open for
            // writing or deleting.
            using var h = File.OpenHandle(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            uint lunghezza = 0;
            // The first call passes no buffer and only gets the hash length; the second call fills
            // a buffer of that size.
            CryptCATAdminCalcHashFromFileHandle(h, ref lunghezza, null, 0);
            if (lunghezza == 0) return false;
            var hash = new byte[lunghezza];
            if (!CryptCATAdminCalcHashFromFileHandle(h, ref lunghezza, hash, 0)) return false;
            if (!CryptCATAdminAcquireContext(out admin, 0, 0)) return false;
            // Passing 0 as the previous catalog returns only the first catalog that lists this
            // hash.
            nint catalogo = CryptCATAdminEnumCatalogFromHash(admin, hash, lunghezza, 0, 0);
            if (catalogo == 0) return false;
            try
            {
                var infoCat = new InfoDelCatalogo { cbStruct = (uint)Marshal.SizeOf<InfoDelCatalogo>() };
                if (!CryptCATCatalogInfoFromContext(catalogo, ref infoCat, 0)) return false;
                var info = new InfoCatalogo
                {
                    cbStruct = (uint)Marshal.SizeOf<InfoCatalogo>(),
                    pcwszCatalogFilePath = infoCat.wszCatalogFile,
                    pcwszMemberTag = Convert.ToHexString(hash),
                    pcwszMemberFilePath = file,
                    hCatAdmin = admin,
                };
                return Verifica(UnCatalogo, info);
            }
            finally { CryptCATAdminReleaseCatalogContext(admin, catalogo, 0); }
        }
        catch { return false; }
        finally { if (admin != 0) CryptCATAdminReleaseContext(admin, 0); }
    }

    /// <summary>
    /// WinVerifyTrust expects pUnion to be a pointer, so the struct is copied into an HGlobal block
    /// that stays alive for the whole call.
    /// </summary>
    private static bool Verifica<T>(uint scelta, T unione) where T : struct
    {
        nint blocco = Marshal.AllocHGlobal(Marshal.SizeOf<T>());
        bool scritta = false;
        try
        {
            Marshal.StructureToPtr(unione, blocco, false);
            // The flag records that StructureToPtr has succeeded, so DestroyStructure frees the
            // marshalled strings only when they exist.
            scritta = true;
            var dati = new DatiFiducia
            {
                cbStruct = (uint)Marshal.SizeOf<DatiFiducia>(),
                dwUIChoice = SenzaFinestre,
                dwUnionChoice = scelta,
                pUnion = blocco,
                dwProvFlags = SoloCache,
            };
            var azione = VerificaGenerica;
            // Only a return value of 0 counts as trusted; any error code, or an exception caught
            // below, gives false.
            return WinVerifyTrust(-1, ref azione, ref dati) == 0;
        }
        catch { return false; }
        finally
        {
            if (scritta) Marshal.DestroyStructure<T>(blocco);
            // The block is freed on every path, including when marshalling or the call throws.
            Marshal.FreeHGlobal(blocco);
        }
    }
}
