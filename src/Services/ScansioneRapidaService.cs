using BraleTra.Helpers;
using BraleTra.Services.Risoluzioni;
using BraleTra.Views;

namespace BraleTra.Services;

/// <summary>
/// Il controllo rapido del cruscotto: in poche letture lo spazio del disco di Windows, i file che
/// si tolgono senza rischi, i programmi all'avvio, le regolazioni non applicate, l'antivirus, i
/// servizi che devono girare e i punti di ripristino. Ogni cosa da fare diventa una riga con la
/// sua correzione; i passi si raccontano a chi guarda.
/// </summary>
public sealed class ScansioneRapidaService
{
    /// <summary>Sotto questa quota i file da togliere non valgono una riga.</summary>
    public const long ByteDaSegnalare = 500L * 1024 * 1024;

    private readonly CleanupService _pulizia;
    private readonly AppCleanupService _programmi;
    private readonly BrowserCleanupService _browser;
    private readonly StartupService _avvio;
    private readonly OptimizationService _ottimizzazioni;
    private readonly SystemInfoService _sistema;

    public ScansioneRapidaService(CleanupService pulizia, AppCleanupService programmi, BrowserCleanupService browser,
        StartupService avvio, OptimizationService ottimizzazioni, SystemInfoService sistema)
    {
        _pulizia = pulizia;
        _programmi = programmi;
        _browser = browser;
        _avvio = avvio;
        _ottimizzazioni = ottimizzazioni;
        _sistema = sistema;
    }

