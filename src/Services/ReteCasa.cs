/*
 * Decides whether a connected network should be switched from public to private, makes the switch
 * through the Windows NetworkListManager COM object, and can switch it back.
 * MondoTipoDiReteVero.Leggi gathers the connected networks, their category and the oldest profile
 * creation date from the registry into a FattiTipoDiRete. ReteDiCasa turns those facts into a
 * candidate network and a check entry without touching the system. CuraReteCasa reads, calls
 * Imposta, then reads again to confirm the change before recording it in RegistroCure, so that
 * Annulla, registered under the Ripristino key, can later set the network back to public.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraleTra.Helpers;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.Services;

public sealed class ReteCollegata
{
    public string Nome { get; set; } = "";
    /// <summary>0 = Pubblica, 1 = Privata, 2 = Dominio.</summary>
    public int Categoria { get; set; }
    /// <summary>Prima volta vista; null se la data del profilo non si legge.</summary>
    public DateTime? VistaLaPrimaVolta { get; set; }
}

/// <summary>
/// Letti starts true and is cleared only when reading fails. PcGestito stays null when the
/// managed-PC check throws. Adesso is the reference time for the seven-day age test.
/// </summary>
public sealed class FattiTipoDiRete
{
    public List<ReteCollegata> Reti { get; set; } = new();
    public bool? PcGestito { get; set; }
    public bool Letti { get; set; } = true;
    public DateTime Adesso { get; set; } = DateTime.Now;
}

/// <summary>La logica senza toccare il mondo — categoria 0 pubblica, 1 privata, 2 dominio.</summary>
public static class ReteDiCasa
{
    public const int Pubblica = 0;
    public const int Privata = 1;
    public const int Dominio = 2;
    /// <summary>Giorni dopo cui una rete conta come abituale.</summary>
    public const int GiorniAbituale = 7;

    /// <summary>
    /// La prima rete collegata pubblica, con un nome e vista da almeno <see cref="GiorniAbituale"/> giorni;
    /// <c>null</c> se i dati mancano, se il computer è gestito o se c'è una rete di dominio.
    /// </summary>
    public static ReteCollegata? DaGuardare(FattiTipoDiRete f)
    {
        // A PcGestito of null counts the same as true, so nothing is proposed unless the computer
        // is known to be unmanaged.
        if (f == null || !f.Letti || f.PcGestito != false || f.Reti == null)
            return null;
        // Una rete di dominio: non si tocca niente.
        if (f.Reti.Any(r => r.Categoria == ReteDiCasa.Dominio)) return null;
        // Networks without a readable first date never qualify. Example: with Adesso on day 10 and
        // a first sighting on day 3, the difference is 7 days and the network qualifies; a
        // sighting on day 4 gives 6 days and the network is skipped.
        return f.Reti.FirstOrDefault(r =>
            r.Categoria == ReteDiCasa.Pubblica
            && r.Nome.Trim().Length > 0
            && r.VistaLaPrimaVolta is DateTime d
            && (f.Adesso - d).TotalDays >= ReteDiCasa.GiorniAbituale);
    }

    /// <summary>
    /// Returns a "verifica" entry pointing at the rete.rendi-privata repair when DaGuardare finds a
    /// candidate, an "ok" entry when every connected network is private, and null otherwise.
    /// </summary>
    public static VoceControllo? Voce(FattiTipoDiRete f)
    {
        var r = DaGuardare(f);
        if (r is not null)
        {
            return new()
            {
                Area = Loc.T("Rete", "Network"),
                Titolo = Loc.T("Tipo di rete", "Network type"),
                Gravita = "verifica",
                Esito = Loc.T(
                    "Il computer tratta la rete “{0}” come quella di un bar.",
                    "The computer treats the “{0}” network like a café's.",
                    r.Nome),
                Perche = Loc.T(
                    "È impostata come pubblica: stampanti e altri computer di casa non si vedono. Va bene fuori casa; se è la rete di casa o dell'ufficio si può rendere privata.",
                    "It's set as public: home printers and other computers can't be seen. That's fine away from home; if it's your home or office network, it can be made private."),
                Risoluzione = "rete.rendi-privata",
            };
        }
        // The guards are repeated because a null from DaGuardare can also just mean there is no
        // old public network. The empty-list test stops All from returning true on zero networks.
        if (f is null || !f.Letti || f.PcGestito != false || f.Reti is null || f.Reti.Count == 0)
            return null;
        // Solo se tutte le reti collegate sono private.
        if (!f.Reti.All(x => x.Categoria == ReteDiCasa.Privata)) return null;
        return new()
        {
            Area = Loc.T("Rete", "Network"),
            Titolo = Loc.T("Tipo di rete", "Network type"),
            Gravita = "ok",
            Esito = Loc.T(
                "La rete “{0}” è impostata come privata.",
                "The “{0}” network is set as private.",
                f.Reti[0].Nome),
            Perche = Loc.T(
                "Stampanti e computer di casa si possono vedere. Letto da Windows.",
                "Home printers and computers can be seen. Read from Windows."),
        };
    }

    /// <summary>SYSTEMTIME: MONTH porta byte 2–3, DAY byte 6–7 ( <c>wYear wMonth wDayOfWeek wDay …</c> ).</summary>
    internal static DateTime? DataDaSystemtime(byte[]? b)
    {
        static int P(byte[] x, int i) => x[i] | (x[i + 1] << 8);
        // The sixteen bytes hold eight little-endian 16-bit words; the day-of-week word at bytes
        // 4–5 and the milliseconds at 14–15 are skipped.
        if (b is null || b.Length < 16) return null;
        // Out-of-range fields, such as a month of 0 or 13, make the constructor throw, and the
        // method returns null. Example: bytes 2–3 holding 0x0C, 0x00 give month 12.
        try { return new DateTime(P(b, 0), P(b, 2), P(b, 6), P(b, 8), P(b, 10), P(b, 12)); }
        catch { return null; }
    }
}

/// <summary>
/// Both methods create a fresh NetworkListManager instance and call it through late binding with
/// dynamic.
/// </summary>
public sealed class MondoTipoDiReteVero : IMondoTipoDiRete
{
    /// <summary>CLSID di NetworkListManager.</summary>
    private static readonly Guid Nlm =
        new("DCB00C01-570F-4A9B-8D69-199FDBA5723B");

    /// <summary>
    /// Le reti collegate con la loro categoria; la prima data di ognuna viene dai profili del registro.
    /// </summary>
    public FattiTipoDiRete Leggi()
    {
        var f = new FattiTipoDiRete();
        // Prima data del profilo — per ogni nome si tiene la più vecchia.
        var prime = new Dictionary<string, DateTime?>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var radice = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\NetworkList\Profiles");
            foreach (var sub in radice?.GetSubKeyNames() ?? [])
            {
                using var k = radice!.OpenSubKey(sub);
                if (k?.GetValue("ProfileName") is not string nome || nome.Length == 0) continue;
                var d = ReteDiCasa.DataDaSystemtime(k.GetValue("DateCreated") as byte[]);
                // The stored date is replaced only when the new one is known and either the stored
                // one is null or the new one is earlier. So the oldest known date wins, and a
                // dated profile beats an undated one with the same name.
                if (prime.TryGetValue(nome, out var had)
                    && (d is null || (had is not null && d >= had))) continue;
                prime[nome] = d;
            }
            // A COM failure here, like a registry failure, ends in the catch and marks the whole
            // read as not done, so DaGuardare proposes nothing.
            dynamic lm = Activator.CreateInstance(Type.GetTypeFromCLSID(Nlm))!;
            foreach (var net in lm.GetNetworks(/*NLM_ENUM_NETWORK_CONNECTED*/ 1))
            {
                string nome = (string)net.GetName();
                // A network with no matching profile name keeps a null first date and so never
                // counts as usual.
                prime.TryGetValue(nome ?? "", out var d);
                f.Reti.Add(new ReteCollegata
                {
                    Nome               = nome ?? "",
                    Categoria          = (int)net.GetCategory(),
                    VistaLaPrimaVolta  = d,
                });
            }
        }
        catch (Exception ex)
        {
            Log.Warn("rete-casa", "lettura non riuscita: " + ex.Message);
            f.Letti = false;
        }
        // The managed-PC check runs even after a failed network read. If it fails, PcGestito stays
        // null, which blocks any proposal.
        try { f.PcGestito = PcGestito.Valuta(PcGestito.Leggi()); }
        catch { f.PcGestito = null; }
        return f;
    }

    /// <summary>
    /// Returns true only when a connected network with exactly this name (ordinal, case-sensitive)
    /// was found and SetCategory did not throw. If names repeat, only the first match is changed.
    /// </summary>
    public bool Imposta(string nome, int categoria)
    {
        try
        {
            dynamic lm = Activator.CreateInstance(Type.GetTypeFromCLSID(Nlm))!;
            foreach (var net in lm.GetNetworks(/*NLM_ENUM_NETWORK_CONNECTED*/ 1))
            {
                dynamic n = net;
                if (string.Equals((string)n.GetName(), nome, StringComparison.Ordinal))
                {
                    n.SetCategory(categoria);
                    return true;
                }
            }
            return false;
        }
        catch (Exception ex)
        {
            Log.Warn("rete-casa", "impostazione non riuscita: " + ex.Message);
            return false;
        }
    }
}

