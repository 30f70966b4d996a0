/*
 * Checks the Windows services that must run, skipping those already covered by the audio, network
 * and print diagnoses, and turns their state into signals and at most one cure. Rileva asks an
 * IMondoServizi for the facts, falls back to unread facts on null or an exception, evaluates them
 * with the static Valuta and, only when the reader exposes real Windows services, lets
 * StoriaDeiServizi enrich the result. MondoServiziVero reads each watched service through
 * IServiziDiWindows, while MondoServiziVuoto always reports the services as unread.
 */
using System.Linq;
using System.ServiceProcess;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

public sealed class FattiServizi
{
    public bool Letti { get; set; } = true;
    public List<InfoServizio> Servizi { get; set; } = new();
}

public sealed class DiagnosiServizi : DiagnosiGuaio
{
    /// <summary>I servizi essenziali letti, con il loro stato.</summary>
    public FattiServizi Fatti { get; set; } = new();

    /// <summary>Un servizio ad avvio automatico da <b>avviare</b>, se c'è.</summary>
    public string ServizioDaAvviare { get; set; } = "";
}

public interface IMondoServizi
{
    FattiServizi Leggi();
    /// <summary>
    /// The default member returns null, so a reader that does not override it, like
    /// MondoServiziVuoto, gets no history enrichment in Rileva.
    /// </summary>
    IServiziDiWindows? Windows => null;
}

public sealed class DottoreServizi
{
    /// <summary>
    /// I servizi che hanno già un riquadro proprio (audio, rete, stampa): qui vengono saltati, per non
    /// avere due riquadri che propongono la stessa cura.
    /// </summary>
    public static readonly string[] DiUnAltraScheda = DottoreAudio.ServiziGuardati
        .Concat(DottoreRete.ServiziGuardati).Concat(new[] { "Spooler" }).ToArray();

    private readonly IMondoServizi _mondo;
    public DottoreServizi(IMondoServizi mondo) => _mondo = mondo;

    /// <summary>
    /// The catalogue minus every key listed in DiUnAltraScheda, compared ignoring case;
    /// MondoServiziVero reads exactly these keys.
    /// </summary>
    public static IEnumerable<VoceServizio> Guardati =>
        ServiziCheDevonoGirare.Elenco.Where(v => !DiUnAltraScheda.Contains(v.Chiave, StringComparer.OrdinalIgnoreCase));
    /// <summary>
    /// An exception or a null answer from the reader becomes facts with Letti false, so Valuta
    /// answers "couldn't be read" instead of throwing.
    /// </summary>
    public DiagnosiServizi Rileva()
    {
        FattiServizi f;
        try { f = _mondo.Leggi() ?? new FattiServizi { Letti = false }; }
        catch (Exception ex) { Log.Warn("dottore-servizi", "lettura non riuscita: " + ex.Message); f = new FattiServizi { Letti = false }; }
        var d = Valuta(f);
        // La storia di quanto abbiamo toccato è dei servizi che toccheremmo davvero: qui, del Windows vero.
        if (_mondo.Windows != null) 
            StoriaDeiServizi.Arricchisci(d, _mondo.Windows);
        return d;
    }