    public EsitoScansioneRapida Analizza(Action<string>? passo = null)
    {
        var e = new EsitoScansioneRapida
        {
            Punteggio = SaluteCorrente.CeUnPunteggio ? SaluteCorrente.Punteggio : -1,
            Giudizio = SaluteCorrente.CeUnPunteggio ? SaluteCorrente.Giudizio : "",
        };
        void Passo(string testo) { try { passo?.Invoke(testo); } catch { } }
        void Lettura(string cosa, Action leggi)
        {
            try { leggi(); } catch (Exception ex) { Log.Warn("scansione", cosa + " non letto: " + ex.Message); }
        }

        Passo(Loc.T("Spazio sul disco di Windows…", "Space on the Windows drive…"));
        Lettura("disco", () =>
        {
            if (SpazioDisco.DiWindows() is not { TotaleByte: > 0 } d) return;
            string livello = HealthScoreService.LivelloDelDisco(d.LiberiGb, d.TotaleGb);
            if (livello == "ok") return;
            e.Voci.Add(new VoceDiagnosi
            {
                Chiave = "disco",
                Gravita = livello == "da-sistemare" ? "attenzione" : "verifica",
                Titolo = livello == "da-sistemare" ? Loc.T("Il disco di Windows è quasi pieno", "The Windows drive is almost full")
                                                   : Loc.T("Il disco di Windows si sta riempiendo", "The Windows drive is filling up"),
                Dettaglio = Loc.T("{0} liberi su {1}", "{0} free of {1}", TestiVitali.Gb(d.LiberiGb), TestiVitali.Gb(d.TotaleGb)),
                Azione = Loc.T("Libera spazio", "Free up space"),
                Correzione = CorrezioneVoce.PuliziaSicura,
                Destinazione = typeof(PuliziaPage),
            });
        });

        Passo(Loc.T("File temporanei e cache…", "Temporary files and caches…"));
        Lettura("pulizia", () =>
        {
            var foto = InventarioPulizia.Fotografia(_pulizia, _programmi, _browser);
            e.SpazioRecuperabile = foto.BytePredefiniti;
            e.FileRecuperabili = foto.Voci.Where(v => v.NelleSceltePredefinite).Sum(v => v.File);
            if (e.SpazioRecuperabile < ByteDaSegnalare) return;
            e.Voci.Add(new VoceDiagnosi
            {
                Chiave = "file",
                Gravita = "verifica",
                Titolo = Loc.T("Si possono togliere {0} di file temporanei e cache", "{0} of temporary files and caches can be removed", e.SpazioRecuperabileText),
                Azione = Loc.T("Pulisci", "Clean up"),
                Correzione = CorrezioneVoce.PuliziaSicura,
                Destinazione = typeof(PuliziaPage),
            });
        });

        Passo(Loc.T("Programmi che partono con Windows…", "Programs that start with Windows…"));
        Lettura("avvio", () =>
        {
            e.ProgrammiAllAvvio = _avvio.QuantiPartonoConWindows();
            int daAlleggerire = _avvio.QuantiDaAlleggerire();
            if (daAlleggerire <= 0) return;
            e.Voci.Add(new VoceDiagnosi
            {
                Chiave = "avvio",
                Gravita = "verifica",
                Titolo = Loc.N(daAlleggerire, "1 programma all'avvio si può togliere", "{0} programmi all'avvio si possono togliere",
                    "1 startup program can be removed", "{0} startup programs can be removed"),
                Azione = Loc.T("Apri", "Open"),
                Destinazione = typeof(StartupPage),
            });
        });

        Passo(Loc.T("Regolazioni di Windows…", "Windows tweaks…"));
        Lettura("ottimizzazioni", () =>
        {
            e.OttimizzazioniNonApplicate = _ottimizzazioni.GetOptimizations()
                .Count(o => !o.IsApplied && !OptimizationService.TenutaSpentaPerScelta(o.Id));
            if (e.OttimizzazioniNonApplicate == 0) return;
            // Facoltative: la riga resta «ok», con il suo tasto.
            e.Voci.Add(new VoceDiagnosi
            {
                Chiave = "ottimizzazioni",
                Gravita = "ok",
                Titolo = Loc.N(e.OttimizzazioniNonApplicate, "1 regolazione consigliata non è applicata", "{0} regolazioni consigliate non sono applicate",
                    "1 recommended tweak isn't applied", "{0} recommended tweaks aren't applied"),
                Azione = Loc.T("Applica", "Apply"),
                Correzione = CorrezioneVoce.Ottimizzazioni,
                Destinazione = typeof(SpeedUpPage),
            });
        });

        Passo(Loc.T("Antivirus e servizi di Windows…", "Antivirus and Windows services…"));
        Lettura("sistema", () =>
        {
            var info = _sistema.GetSystemInfo();
            e.AntivirusAttivo = info.AntivirusStato;
            e.AntivirusLivello = info.AntivirusStato switch { true => "ok", false => "attenzione", null => null };
            if (info.AntivirusStato == false)
                e.Voci.Add(new VoceDiagnosi
                {
                    Chiave = "antivirus",
                    Gravita = "attenzione",
                    Titolo = Loc.T("L'antivirus è spento", "Antivirus is off"),
                    Azione = Loc.T("Apri Sicurezza di Windows", "Open Windows Security"),
                    Correzione = CorrezioneVoce.Risoluzione,
                    Risoluzione = "sicurezza.apri",
                });
            e.ServiziFermiChiavi = info.StoppedCriticalServiceKeys ?? new();
            e.ServiziDisattivatiChiavi = info.DisabledCriticalServiceKeys ?? new();
            foreach (var (chiavi, fermo) in new[] { (e.ServiziFermiChiavi, true), (e.ServiziDisattivatiChiavi, false) })
                foreach (var chiave in chiavi)
                {
                    if (ServiziCheDevonoGirare.Trova(chiave) is not { } voce) continue;
                    e.Voci.Add(new VoceDiagnosi
                    {
                        Chiave = fermo ? "servizio" : "servizio-disattivato",
                        Gravita = fermo ? "attenzione" : "verifica",
                        Titolo = fermo ? Loc.T("Il servizio {0} è fermo", "The {0} service is stopped", voce.Nome)
                                       : Loc.T("Il servizio {0} è disattivato", "The {0} service is disabled", voce.Nome),
                        Dettaglio = voce.CosaServe,
                        Azione = fermo ? Loc.T("Avvia", "Start") : Loc.T("Riattiva", "Re-enable"),
                        Correzione = CorrezioneVoce.Risoluzione,
                        Risoluzione = ChiaviRisoluzione.Servizio(fermo ? "servizio.avvia" : "servizio.riattiva", chiave),
                    });
                }
        });

        Passo(Loc.T("Punti di ripristino…", "Restore points…"));
        Lettura("ripristino", () =>
        {
            var v = StatoDelRipristino.Adesso();
            e.RipristinoBlocco = v;
            e.RipristinoAttivo = v.Stato switch { "nonletto" => null, "spenta" or "criterio" => false, _ => true };
            if (!v.DaSegnalare) return;
            e.Voci.Add(new VoceDiagnosi
            {
                Chiave = "ripristino",
                Gravita = "verifica",
                Titolo = v.Titolo,
                Dettaglio = v.Esito,
                Azione = v.Azione.Length > 0 ? v.Azione : Loc.T("Apri", "Open"),
                Destinazione = typeof(RestorePointPage),
            });
        });

        e.Voci = e.Voci.OrderBy(v => v.Gravita switch { "attenzione" => 0, "verifica" => 1, _ => 2 }).ToList();
        return e;
    }
}