/// <summary>
/// La cura: la rete abituale pubblica viene resa privata, con la possibilità di rimetterla com'era.
/// </summary>
public sealed class CuraReteCasa
{
    /// <summary>Chiave del ripristino — <c>Dati["rete"]</c> il nome della rete.</summary>
    public const string Ripristino = "rete-categoria";

    private readonly IMondoTipoDiRete _mondo;
    private readonly RegistroCure _registro;

    public CuraReteCasa(IMondoTipoDiRete mondo, CuraServizi cure, RegistroCure registro)
    {
        _mondo = mondo;
        _registro = registro;
        // With a null CuraServizi, Annulla is not registered as an undo handler.
        if (cure != null)
            cure.Annullatori[Ripristino] = Annulla;
    }

    /// <summary>L'esito dell'ultima riparazione — <c>null</c> se nessuna.</summary>
    public EsitoRiparazioneGuaio? UltimaRiparazione { get; private set; }

    /// <summary>Il nome della rete da rendere privata — <c>""</c> se non ce n'è.</summary>
    public string NomeDaChiedere()
    {
        try { return ReteDiCasa.DaGuardare(_mondo.Leggi())?.Nome ?? ""; }
        catch { return ""; }
    }

    public EsitoRiparazioneGuaio RendiPrivata()
    {
        var e = new EsitoRiparazioneGuaio();
        FattiTipoDiRete? prima = null;
        // A failed read leaves prima null, which DaGuardare turns into a not-started result.
        try { prima = _mondo.Leggi(); } catch { }
        var r = ReteDiCasa.DaGuardare(prima);
        if (r is null)
        {
            e.NonAvviata = true;
            e.Testo = Loc.T("Riparazione non avviata: non c'è una rete abituale impostata come pubblica, o non è certo che si possa toccare.",
                "Repair not started: there's no usual network set as public, or it isn't certain it can be touched.");
            return UltimaRiparazione = e;
        }
        // Imposta alone is not trusted: success also needs a fresh read showing a network with the
        // same name as private.
        var fatto = _mondo.Imposta(r.Nome, ReteDiCasa.Privata);
        FattiTipoDiRete? dopo = null;
        try { dopo = _mondo.Leggi(); } catch { }
        e.Riuscita = fatto && dopo is not null
            && dopo.Reti.Any(x => x.Nome == r.Nome && x.Categoria == ReteDiCasa.Privata);
        if (e.Riuscita)
        {
            try
            {
                // Only a confirmed change is recorded, and its data hold just the network name
                // that Annulla needs. A registry failure is logged and leaves Voce null, so the
                // undo hint is not appended.
                e.Voce = _registro?.Registra(new VoceCura
                {
                    Chiave      = "rete.rendi-privata",
                    Cosa        = Loc.T("Rete “{0}” resa privata", "“{0}” network made private", r.Nome),
                    Ripristino  = CuraReteCasa.Ripristino,
                    Dati        = new Dictionary<string, string> { ["rete"] = r.Nome },
                    Riuscita    = true,
                });
            }
            catch (Exception ex) { Log.Warn("rete-casa", "registro: " + ex.Message); }
        }
        e.Testo = e.Riuscita
            ? Loc.T("Riletto: la rete “{0}” è privata. Stampanti e computer di casa ora si possono vedere.",
                "Checked again: the “{0}” network is private. Home printers and computers can now be seen.", r.Nome)
            : Loc.T("La rete “{0}” risulta ancora pubblica: Windows non ha accettato la modifica.",
                "The “{0}” network is still public: Windows didn't accept the change.", r.Nome);
        if (e.Voce is not null)
        {
            e.Testo += " " + Loc.T("Da “Cosa è cambiato” si può rimettere com'era.", "It can be put back from “What changed”.");
            e.Voce.Esito = e.Testo;
        }
        return UltimaRiparazione = e;
    }

