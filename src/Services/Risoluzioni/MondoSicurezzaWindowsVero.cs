using System.Globalization;
using System.IO;
using System.Management;
using Microsoft.Win32;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// La sicurezza di Windows vera: BitLocker dell'unità di sistema (Win32_EncryptableVolume, con le
/// sue chiavi di ripristino), l'avvio protetto e l'aggiornamento dei certificati del 2023 dal
/// registro, la copia della chiave annotata nelle impostazioni, la versione di Windows.
/// </summary>
public sealed class MondoSicurezzaWindowsVero : IMondoSicurezzaWindows
{
    private const string SpazioBitLocker = @"root\CIMV2\Security\MicrosoftVolumeEncryption";
    /// <summary>Il tipo di protezione «password numerica»: la chiave di ripristino.</summary>
    private const int PasswordNumerica = 3;

    private static string UnitaDiSistema =>
        (Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? @"C:\").TrimEnd('\\');

    public FattiSicurezzaWindows Leggi()
    {
        var f = new FattiSicurezzaWindows { Adesso = DateTime.Now };
        try
        {
            using var volume = Volume();
            if (volume is not null)
            {
                f.Cifratura = Cifratura(Numero(volume["ConversionStatus"]), Numero(volume["ProtectionStatus"]));
                var id = IdDelleChiavi(volume);
                f.IdChiavi = id;
                f.IdChiave = id.FirstOrDefault() ?? "";
                f.HaChiaveDiRipristino = id.Count > 0;
            }
        }
        catch (Exception ex)
        {
            // Senza i permessi di amministratore BitLocker non risponde: resta «non letto».
            Log.Warn("mondo-sicurezza", "bitlocker: " + ex.Message);
            f.Cifratura = StatoCifratura.NonLetto;
            f.HaChiaveDiRipristino = null;
        }

        LeggiCopiaSalvata(f);

        try
        {
            using var sb = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State");
            f.AvvioProtettoAcceso = sb?.GetValue("UEFISecureBootEnabled") is int acceso ? acceso != 0 : null;
            using var cert = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\Servicing");
            f.StatoCertificati = cert?.GetValue("UEFICA2023Status") as string ?? "";
            f.ErroreCertificati = cert?.GetValue("UEFICA2023Error") is int errore ? errore : 0;
        }
        catch (Exception ex) { Log.Warn("mondo-sicurezza", "avvio protetto: " + ex.Message); }

        try { f.PcGestito = PcGestito.Adesso(); } catch { f.PcGestito = null; }
        (f.Prodotto, f.Versione, f.Edizione, f.TipoProdotto) = DottoreSicurezzaWindows.LeggiVersioneDelPc();
        return f;
    }

    /// <summary>
    /// Da ConversionStatus (0 decifrato, 1 cifrato, 2 e 4 in cifratura, 3 e 5 in decifratura) e
    /// ProtectionStatus (1 protezione attiva): un disco cifrato con la protezione sospesa è «in attesa».
    /// </summary>
    internal static StatoCifratura Cifratura(int conversione, int protezione) => conversione switch
    {
        0 => StatoCifratura.NonCifrato,
        1 => protezione == 1 ? StatoCifratura.Cifrato : StatoCifratura.InAttesa,
        2 or 3 or 4 or 5 => StatoCifratura.InCifratura,
        _ => StatoCifratura.NonLetto,
    };

    /// <summary>Legge la copia annotata da DottoreSicurezzaWindows: "id;id|aaaa-mm-gg|percorso".</summary>
    private static void LeggiCopiaSalvata(FattiSicurezzaWindows f)
    {
        var parti = (AppSettings.Current.ChiaveBitLockerSalvata ?? "").Split('|');
        if (parti.Length < 3) return;
        f.ChiaveSalvataId = parti[0];
        f.ChiaveSalvataDove = parti[2];
        if (DateTime.TryParseExact(parti[1], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var il))
            f.ChiaveSalvataIl = il;
        f.UnitaDellaCopiaCollegata = DottoreSicurezzaWindows.UnitaCollegata(f.ChiaveSalvataDove);
        try { f.ChiaveSalvataCiE = File.Exists(f.ChiaveSalvataDove) || Directory.Exists(f.ChiaveSalvataDove); }
        catch { f.ChiaveSalvataCiE = null; }
    }

    /// <summary>La chiave di ripristino vera, con le altre dell'unità.</summary>
    public ChiaveBitLocker LeggiChiave()
    {
        using var volume = Volume() ?? throw new InvalidOperationException("volume di sistema non trovato");
        var chiavi = new List<ChiaveBitLocker>();
        foreach (var id in IdDelleChiavi(volume))
        {
            var entrata = volume.GetMethodParameters("GetKeyProtectorNumericalPassword");
            entrata["VolumeKeyProtectorID"] = id;
            using var uscita = volume.InvokeMethod("GetKeyProtectorNumericalPassword", entrata, null);
            if (Numero(uscita?["ReturnValue"]) == 0 && uscita?["NumericalPassword"] is string password && password.Length > 0)
                chiavi.Add(new ChiaveBitLocker { Id = id, Password = password });
        }
        if (chiavi.Count == 0) throw new InvalidOperationException("l'unità non ha una chiave di ripristino");
        var prima = chiavi[0];
        prima.Altre = chiavi.Skip(1).ToList();
        return prima;
    }

    private static ManagementObject? Volume()
    {
        using var cerca = new ManagementObjectSearcher(SpazioBitLocker,
            "SELECT * FROM Win32_EncryptableVolume WHERE DriveLetter = '" + UnitaDiSistema + "'");
        return cerca.Get().Cast<ManagementObject>().FirstOrDefault();
    }

    private static List<string> IdDelleChiavi(ManagementObject volume)
    {
        var entrata = volume.GetMethodParameters("GetKeyProtectors");
        entrata["KeyProtectorType"] = PasswordNumerica;
        using var uscita = volume.InvokeMethod("GetKeyProtectors", entrata, null);
        return uscita?["VolumeKeyProtectorID"] is string[] id ? id.Where(x => !string.IsNullOrEmpty(x)).ToList() : new List<string>();
    }

    private static int Numero(object? valore)
    {
        try { return valore == null ? -1 : Convert.ToInt32(valore, CultureInfo.InvariantCulture); }
        catch { return -1; }
    }
}

/// <summary>Il mondo che non legge niente: la diagnosi dice che la sicurezza non si è potuta leggere.</summary>
public sealed class MondoSicurezzaWindowsVuoto : IMondoSicurezzaWindows
{
    public FattiSicurezzaWindows Leggi() => new() { Letti = false };
    public ChiaveBitLocker LeggiChiave() => throw new InvalidOperationException("la chiave non si legge da qui");
}
