using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using BraleTra.Services;

namespace BraleTra.Helpers;

/// <summary>
/// Cancellare dentro una cartella verificata, senza farsi portare altrove da un collegamento.
///
/// <para>Ogni file si apre senza seguire i collegamenti, e si chiede a Windows dove sta davvero
/// il file aperto: solo se sta sotto la radice verificata lo si toglie, attraverso quello stesso
/// aperto. Così un collegamento messo al posto d'una cartella mentre si lavora non porta la
/// cancellazione fuori. Con una zona di sicurezza aperta (<see cref="ZonaAperta"/>) il file vi
/// viene messo da parte invece di sparire.</para>
/// </summary>
public static class CancellaDentro
{
    /// <summary>Come si apre un file in prova (<see cref="ProvaApertura"/>).</summary>
    public static class StatoApertura
    {
        /// <summary>Nessuno lo tiene: si può togliere adesso.</summary>
        public const int Libero = 0;
        /// <summary>Lo tiene aperto un programma che ci sta lavorando.</summary>
        public const int InUso = 1;
        /// <summary>Non si apre per altri motivi (sparito, in cancellazione, illeggibile): non dice che
        /// un programma ci lavori.</summary>
        public const int Occupato = 2;
        /// <summary>Accesso negato.</summary>
        public const int ColpitoDaAccessNegato = 3;
    }

    /// <summary>Com'è andata la pulizia d'una cartella di lavoro d'un programma.</summary>
    public readonly record struct EsitoCartellaDiLavoro(long Liberati, int Tolti, int Saltati, bool InUso);

    /// <summary>La zona di sicurezza della pulizia in corso, o null: allora si cancella davvero.</summary>
    public static ZonaDiSicurezza.Pulizia? ZonaAperta { get; set; }