    public static DiagnosiServizi Valuta(FattiServizi f)
    {
        // A null argument is replaced by empty facts and counts as unread; f is then rebound so
        // the code below never sees null.
        var d = new DiagnosiServizi { Fatti = f ?? new FattiServizi(), Letta = f != null && f.Letti };
        f = d.Fatti;
        if (!d.Letta) { d.Spiegazione = Loc.T("I servizi di Windows non si sono potuti leggere.", "The Windows services couldn't be read."); return d; }
        // Null entries and services that don't exist on this machine are dropped; if none remain,
        // the box is marked not present with no severity.
        var presenti = f.Servizi.Where(s => s != null && s.Esiste).ToList();
        if (presenti.Count == 0)
        {
            d.NonPresente = true;
            d.Gravita = GravitaGuaio.Nessuna;
            d.Spiegazione = Loc.T("Nessuno dei servizi essenziali controllati in questo riquadro risulta installato su questo computer.", "None of the essential services checked in this box is installed on this computer.");
            return d;
        }
        var segnali = d.Segnali;
        foreach (var s in presenti)
        {
            // Name and purpose come from the catalogue when the service is listed; otherwise the
            // name comes from CuraServizi and the purpose sentence is left out of the details.
            var voce = ServiziCheDevonoGirare.Trova(s.Nome);
            string nome = voce != null ? voce.Nome : CuraServizi.NomeDaMostrare(s);
            string aCosaServe = voce != null ? voce.CosaServe : "";
            // Un servizio fra i "che non si toccano" (di sicurezza o del nucleo di Windows) resta un controllo da
            // guardare: si ripara a mano, da Servizi.
            bool nera = CuraServizi.InListaNera(s);
            // Disabled is checked first: a disabled service raises only the InDifficolta signal
            // whatever its running state, and a stopped one with Manual startup raises nothing.
            if (s.Avvio == TipoAvvio.Disabilitato)
            {
                // Un servizio disabilitato non riparte nemmeno al riavvio.
                segnali.Add(new SegnaleGuaio
                {
                    Codice = "servizio-disattivato:" + s.Nome.ToLowerInvariant(),
                    Gravita = GravitaGuaio.InDifficolta,
                    Titolo = Loc.T("{0}: disattivato", "{0}: disabled", nome),
                    Dettaglio = (aCosaServe.Length > 0 ? Loc.T("A cosa serve: {0}. ", "What it's for: {0}. ", aCosaServe) : "")
                                + (nera
                                  ? Loc.T("BraleTra non tocca questo servizio (è fra quelli di sicurezza o del nucleo di Windows): si riattiva da Servizi di Windows, mettendo l'avvio su Automatico.", "BraleTra doesn't touch this service (it's one of the security or core Windows services): it's re-enabled from Windows Services, setting startup to Automatic.")
                                  : Loc.T("Disattivato vuol dire che da solo non riparte più, nemmeno al riavvio: non è “fermo”, è spento. Lo hanno spento un programma di “ottimizzazione”, una guida seguita tempo fa o una regola aziendale. “Riattiva” riporta l'avvio all'impostazione predefinita, e il valore di prima resta in “Cosa è cambiato” per ripristinarlo.", "Disabled means it won't start again on its own, not even after a restart: it isn't “stopped”, it's off. It was turned off by an “optimizer”, by a guide followed a while ago, or by a company policy. “Re-enable” puts startup back to its default, and the previous value stays in “What changed” so it can be restored."))
                });
                // Only the first disabled service outside the blacklist is recorded for
                // re-enabling; later ones still add their signal but don't replace it.
                if (!nera && d.ServizioDaRiattivare.Length == 0) { d.ServeRiattivare = true; d.ServizioDaRiattivare = s.Nome; }
            }
            else if (s.Stato == StatoServizio.Fermo && s.Avvio == TipoAvvio.Automatico)
            {
                // Manuale e fermo non è un guaio (li parte chi ne ha bisogno). Ad avvio automatico che non
                // parte invece sì, ma avviare rimette le cose, non cambia un'impostazione buona.
                segnali.Add(new SegnaleGuaio
                {
                    Codice = "servizio-fermo:" + s.Nome.ToLowerInvariant(),
                    Gravita = GravitaGuaio.DaGuardare,
                    Titolo = Loc.T("{0}: dovrebbe essere in esecuzione e non lo è", "{0}: it should be running and it isn't", nome),
                    Dettaglio = (aCosaServe.Length > 0 ? Loc.T("A cosa serve: {0}. ", "What it's for: {0}. ", aCosaServe) : "")
                                + (nera
                                    ? Loc.T("BraleTra non lo avvia (è fra i servizi che non tocca): si avvia da Servizi di Windows.", "BraleTra doesn't start it (it's one of the services it doesn't touch): it's started from Windows Services.")
                                    : Loc.T("L'avvio è ancora Automatico, quindi non è una scelta: semplicemente questa volta non è partito. Avviarlo non cambia nessuna impostazione.", "Startup is still Automatic, so it isn't a choice: it simply didn't start this time. Starting it changes no setting."))
                });
                // Likewise only the first startable service is kept; a blacklisted one gets its
                // signal and text but is never offered as the cure.
                if (!nera && d.ServizioDaAvviare.Length == 0) d.ServizioDaAvviare = s.Nome;
            }
        }
        d.Gravita = DiagnosiGuaio.Peggiore(segnali);
        // A service to re-enable takes priority and leaves the cure key and label empty, so no
        // start cure is offered even when another service is stopped; the re-enable is carried
        // only by ServeRiattivare and ServizioDaRiattivare.
        if (d.ServeRiattivare) { d.CuraConsigliata = ""; d.EtichettaCura = ""; }
        else if (d.ServizioDaAvviare.Length > 0)
        {
            // The cure key joins the start action with the service name through
            // ChiaviRisoluzione.Servizio; the label prefers the catalogue name, so a stopped
            // service missing from the catalogue is labelled with its raw service name.
            d.CuraConsigliata = ChiaviRisoluzione.Servizio("servizio.avvia", d.ServizioDaAvviare);
            var voc = ServiziCheDevonoGirare.Trova(d.ServizioDaAvviare);
            d.EtichettaCura = Loc.T("Avvia {0}", "Start {0}", voc != null ? voc.Nome : d.ServizioDaAvviare);
        }
        d.Spiegazione = Spiega(d, presenti);
        return d;
    }