    public EsitoCura Annulla(VoceCura voce)
    {
        // Entries from another repair, or without a network name, are refused without touching the
        // system.
        if (voce is null || voce.Ripristino != Ripristino
            || !voce.Dati.TryGetValue("rete", out var nome) || string.IsNullOrEmpty(nome))
            return new EsitoCura { Rifiutata = true, Riuscita = false,
                Testo = Loc.T("Niente da annullare.", "Nothing to undo.") };
        // Undo always sets the network to public, the state DaGuardare required before the change,
        // and confirms it with a fresh read just like RendiPrivata.
        var fatto = _mondo.Imposta(nome, ReteDiCasa.Pubblica);
        FattiTipoDiRete? dopo = null;
        try { dopo = _mondo.Leggi(); } catch { }
        var revv = fatto && dopo is not null
            && dopo.Reti.Any(x => x.Nome == nome && x.Categoria == ReteDiCasa.Pubblica);
        return new EsitoCura
        {
            Riuscita = revv,
            Testo = revv
                ? Loc.T("Riletto: la rete “{0}” è di nuovo pubblica, com'era prima.", "Checked again: the “{0}” network is public again, as before.", nome)
                : Loc.T("La rete “{0}” non è tornata pubblica (o adesso non è collegata).",
                    "The “{0}” network didn't go back to public (or it isn't connected now).", nome),
        };
    }
}