    private const uint LeggiDati = 0x1, LeggiAttributi = 0x80, Elimina = 0x10000, Sincronizza = 0x100000;
    private const uint CondividiLettura = 1, CondividiScrittura = 2, CondividiEliminazione = 4;
    private const uint ApriEsistente = 3, SenzaSeguireCollegamenti = 0x200000, AncheCartelle = 0x02000000;
    private const int InfoDiRinomina = 3, InfoDiEliminazione = 4;
    private const int ErroreCondivisione = 32, ErroreAccessoNegato = 5;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string nome, uint accesso, uint condivisione, nint sicurezza,
        uint come, uint flag, nint modello);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandle(SafeFileHandle h, StringBuilder percorso, uint lunghezza, uint flag);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetLongPathName(string corto, StringBuilder lungo, uint lunghezza);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(SafeFileHandle h, int classe, nint dati, uint lunghezza);

    /// <summary>
    /// Toglie il file, purché stia davvero sotto <paramref name="radice"/>; con una zona aperta lo
    /// mette da parte lì. Un errore si lancia: chi chiama conta il file come saltato.
    /// </summary>
    public static void File(string file, string radice)
    {
        using var h = ApriPerSpostare(file);
        var dove = Finale(h);
        if (dove.Length == 0 || string.IsNullOrEmpty(radice) || !StaSotto(dove, radice))
            throw new IOException("il file non sta nella cartella verificata: " + file);
        if (ZonaAperta is { } zona && zona.MettiDaParte(h, file)) return;
        CancellaAperto(h);
    }

    /// <summary>Se <paramref name="percorso"/> sta sotto <paramref name="radice"/> (la radice stessa no).</summary>
    public static bool StaSotto(string percorso, string radice)
    {
        if (string.IsNullOrEmpty(percorso) || string.IsNullOrEmpty(radice)) return false;
        var r = radice.TrimEnd('\\', '/') + "\\";
        return percorso.StartsWith(r, StringComparison.OrdinalIgnoreCase) && percorso.Length > r.Length;
    }

    /// <summary>Dove porta davvero la cartella, collegamenti seguiti; vuoto se non si apre.</summary>
    public static string PercorsoReale(string cartella)
    {
        if (string.IsNullOrEmpty(cartella)) return "";
        try
        {
            using var h = Apri(cartella, LeggiAttributi, CondividiLettura | CondividiScrittura | CondividiEliminazione,
                AncheCartelle);
            return Finale(h);
        }
        catch { return ""; }
    }

    /// <summary>
    /// La cartella come la dice Windows, se è una cartella vera che non porta altrove con un
    /// collegamento; vuota altrimenti.
    /// </summary>
    public static string RadiceVerificata(string cartella)
    {
        try
        {
            if (string.IsNullOrEmpty(cartella) || !Directory.Exists(cartella)) return "";
            if (new DirectoryInfo(cartella).Attributes.HasFlag(FileAttributes.ReparsePoint)) return "";
            var reale = PercorsoReale(cartella);
            var chiesta = InFormaLunga(Path.GetFullPath(cartella)).TrimEnd('\\', '/');
            return string.Equals(reale.TrimEnd('\\', '/'), chiesta, StringComparison.OrdinalIgnoreCase) ? reale : "";
        }
        catch { return ""; }
    }

    /// <summary>Il percorso coi nomi lunghi al posto di quelli brevi (PROGRA~1); com'è se non si può.</summary>
    public static string InFormaLunga(string percorso)
    {
        if (string.IsNullOrEmpty(percorso) || !percorso.Contains('~')) return percorso ?? "";
        try
        {
            var sb = new StringBuilder(1024);
            uint n = GetLongPathName(percorso, sb, (uint)sb.Capacity);
            return n > 0 && n < sb.Capacity ? sb.ToString() : percorso;
        }
        catch { return percorso; }
    }

    /// <summary>
    /// Prova ad aprire il file: in esclusiva, per sapere se qualcuno lo tiene aperto; altrimenti
    /// per toglierlo, per sapere se adesso si può. Restituisce uno degli <see cref="StatoApertura"/>.
    /// </summary>
    public static int ProvaApertura(string file, bool sondaInEsclusiva)
    {
        uint accesso = sondaInEsclusiva ? LeggiDati : Elimina;
        uint condivisione = sondaInEsclusiva ? 0 : CondividiLettura | CondividiScrittura | CondividiEliminazione;
        try
        {
            using var h = CreateFile(file, accesso, condivisione, 0, ApriEsistente, SenzaSeguireCollegamenti, 0);
            if (!h.IsInvalid) return StatoApertura.Libero;
            return Marshal.GetLastWin32Error() switch
            {
                ErroreCondivisione => StatoApertura.InUso,
                ErroreAccessoNegato => StatoApertura.ColpitoDaAccessNegato,
                _ => StatoApertura.Occupato,
            };
        }
        catch (DllNotFoundException) { return StatoApertura.Occupato; }
        catch (EntryPointNotFoundException) { return StatoApertura.Occupato; }
    }

    /// <summary>
    /// Toglie i file della cartella di lavoro d'un programma tutti insieme: se anche uno solo è
    /// aperto da un programma, o è più recente di <paramref name="limite"/>, la cartella si lascia
    /// intera, per non lasciare a metà il lavoro di chi la usa.
    /// </summary>
    public static EsitoCartellaDiLavoro CartellaDiLavoro(IReadOnlyList<(string File, long Byte, DateTime Data)> fileDelGruppo,
        DateTime? limite, string radice)
    {
        foreach (var f in fileDelGruppo)
        {
            if (limite != null && f.Data > limite) return new EsitoCartellaDiLavoro(0, 0, 0, true);
            if (ProvaApertura(f.File, sondaInEsclusiva: true) == StatoApertura.InUso)
                return new EsitoCartellaDiLavoro(0, 0, fileDelGruppo.Count, true);
        }
        long liberati = 0;
        int tolti = 0, saltati = 0;
        bool inUso = false;
        foreach (var f in fileDelGruppo)
        {
            try
            {
                File(f.File, radice);
                liberati += f.Byte;
                tolti++;
            }
            catch
            {
                saltati++;
                // A program that opened the file meanwhile keeps the folder.
                if (ProvaApertura(f.File, sondaInEsclusiva: true) == StatoApertura.InUso) inUso = true;
            }
        }
        return new EsitoCartellaDiLavoro(liberati, tolti, saltati, inUso);
    }

    /// <summary>
    /// Tiene aperta la cartella perché nessuno la tolga o la rinomini finché la si usa, e dice dove
    /// porta davvero (<paramref name="vero"/>). Null se non si apre.
    /// </summary>
    public static IDisposable? TieniFerma(string cartella, out string vero)
    {
        vero = "";
        try
        {
            var h = Apri(cartella, LeggiAttributi | LeggiDati, CondividiLettura | CondividiScrittura, AncheCartelle);
            vero = Finale(h);
            return h;
        }
        catch { return null; }
    }

    /// <summary>Apre il file (senza seguire i collegamenti) così che si possa rinominare o togliere.</summary>
    public static SafeFileHandle ApriPerSpostare(string file) =>
        Apri(file, Elimina | LeggiAttributi | Sincronizza, CondividiLettura | CondividiScrittura | CondividiEliminazione,
            SenzaSeguireCollegamenti);

    /// <summary>Rinomina (o sposta sullo stesso disco) il file già aperto.</summary>
    public static void RinominaAperto(SafeFileHandle h, string destinazione)
    {
        // FILE_RENAME_INFO: flags, then the root handle aligned to a pointer, the name length in
        // bytes and the name.
        int radice = IntPtr.Size, lunghezzaIn = radice + IntPtr.Size, nomeIn = lunghezzaIn + 4;
        var nome = Encoding.Unicode.GetBytes(destinazione);
        int dimensione = nomeIn + nome.Length + 2;
        nint blocco = Marshal.AllocHGlobal(dimensione);
        try
        {
            for (int i = 0; i < dimensione; i++) Marshal.WriteByte(blocco, i, 0);
            Marshal.WriteInt32(blocco, lunghezzaIn, nome.Length);
            Marshal.Copy(nome, 0, blocco + nomeIn, nome.Length);
            if (!SetFileInformationByHandle(h, InfoDiRinomina, blocco, (uint)dimensione))
                throw Errore(Marshal.GetLastWin32Error(), destinazione);
        }
        finally { Marshal.FreeHGlobal(blocco); }
    }

    /// <summary>
    /// Sposta una cartella (sullo stesso disco) attraverso la cartella aperta, dopo aver visto che
    /// è vera, che sta dove dice e che non è protetta. Se si rifiuta, <paramref name="perche"/> dice
    /// il motivo.
    /// </summary>
    public static bool SpostaCartella(string da, string a, out string perche)
    {
        perche = "";
        try
        {
            if (RadiceVerificata(da).Length == 0)
            {
                perche = "la cartella non c'è, o porta altrove con un collegamento";
                return false;
            }
            if (SafetyGuard.IsProtectedFolder(da, residuo: true))
            {
                perche = "è una cartella protetta";
                return false;
            }
            using var h = Apri(da, Elimina | LeggiAttributi | Sincronizza,
                CondividiLettura | CondividiScrittura | CondividiEliminazione, AncheCartelle | SenzaSeguireCollegamenti);
            if (!string.Equals(Finale(h).TrimEnd('\\'), Path.GetFullPath(da).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            {
                perche = "la cartella non sta più dove dice il nome";
                return false;
            }
            RinominaAperto(h, Path.GetFullPath(a));
            return true;
        }
        catch (Exception e)
        {
            perche = e.Message;
            return false;
        }
    }

    private static void CancellaAperto(SafeFileHandle h)
    {
        nint blocco = Marshal.AllocHGlobal(4);
        try
        {
            Marshal.WriteInt32(blocco, 1);
            if (!SetFileInformationByHandle(h, InfoDiEliminazione, blocco, 1))
                throw Errore(Marshal.GetLastWin32Error(), "");
        }
        finally { Marshal.FreeHGlobal(blocco); }
    }

    private static SafeFileHandle Apri(string percorso, uint accesso, uint condivisione, uint flag)
    {
        var h = CreateFile(percorso, accesso, condivisione, 0, ApriEsistente, flag, 0);
        if (h.IsInvalid) throw Errore(Marshal.GetLastWin32Error(), percorso);
        return h;
    }

    /// <summary>Dove sta l'aperto, con la lettera del disco e senza il prefisso \\?\.</summary>
    private static string Finale(SafeFileHandle h)
    {
        var sb = new StringBuilder(1024);
        uint n = GetFinalPathNameByHandle(h, sb, (uint)sb.Capacity, 0);
        if (n == 0 || n >= sb.Capacity) return "";
        var p = sb.ToString();
        if (p.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) return @"\\" + p[8..];
        return p.StartsWith(@"\\?\", StringComparison.Ordinal) ? p[4..] : p;
    }

    private static IOException Errore(int codice, string percorso) =>
        new(new Win32Exception(codice).Message + (percorso.Length > 0 ? ": " + percorso : ""),
            unchecked((int)0x80070000) | codice);
}
