using System.Globalization;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Il dottore del Wi-Fi: segnale, banda, standard e quante volte si è staccato negli ultimi
/// giorni, con l'ora e il motivo. Se la causa è il risparmio energia della scheda lo toglie
/// (si annulla da «Cosa è cambiato»); un segnale debole non lo ripara nessuna impostazione.
/// Il rapporto Wi-Fi di Windows è una lettura: lo salva e lo apre.
/// </summary>
public sealed class DottoreWifi
{
    public const string RipristinoRisparmio = "wifi-risparmio";
    public const int GiorniGuardati = 7;
    /// <summary>Sotto questa percentuale il segnale è debole.</summary>
    public const int SegnaleDebole = 40;
    /// <summary>PnPCapabilities che toglie a Windows il permesso di spegnere la scheda.</summary>
    public const int PnpSenzaSpegnimento = 24;

    private readonly IMondoWifi _mondo;
    private RegistroCure? _registro;

    public DottoreWifi(IMondoWifi mondo, RegistroCure? registro = null)
    {
        _mondo = mondo;
        _registro = registro;
    }

    /// <summary>Collega l'annullo a «Cosa è cambiato»; il registro dato nel costruttore vince.</summary>
    public void CollegaAnnulla(CuraServizi cure)
    {
        _registro ??= cure.Registro;
        cure.Annullatori[RipristinoRisparmio] = Annulla;
    }

    public EsitoRiparazioneGuaio? UltimaRiparazione { get; private set; }

    // — lettura —

    public DiagnosiWifi Rileva()
    {
        FattiWifi f;
        var cadute = new List<CadutaWifi>();
        try
        {
            f = _mondo.Leggi() ?? new FattiWifi { Letti = false };
            if (f.Letti && f.SchedaPresente)
            {
                try { f.Energia = _mondo.LeggiEnergia(); } catch (Exception ex) { Log.Warn("dottore-wifi", "energia: " + ex.Message); }
                try { cadute = _mondo.Cadute(GiorniGuardati) ?? new(); } catch (Exception ex) { Log.Warn("dottore-wifi", "cadute: " + ex.Message); }
            }
        }
        catch (Exception ex)
        {
            Log.Warn("dottore-wifi", "lettura non riuscita: " + ex.Message);
            f = new FattiWifi { Letti = false };
        }
        return Valuta(f, cadute);
    }

    /// <summary>Il risparmio energia della scheda è acceso, nella scheda o nel piano.</summary>
    public static bool RisparmioAcceso(EnergiaWifi? e) => e is { Letta: true } && (e.SpegnimentoConsentito || e.PianoRisparmia);