    private static string Spiega(DiagnosiServizi d, List<InfoServizio> presenti)
    {
        // One explanation per case, checked from worst down: here only disabled services add an
        // InDifficolta signal and only stopped automatic ones add DaGuardare. Anything else
        // reports all present services as normal, worded singular or plural by their count.
        if (d.InDifficolta) return Loc.T("Un servizio che in Windows è acceso per impostazione predefinita risulta disattivato: da solo non riparte più, nemmeno al riavvio. Qui si riporta l'avvio all'impostazione predefinita, e il valore di prima resta in “Cosa è cambiato”.", "A service that Windows keeps on by default is disabled: it won't start again on its own, not even after a restart. Here startup is put back to its default, and the previous value stays in “What changed”.");
        if (d.DaGuardare)
            return Loc.T("Un servizio ad avvio automatico non è partito. Non è una scelta di nessuno: avviarlo non cambia nessuna impostazione.", "A service set to automatic startup didn't start. It's nobody's choice: starting it changes no setting.");
        return Loc.N(presenti.Count,
            "Il servizio essenziale controllato qui è nella norma.",
            "I {0} servizi essenziali controllati qui sono nella norma.",
            "The essential service checked here is normal.",
            "The {0} essential services checked here are normal.")
            + " " + Loc.T("Audio, rete e stampa hanno un riquadro dedicato: qui non vengono ripetuti.", "Audio, network and printing have their own box: they aren't repeated here.");
    }
}

/// <summary>Lettura fissa, per i test e per la macchina servizi assente: i servizi risultano non letti.</summary>
public sealed class MondoServiziVuoto : IMondoServizi
{
    /// <summary>
    /// Always unread, so Valuta stops at the "couldn't be read" explanation.
    /// </summary>
    public FattiServizi Leggi() => new FattiServizi { Letti = false };
}

public sealed class MondoServiziVero : IMondoServizi
{
    private readonly IServiziDiWindows _windows;
    public MondoServiziVero(IServiziDiWindows windows) => _windows = windows;

    /// <summary>
    /// Exposing the real services makes Rileva enrich the diagnosis through StoriaDeiServizi.
    /// </summary>
    public IServiziDiWindows Windows => _windows;
    public FattiServizi Leggi()
    {
        var f = new FattiServizi();
        // Each watched service is read on its own; one whose read throws is logged and left out,
        // so the list can be shorter than Guardati while Letti stays true.
        foreach (var v in DottoreServizi.Guardati)
        {
            try { f.Servizi.Add(_windows.Leggi(v.Chiave)); }
            catch (Exception ex) { Log.Warn("dottore-servizi", v.Chiave + ": " + ex.Message); }
        }
        return f;
    }
}
