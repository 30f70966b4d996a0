using System.IO;
using System.Text;

namespace BraleTra.Services.Risoluzioni;

/// <summary>Quello che si legge da un minidump: il codice della schermata blu, i suoi parametri e i driver caricati.</summary>
public sealed class DumpLetto
{
    public uint Codice { get; set; }
    public ulong[] Parametri { get; set; } = new ulong[4];
    /// <summary>I driver caricati, con l'indirizzo di partenza e la grandezza in memoria.</summary>
    public List<(string Nome, ulong Base, uint Grandezza)> Driver { get; set; } = new();
}

/// <summary>
/// La lettura dei minidump che Windows scrive a ogni schermata blu (C:\Windows\Minidump): solo
/// l'intestazione e l'elenco dei driver, quanto basta per dire in quale driver è caduto.
/// </summary>
public static class LetturaMinidump
{
    /// <summary>Il file letto; null se non è un minidump che si sa leggere.</summary>
    public static DumpLetto? LeggiFile(string file)
    {
        try { return Leggi(File.ReadAllBytes(file)); }
        catch { return null; }
    }

    /// <summary>
    /// L'intestazione comincia con "PAGE": "DU64" per i sistemi a 64 bit (codice a 0x38, parametri
    /// da 8 byte a 0x40, dati del triage a 0x2000), "DUMP" per quelli a 32 bit (codice a 0x28,
    /// parametri da 4 byte a 0x2C). L'elenco dei driver si legge solo nei 64 bit.
    /// </summary>
    internal static DumpLetto? Leggi(byte[] b)
    {
        if (b.Length < 0x60 || Encoding.ASCII.GetString(b, 0, 4) != "PAGE") return null;
        string tipo = Encoding.ASCII.GetString(b, 4, 4);
        var d = new DumpLetto();
        if (tipo == "DUMP")
        {
            d.Codice = BitConverter.ToUInt32(b, 0x28);
            for (int i = 0; i < 4; i++) d.Parametri[i] = BitConverter.ToUInt32(b, 0x2C + 4 * i);
            return d;
        }
        if (tipo != "DU64") return null;
        d.Codice = BitConverter.ToUInt32(b, 0x38);
        for (int i = 0; i < 4; i++) d.Parametri[i] = BitConverter.ToUInt64(b, 0x40 + 8 * i);
        try { LeggiDriver(b, d); } catch (ArgumentException) { } catch (IndexOutOfRangeException) { }
        return d;
    }

    /// <summary>
    /// Nel triage a 0x2000: a 0x30 l'inizio dell'elenco, a 0x34 quanti sono. Ogni voce è lunga
    /// 0x90: a 0 la posizione del nome (lunghezza in caratteri, poi il testo UTF-16), poi la voce
    /// del caricatore con l'indirizzo di partenza a 0x38 e la grandezza a 0x48.
    /// </summary>
    private static void LeggiDriver(byte[] b, DumpLetto d)
    {
        const int Triage = 0x2000;
        if (b.Length < Triage + 0x40) return;
        int inizio = BitConverter.ToInt32(b, Triage + 0x30);
        int quanti = BitConverter.ToInt32(b, Triage + 0x34);
        if (inizio <= 0 || quanti <= 0 || quanti > 2048) return;
        for (int i = 0; i < quanti; i++)
        {
            int voce = inizio + i * 0x90;
            if (voce + 0x90 > b.Length) break;
            int nome = BitConverter.ToInt32(b, voce);
            if (nome <= 0 || nome + 4 > b.Length) continue;
            int caratteri = BitConverter.ToInt32(b, nome);
            if (caratteri <= 0 || caratteri > 260 || nome + 4 + caratteri * 2 > b.Length) continue;
            d.Driver.Add((Encoding.Unicode.GetString(b, nome + 4, caratteri * 2),
                          BitConverter.ToUInt64(b, voce + 0x38), BitConverter.ToUInt32(b, voce + 0x48)));
        }
    }

    /// <summary>
    /// Il driver in cui cade uno degli indirizzi che la schermata blu porta nei parametri; fra più
    /// candidati vince uno che non è il nucleo di Windows. Vuoto se non si sa.
    /// </summary>
    public static string Colpevole(DumpLetto d)
    {
        if (d == null) return "";
        var trovati = d.Parametri.Where(p => p != 0)
            .SelectMany(p => d.Driver.Where(x => x.Grandezza > 0 && p >= x.Base && p < x.Base + x.Grandezza))
            .Select(x => x.Nome).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        return trovati.FirstOrDefault(n => !Nucleo.Contains(n)) ?? trovati.FirstOrDefault() ?? "";
    }

    private static readonly HashSet<string> Nucleo = new(StringComparer.OrdinalIgnoreCase) { "ntoskrnl.exe", "ntkrnlmp.exe", "hal.dll" };
}