    public static DiagnosiWifi Valuta(FattiWifi f, List<CadutaWifi> cadute)
    {
        var d = new DiagnosiWifi { Fatti = f, Cadute = cadute ?? new(), Letta = f.Letti };
        if (!f.Letti)
        {
            d.Spiegazione = Loc.T("Lo stato del Wi-Fi non si è potuto leggere.", "The Wi-Fi state couldn't be read.");
            return d;
        }
        if (!f.SchedaPresente)
        {
            d.NonPresente = true;
            d.Spiegazione = Loc.T("Su questo computer non c'è una scheda Wi-Fi: niente da controllare.", "There's no Wi-Fi card on this computer: nothing to check.");
            return d;
        }
        bool risparmio = RisparmioAcceso(f.Energia);

        if (d.Cadute.Count > 0)
        {
            var ultima = d.Cadute[0];
            d.Segnali.Add(new SegnaleGuaio
            {
                Codice = "cadute",
                Gravita = GiorniDiversi.Insiste(d.Cadute.Select(c => c.Quando).ToList()) ? GravitaGuaio.InDifficolta : GravitaGuaio.DaGuardare,
                Titolo = Loc.N(d.Cadute.Count, "Il Wi-Fi si è staccato da solo una volta negli ultimi {1} giorni", "Il Wi-Fi si è staccato da solo {0} volte negli ultimi {1} giorni",
                    "The Wi-Fi dropped on its own once in the last {1} days", "The Wi-Fi dropped on its own {0} times in the last {1} days", GiorniGuardati),
                Quando = ultima.Quando.ToString(Loc.FormatoData("dd/MM HH:mm"), Loc.CulturaDelleDate),
                Dettaglio = (ultima.Motivo.Length > 0 ? Loc.T("L'ultima volta il {0:dd/MM} alle {0:HH:mm}: {1}. ", "Last time on {0:dd/MM} at {0:HH:mm}: {1}. ", ultima.Quando, ultima.Motivo) : "")
                    + (risparmio
                        ? Loc.T("Il risparmio energia della scheda è acceso: Windows la spegne per risparmiare e a volte non si riaggancia. La riparazione lo toglie; da “Cosa è cambiato” si rimette.", "The card's power saving is on: Windows turns it off to save power and sometimes it doesn't reconnect. The repair removes it; from “What changed” it can be put back.")
                        : f.SegnalePercento is >= 0 and < SegnaleDebole
                            ? Loc.T("Il segnale è debole: si stacca per la distanza dal router e i muri, non per un'impostazione.", "The signal is weak: it drops because of the distance from the router and the walls, not because of a setting.")
                            : Loc.T("Il risparmio energia della scheda è già spento: la causa è fuori dal computer (il router, i disturbi) o nel driver della scheda.", "The card's power saving is already off: the cause is outside the computer (the router, interference) or in the card's driver.")),
                RisoltoDa = risparmio ? "wifi.risparmio" : "nessuna",
                FuoriDalComputer = risparmio ? "" : Loc.T("la causa è il router o il segnale, non un'impostazione del computer", "the cause is the router or the signal, not a computer setting"),
            });
        }

        if (f.Connesso && f.SegnalePercento is >= 0 and < SegnaleDebole)
            d.Segnali.Add(new SegnaleGuaio
            {
                Codice = "segnale-debole",
                Gravita = GravitaGuaio.DaGuardare,
                Titolo = Loc.T("Il segnale del Wi-Fi è debole ({0}%)", "The Wi-Fi signal is weak ({0}%)", f.SegnalePercento),
                Dettaglio = Loc.T("Nessuna impostazione lo ripara: è distanza e muri. Avvicinati al router, mettilo in alto e lontano da muri spessi, o usa un ripetitore o il cavo.", "No setting fixes it: it's distance and walls. Move closer to the router, place it high and away from thick walls, or use a repeater or a cable."),
                RisoltoDa = "nessuna",
                FuoriDalComputer = Loc.T("è la distanza dal router", "it's the distance from the router"),
            });
        else if (!f.Connesso)
            d.Segnali.Add(new SegnaleGuaio
            {
                Codice = "non-collegato",
                Gravita = GravitaGuaio.Nessuna,
                Titolo = Loc.T("Il Wi-Fi non è collegato a nessuna rete", "The Wi-Fi isn't connected to any network"),
                Dettaglio = Loc.T("La scheda c'è ma non è collegata: se il computer va via cavo è normale.", "The card is there but not connected: if the computer uses a cable that's normal."),
                RisoltoDa = "nessuna",
            });

        d.Gravita = DiagnosiGuaio.Peggiore(d.Segnali);
        if (risparmio && d.Ha("cadute"))
        {
            d.CuraConsigliata = "wifi.risparmio";
            d.EtichettaCura = Loc.T("Togli il risparmio energia", "Remove power saving");
        }
        d.Spiegazione = f.Connesso
            ? Loc.T("Wi-Fi collegato a {0}: segnale {1}, {2}{3}{4}.", "Wi-Fi connected to {0}: signal {1}, {2}{3}{4}.",
                f.Rete.Length > 0 ? f.Rete : "?",
                f.SegnalePercento >= 0 ? f.SegnalePercento + "%" : Loc.T("non letto", "not read"),
                f.Standard.Length > 0 ? f.Standard : Loc.T("standard non letto", "standard not read"),
                f.Canale > 0 ? Loc.T(", canale {0} ({1})", ", channel {0} ({1})", f.Canale, f.Canale > 14 ? "5 GHz" : "2,4 GHz") : "",
                f.VelocitaMbps > 0 ? Loc.T(", {0} Mbps col router", ", {0} Mbps to the router", f.VelocitaMbps) : "")
            : Loc.T("La scheda Wi-Fi c'è ma non è collegata a una rete.", "The Wi-Fi card is there but not connected to a network.");
        if (d.Cadute.Count == 0)
            d.Spiegazione += " " + Loc.T("Nessuna caduta negli ultimi {0} giorni.", "No drops in the last {0} days.", GiorniGuardati);
        return d;
    }

    // — il risparmio energia —

    /// <summary>Windows non spegne più la scheda e il piano la tiene a prestazioni massime, a corrente e a batteria.</summary>
    public EsitoRiparazioneGuaio TogliRisparmio(Action<string>? avanzamento = null)
    {
        void Passo(string t) { try { avanzamento?.Invoke(t); } catch { } }
        var e = new EsitoRiparazioneGuaio();
        EnergiaWifi? prima = null;
        try { prima = _mondo.LeggiEnergia(); } catch (Exception ex) { Log.Warn("dottore-wifi", ex.Message); }
        if (prima is not { Letta: true } || prima.ChiaveClasse.Length == 0)
        {
            e.NonAvviata = true;
            e.Testo = Loc.T("Riparazione non avviata: il risparmio energia della scheda non si è potuto leggere, e senza i valori di prima non si cambia niente.", "Repair not started: the card's power saving couldn't be read, and without the previous values nothing is changed.");
            return Finisci(e);
        }
        if (!RisparmioAcceso(prima))
        {
            e.Riuscita = true;
            e.Testo = Loc.T("Il risparmio energia della scheda Wi-Fi è già spento: niente da cambiare.", "The Wi-Fi card's power saving is already off: nothing to change.");
            return Finisci(e);
        }
        Passo(Loc.T("Il risparmio energia della scheda Wi-Fi viene tolto…", "Removing the Wi-Fi card's power saving…"));
        bool detto = false;
        try { detto = _mondo.ImpostaEnergia(prima.ChiaveClasse, PnpSenzaSpegnimento, prima.Piano, 0, 0); }
        catch (Exception ex) { Log.Warn("dottore-wifi", ex.Message); }
        EnergiaWifi? dopo = null;
        try { dopo = _mondo.LeggiEnergia(); } catch { }
        e.Riuscita = detto && dopo is { Letta: true } && !RisparmioAcceso(dopo);
        if (detto || e.Riuscita)
            try
            {
                e.Voce = _registro?.Registra(new VoceCura
                {
                    Chiave = "wifi.risparmio",
                    Cosa = Loc.T("Wi-Fi: risparmio energia della scheda tolto", "Wi-Fi: card power saving removed"),
                    Ripristino = RipristinoRisparmio,
                    Dati = new Dictionary<string, string>
                    {
                        ["chiave"] = prima.ChiaveClasse,
                        ["pnp"] = prima.Pnp?.ToString(CultureInfo.InvariantCulture) ?? "",
                        ["piano"] = prima.Piano,
                        ["ca"] = prima.RisparmioCa.ToString(CultureInfo.InvariantCulture),
                        ["cc"] = prima.RisparmioCc.ToString(CultureInfo.InvariantCulture),
                    },
                    Riuscita = e.Riuscita,
                });
            }
            catch (Exception ex) { Log.Warn("dottore-wifi", "registro: " + ex.Message); }
        e.Testo = e.Riuscita
            ? Loc.T("Fatto: Windows non spegne più la scheda Wi-Fi per risparmiare, e il piano la tiene a prestazioni massime (riletto). La parte della scheda vale dal prossimo riavvio.", "Done: Windows no longer turns the Wi-Fi card off to save power, and the plan keeps it at maximum performance (checked again). The card part applies from the next restart.")
            : Loc.T("Il risparmio energia della scheda non risulta tolto: servono i permessi di amministratore.", "The card's power saving doesn't show as removed: administrator rights are needed.");
        if (e.Voce != null)
        {
            e.Testo += " " + Loc.T("Da “Cosa è cambiato” si rimette com'era.", "It can be put back from “What changed”.");
            e.Voce.Esito = e.Testo;
        }
        return Finisci(e);
    }

    public EsitoCura Annulla(VoceCura voce)
    {
        if (voce == null || !voce.Annullabile || voce.Ripristino != RipristinoRisparmio
            || !voce.Dati.TryGetValue("chiave", out var chiave) || string.IsNullOrEmpty(chiave))
            return new EsitoCura { Rifiutata = true, Testo = Loc.T("Niente da annullare.", "Nothing to undo.") };
        int? pnp = voce.Dati.TryGetValue("pnp", out var p) && int.TryParse(p, out var n) ? n : null;
        var piano = voce.Dati.TryGetValue("piano", out var pi) ? pi : "";
        int ca = voce.Dati.TryGetValue("ca", out var a) && int.TryParse(a, out var x) ? x : 0;
        int cc = voce.Dati.TryGetValue("cc", out var c) && int.TryParse(c, out var y) ? y : 0;
        bool ok = false;
        try { ok = _mondo.ImpostaEnergia(chiave, pnp, piano, ca, cc); }
        catch (Exception ex) { Log.Warn("dottore-wifi", "annulla: " + ex.Message); }
        if (ok) _registro?.SegnaAnnullata(voce.Id);
        return new EsitoCura
        {
            Riuscita = ok,
            Testo = ok ? Loc.T("Il risparmio energia della scheda Wi-Fi è di nuovo com'era prima (la parte della scheda dal prossimo riavvio).", "The Wi-Fi card's power saving is back as it was (the card part from the next restart).")
                       : Loc.T("Il risparmio energia della scheda non è tornato com'era: servono i permessi di amministratore.", "The card's power saving didn't go back as it was: administrator rights are needed."),
        };
    }

    // — il rapporto di Windows —

    /// <summary>Fa scrivere a Windows il rapporto Wi-Fi e lo apre. Non cambia niente.</summary>
    public EsitoRiparazioneGuaio SalvaRapporto(Action<string>? avanzamento = null)
    {
        var e = new EsitoRiparazioneGuaio();
        try { avanzamento?.Invoke(Loc.T("Richiesta del rapporto del Wi-Fi a Windows…", "Asking Windows for the Wi-Fi report…")); } catch { }
        string file = "", detto = "";
        try { e.Riuscita = _mondo.SalvaRapporto(out file, out detto); }
        catch (Exception ex) { detto = ex.Message; }
        if (e.Riuscita)
        {
            try { _mondo.Apri(file); } catch (Exception ex) { Log.Warn("dottore-wifi", "apertura: " + ex.Message); }
            e.Testo = Loc.T("Rapporto salvato in {0} e aperto nel browser. Niente è cambiato: il rapporto legge soltanto i dati di Windows.", "Report saved in {0} and opened in the browser. Nothing changed: the report only reads data from Windows.", file);
        }
        else
            e.Testo = Loc.T("Il rapporto non si è potuto creare ({0}). Niente è stato toccato.", "The report couldn't be created ({0}). Nothing was touched.", detto);
        return Finisci(e);
    }

    private EsitoRiparazioneGuaio Finisci(EsitoRiparazioneGuaio e)
    {
        UltimaRiparazione = e;
        if (!e.Riuscita) Log.Warn("dottore-wifi", e.Testo);
        return e;
    }
}
