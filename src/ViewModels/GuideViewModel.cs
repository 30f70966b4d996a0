using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraleTra.Helpers;
using BraleTra.Modules;
using BraleTra.Services;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.ViewModels
{
    /// <summary>Guida da proporre come "vedi anche", con il titolo già nella lingua scelta.</summary>
    public sealed class GuidaVicina
    {
        public GuidaVicina(string chiave, string titolo) { Chiave = chiave; Titolo = titolo; }
        public string Chiave { get; }
        public string Titolo { get; }
    }

    /// <summary>Una destinazione proposta da una guida: dove portare chi la sta seguendo.</summary>
    public sealed class DestinazioneGuida
    {
        public DestinazioneGuida(string chiave, string etichetta) { Chiave = chiave; Etichetta = etichetta; }
        public string Chiave { get; }
        public string Etichetta { get; }
    }

    public sealed partial class VoceGuida : ObservableObject
    {
        [ObservableProperty] private bool aperta;
        /// <summary>Vero mentre la risoluzione del catalogo è in corso: blocca il secondo click.</summary>
        [ObservableProperty] private bool inLavorazione;
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HaStato))]
        private string? stato = "";

        /// <summary>Da dove si è arrivati, per il link "Torna a…"; vuoto se la guida si apre a mano.</summary>
        public string Gruppo { get; }

        public VoceGuida(Guida guida, string gruppo = "")
        {
            Dati = guida;
            Gruppo = gruppo ?? "";
            Titolo = Loc.T(guida.TitoloIt, guida.TitoloEn);
            Avviso = Loc.T(guida.AvvisoIt, guida.AvvisoEn);
            Perche = Loc.T(guida.PercheIt, guida.PercheEn);
            QuandoNonServe = Loc.T(guida.QuandoNonServeIt, guida.QuandoNonServeEn);
            Durata = Loc.T(guida.DurataIt, guida.DurataEn);
            DettagliTecnici = Loc.T(guida.DettagliTecniciIt, guida.DettagliTecniciEn);
            EtichettaEsecuzione = Loc.T(guida.EtichettaAzioneIt, guida.EtichettaAzioneEn);
            int n = 0;
            // Steps are numbered from 1 in catalog order; the number is fixed when the guide is
            // built, not when it is shown.
            foreach (var (italiano, inglese) in guida.Passi) Passi.Add(new PassoGuida(++n, Loc.T(italiano, inglese)));
            // Le destinazioni che non esistono nel catalogo corrente non si mostrano, perché il pulsante non saprebbe dove andare.
            foreach (var chiave in guida.Destinazioni)
            {
                var etichetta = DestinazioniGuide.Etichetta(chiave);
                if (!string.IsNullOrEmpty(etichetta))
                    Destinazioni.Add(new DestinazioneGuida(chiave, etichetta));
            }
            // The titles of related guides are translated here, once, so a language change only
            // shows after the list is rebuilt.
            foreach (var vicina in GuideVicine.Di(guida))
                VediAnche.Add(new GuidaVicina(vicina.Chiave, Loc.T(vicina.TitoloIt, vicina.TitoloEn)));
        }

        /// <summary>Le guide collegate, con il titolo nella lingua scelta.</summary>
        public ObservableCollection<GuidaVicina> VediAnche { get; } = new();

        /// <summary>Se ci sono guide collegate: la sezione si vede solo allora.</summary>
        public bool HaVediAnche => VediAnche.Count > 0;

        public Guida Dati { get; }

        public ObservableCollection<PassoGuida> Passi { get; } = new();

        /// <summary>Dove portare chi sta seguendo la guida. Di norma una per volta; se una guida ne propone
        /// più d'una il pulsante principale va alla prima e le altre vengono accodate dopo.</summary>
        public ObservableCollection<DestinazioneGuida> Destinazioni { get; } = new();

        /// <summary>Riga piccola sopra il titolo: da dove viene la guida e quanti passi ha.</summary>
        public string RigaSopra => string.Join("  ·  ", new[] { Gruppo, Passi.Count == 1 ? Loc.T("1 passo", "1 step") : Loc.T("{0} passi", "{0} steps", Passi.Count) }.Where(x => !string.IsNullOrEmpty(x)));

        public string Chiave => Dati.Chiave;
        public string Icona => Dati.Icona;
        public string Titolo { get; }
        public string Avviso { get; }
        public string Perche { get; }
        public string QuandoNonServe { get; }
        public string Durata { get; }
        public string DettagliTecnici { get; }
        public string EtichettaEsecuzione { get; }

        public bool HaAvviso => !string.IsNullOrEmpty(Avviso);
        public bool HaDurata => !string.IsNullOrEmpty(Durata);
        public bool HaDettagli => !string.IsNullOrEmpty(DettagliTecnici);
        public bool HaStato => !string.IsNullOrEmpty(Stato);
        public bool Esegue => Dati.Esegue != AzioneGuida.Nessuna;
        public bool PuntoDiRipristino => Dati.PuntoDiRipristino;

        /// <summary>La destinazione principale: la prima proposta dalla guida.</summary>
        public DestinazioneGuida? PrimaDestinazione => Destinazioni.FirstOrDefault();

        /// <summary>Le destinazioni da accodare: tutte se la guida esegue qualcosa, altrimenti quelle dopo la prima.</summary>
        public IEnumerable<DestinazioneGuida> AltreDestinazioni => Esegue ? Destinazioni : Destinazioni.Skip(1);

        /// <summary>Vero per le guide che non eseguono nulla ma portano in una pagina.</summary>
        public bool PortaSolo => !Esegue && Destinazioni.Count > 0;
    }

    /// <summary>Un gruppo di guide con la sua intestazione.</summary>
    public sealed class BloccoGuide
    {
        public BloccoGuide(string titolo) { Titolo = titolo; }
        public string Titolo { get; }
        public ObservableCollection<VoceGuida> Voci { get; } = new();
        public string Quante => Voci.Count == 1
            ? Loc.T("1 guida", "1 guide")
            : Loc.T("{0} guide", "{0} guides", $"{Voci.Count}");
    }

    public sealed partial class GuideViewModel : ObservableObject
    {
        private readonly INavigationService _nav;
        private readonly RepairService _riparazioni;
        private readonly CatalogoRisoluzioni? _catalogo;
        private readonly MotoreRisoluzioni? _motore;

        public ObservableCollection<BloccoGuide> Blocchi { get; } = new();

        private string filtro = "";
        private string riepilogo = "";
        private bool nessunRisultato;

        public GuideViewModel(INavigationService nav, RepairService riparazioni) : this(nav, riparazioni, null, null) { }

        public GuideViewModel(INavigationService nav, RepairService riparazioni, CatalogoRisoluzioni? catalogo, MotoreRisoluzioni? motore)
        {
            _catalogo = catalogo;
            _motore = motore;
            _nav = nav;
            _riparazioni = riparazioni;
            Ricarica();
            // This runs after Ricarica so that Blocchi is already filled. When the catalog is
            // empty nothing opens and Selezionata stays null.
            ApriLaPrimaDiSerie();
        }

        /// <summary>Se all'apertura della pagina non c'è una guida scelta, apre la prima.</summary>
        private void ApriLaPrimaDiSerie()
        {
            if (Selezionata != null) return;
            var prima = Blocchi.SelectMany(b => b.Voci).FirstOrDefault();
            if (prima == null) return;
            prima.Aperta = true;
            Selezionata = prima;
        }

        public string Filtro
        {
            get => filtro;
            set
            {
                if (SetProperty(ref filtro, value))
                    Ricarica();
            }
        }

        public string Riepilogo { get => riepilogo; private set => SetProperty(ref riepilogo, value); }
        public bool NessunRisultato { get => nessunRisultato; private set => SetProperty(ref nessunRisultato, value); }

        private VoceGuida? selezionata;
        public bool HaSelezionata => Selezionata != null;

        private RelayCommand<VoceGuida?>? _apriChiudiCommand;
        private RelayCommand? _chiudiGuida;
        private RelayCommand<GuidaVicina?>? _apriVicina;

        public IRelayCommand<VoceGuida?> ApriChiudiCommand => _apriChiudiCommand ?? (_apriChiudiCommand = new RelayCommand<VoceGuida?>(voce =>
        {
            if (voce == null) return;
            // Una alla volta: si chiudono tutte e si apre quella cliccata.
            foreach (var blocco in Blocchi)
                foreach (var g in blocco.Voci)
                    g.Aperta = false;
            voce.Aperta = true;
            Selezionata = voce;
        }));

        /// <summary>La guida unica mostrata in pagina. Nulla se non ce n'è una aperta.</summary>
        public VoceGuida? Selezionata { get => selezionata; private set { if (SetProperty(ref selezionata, value)) OnPropertyChanged(nameof(HaSelezionata)); } }

        /// <summary>Torna all'elenco da dove si era arrivati.</summary>
        public IRelayCommand ChiudiGuidaCommand => _chiudiGuida ?? (_chiudiGuida = new RelayCommand(() =>
        {
            foreach (var blocco in Blocchi)
                foreach (var g in blocco.Voci)
                    g.Aperta = false;
            Selezionata = null;
        }));

        /// <summary>Passa a un'altra guida dal riquadro "Vedi anche", con la stessa regola del click sull'elenco.</summary>
        public IRelayCommand<GuidaVicina?> ApriVicinaCommand => _apriVicina ?? (_apriVicina = new RelayCommand<GuidaVicina?>(v => { if (v != null) ApriGuida(v.Chiave); }));

        private RelayCommand? _mostraTutte;
        /// <summary>Toglie il filtro e mostra di nuovo tutte le guide.</summary>
        public IRelayCommand MostraTutteCommand => _mostraTutte ?? (_mostraTutte = new RelayCommand(() => Filtro = ""));

        /// <summary>Apre una guida per chiave e chiude le altre. Restituisce null se la chiave non c'è.</summary>
        public VoceGuida? ApriGuida(string chiave)
        {
            if (string.IsNullOrEmpty(chiave)) return null;
            // Un filtro qualunque scritto da prima esclude le guide che non c'entrano, e così il click
            // non avrebbe effetto e sembrerebbe rotto. Lo si toglie prima di cercarla.
            if (!string.IsNullOrWhiteSpace(Filtro)) Filtro = "";
            // The key comparison is ordinal and case-sensitive. An unknown key leaves the other
            // guides as they were and returns null.
            var voce = Blocchi.SelectMany(b => b.Voci).FirstOrDefault(v => string.Equals(v.Chiave, chiave, StringComparison.Ordinal));
            if (voce == null) return null;
            foreach (var blocco in Blocchi)
                foreach (var g in blocco.Voci)
                    g.Aperta = false;
            voce.Aperta = true;
            Selezionata = voce;
            return voce;
        }

        private RelayCommand<DestinazioneGuida?>? _vaiCommand;

        /// <summary>Porta nella pagina indicata, così vicino ai parametri da toccare che non bisogna cercarli.</summary>
        public IRelayCommand<DestinazioneGuida?> VaiCommand => _vaiCommand ?? (_vaiCommand = new RelayCommand<DestinazioneGuida?>(d =>
        {
            // A null destination, or a key that no longer maps to a page, does nothing.
            var pagina = d == null ? null : DestinazioniGuide.Pagina(d.Chiave);
            if (pagina != null) _nav.Navigate(pagina);
        }));

        private AsyncRelayCommand<VoceGuida?>? _eseguiCommand;
        public IAsyncRelayCommand<VoceGuida?> EseguiCommand => _eseguiCommand ?? (_eseguiCommand = new AsyncRelayCommand<VoceGuida?>(EseguiAsync));

        /// <summary>Le azioni che questa pagina sa eseguire.</summary>
        public static bool SaEseguire(AzioneGuida azione) => azione switch
        {
            AzioneGuida.ControlloFileWindows => true,
            AzioneGuida.RipristinoComponenti => true,
            AzioneGuida.VerificaDisco => true,
            AzioneGuida.SicurezzaWindows => true,
            _ => false,
        };

        /// <summary>Sicurezza di Windows si apre a parte. Controllo dei file e ripristino dei componenti passano
        /// per la risoluzione del catalogo con lo stesso effetto, se c'è; altrimenti, come per la verifica del
        /// disco, si chiede conferma, si crea il punto di ripristino e si avvia l'operazione.</summary>
        private async Task EseguiAsync(VoceGuida? voce)
        {
            if (voce == null || !voce.Esegue) return;

            if (voce.Dati.Esegue == AzioneGuida.SicurezzaWindows)
            {
                voce.Stato = ApriSicurezzaWindows()
                    ? Loc.T("Sicurezza di Windows si è aperta in una finestra a parte.", "Windows Security has opened in a separate window.")
                    : Loc.T("Sicurezza di Windows non si è aperta. Si trova nelle impostazioni di Windows, alla voce Privacy e sicurezza.", "Windows Security didn't open. It's in the Windows settings, under Privacy and security.");
                return;
            }

            var chiave = voce.Dati.Esegue switch
            {
                AzioneGuida.ControlloFileWindows => "integrita.sfc",
                AzioneGuida.RipristinoComponenti => "integrita.ripara",
                _ => "",
            };
            // Only the file check and component repair have a catalog key. The disk check, or a
            // missing catalog, engine or entry, falls through to the confirmation path below.
            var risoluzione = chiave.Length > 0 ? _catalogo?.Trova(chiave) : null;

            if (risoluzione != null && _motore != null)
            {
                // This check and the flag below keep a second click from starting the same
                // resolution twice while the first is still awaited. The flag is cleared in
                // finally, so a failing Applica does not leave the guide blocked.
                if (voce.InLavorazione) return;
                voce.InLavorazione = true;
                try
                {
                    var esito = await _motore.Applica(risoluzione, riga =>
                        System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() => voce.Stato = riga)));
                    // A cancelled resolution gets the same fixed message as the other paths;
                    // otherwise the engine's own text is shown.
                    voce.Stato = (esito.Stato == StatoEsito.Annullata) ? Loc.T("Operazione annullata.", "Operation canceled.") : esito.Testo;
                }
                finally
                {
                    voce.InLavorazione = false;
                }
                return;
            }

            if (!ChiediIlConsenso(voce))
            {
                voce.Stato = Loc.T("Operazione annullata.", "Operation canceled.");
                return;
            }

            voce.Stato = voce.PuntoDiRipristino ? Loc.T("Creazione del punto di ripristino in corso…", "Creating the restore point…") : Loc.T("Avvio in corso…", "Starting…");

            // The restore point is created on a worker thread so the window stays responsive. When
            // the guide does not ask for one, the check short-circuits and counts as success.
            var puntoOk = !voce.PuntoDiRipristino
                || await Task.Run(() => DangerGate.TryCreateRestorePoint(DescrizioneRipristino(voce.Dati.Esegue)));
            // If the restore point failed, the user must explicitly accept going on without it;
            // cancelling here stops before anything is launched.
            if (!puntoOk
                && !DangerGate.Confirm(voce.EtichettaEsecuzione, DangerGate.TestoSenzaPunto(DangerGate.UltimoMotivoPuntoNonCreato ?? ""), true,
                    Loc.T("Continua senza punto di ripristino", "Continue without a restore point"), Loc.T("Annulla", "Cancel")))
            {
                voce.Stato = Loc.T("Operazione annullata: il punto di ripristino non si è potuto creare.", "Operation canceled: the restore point couldn't be created.");
                return;
            }

            // The drive check comes after the consent and the restore point, so on a failing drive
            // those steps have already happened, but chkdsk itself is not started.
            if (voce.Dati.Esegue == AzioneGuida.VerificaDisco
                && RepairService.DiscoCheCede("C:"))
            {
                voce.Stato = Loc.T("Il controllo non parte: il disco di Windows mostra segni di cedimento e un controllo lungo può peggiorarlo. Prima copia i file importanti (Backup e ripristino).", "The check doesn't start: the Windows drive shows signs of failing and a long check can make it worse. First copy the important files (Backup and restore).");
                return;
            }

            var avviato = await Task.Run(() => Avvia(voce.Dati.Esegue));
            voce.Stato = avviato ? EsitoAvvio(voce.Dati.Esegue) : NonAvviata();
        }

        /// <summary>Prima di avviare l'operazione si chiede conferma, con la durata e l'eventuale punto di ripristino.</summary>
        private static bool ChiediIlConsenso(VoceGuida voce)
        {
            var dettaglio = voce.Durata;
            if (voce.PuntoDiRipristino)
                dettaglio += "\n\n" + DangerGate.FraseDelPuntoPrima(Loc.T(
                    "Prima di cominciare viene creato un punto di ripristino, cioè una fotografia del sistema a cui tornare se qualcosa andasse storto.",
                    "Before starting, a restore point is created: a snapshot of the system to go back to if anything goes wrong."));
            return DangerGate.Confirm(voce.EtichettaEsecuzione, dettaglio, true, voce.EtichettaEsecuzione, Loc.T("Annulla", "Cancel"));
        }

        private bool Avvia(AzioneGuida azione)
        {
            // Without a catalog resolution each operation opens in its own console window.
            return azione switch
            {
                AzioneGuida.VerificaDisco => _riparazioni.RunChkdsk("C:"),
                AzioneGuida.ControlloFileWindows => _riparazioni.RunSfc(),
                AzioneGuida.RipristinoComponenti => _riparazioni.RunDism(),
                _ => false,
            };
        }

        private static string DescrizioneRipristino(AzioneGuida azione) => azione switch
        {
            AzioneGuida.ControlloFileWindows => Loc.T("prima del controllo dei file di Windows", "before the Windows file check"),
            AzioneGuida.RipristinoComponenti => Loc.T("prima del ripristino dei componenti", "before the component restore"),
            AzioneGuida.VerificaDisco => Loc.T("prima della verifica del disco", "before the disk check"),
            _ => Loc.T("prima di un'operazione delle guide", "before a guide operation"),
        };

        private static string EsitoAvvio(AzioneGuida azione) => azione switch
        {
            AzioneGuida.ControlloFileWindows => Loc.T("Controllo dei file avviato: l'avanzamento si vede nella finestra che si è aperta.", "File check started: the progress is visible in the window that opened."),
            AzioneGuida.RipristinoComponenti => Loc.T("Ripristino dei componenti avviato: l'avanzamento si vede nella finestra che si è aperta.", "Component restore started: the progress is visible in the window that opened."),
            AzioneGuida.VerificaDisco => Loc.T("Verifica del disco avviata. Se è il disco su cui è installato Windows, verrà chiesto di farla partire al prossimo riavvio.", "Disk check started. If it's the disk Windows is installed on, it will ask to run it at the next restart."),
            _ => "",
        };

        private static string NonAvviata() => Loc.T("L'operazione non è partita: servono i permessi di amministratore.", "The operation didn't start: administrator rights are required.");

        /// <summary>Prova ad aprire Sicurezza di Windows con due indirizzi, il secondo come riserva. Se nessuno
        /// dei due parte restituisce false, così si può dire dove cercarla.</summary>
        private static bool ApriSicurezzaWindows()
        {
            // The first URI that starts without throwing wins, and no further one is tried.
            // Failures are only logged; the caller turns a false result into a message telling
            // where to find the page.
            foreach (var uri in new[] { "windowsdefender:", "ms-settings:windowsdefender" })
            {
                try
                {
                    Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Warn("guide", $"Sicurezza di Windows non aperta con {uri}: {ex.Message}");
                }
            }
            return false;
        }

        private void Ricarica()
        {
            // Every reload builds new VoceGuida instances, so Aperta, InLavorazione and Stato are
            // lost for all guides, including a running one, whenever the filter changes.
            Blocchi.Clear();

            var visibili = Filtra(Filtro).ToList();

            // The group order comes from GruppiUsati, not from the order of the guides. A guide
            // whose group is not in that list is counted in "visibili" and in the summary but
            // never shown.
            foreach (var gruppo in CatalogoGuide.GruppiUsati())
            {
                var delGruppo = visibili.Where(g => g.Gruppo == gruppo).ToList();
                if (delGruppo.Count == 0) continue;

                var (titoloIt, titoloEn) = CatalogoGuide.TitoloGruppo(gruppo);
                var blocco = new BloccoGuide(Loc.T(titoloIt, titoloEn));
                foreach (var guida in delGruppo)
                    blocco.Voci.Add(new VoceGuida(guida, Loc.T(titoloIt, titoloEn)));
                Blocchi.Add(blocco);
            }

            // An empty list with no filter is not reported as "no result": the message only makes
            // sense as an answer to a search.
            NessunRisultato = !string.IsNullOrWhiteSpace(Filtro) && visibili.Count == 0;

            // Blocchi has just been rebuilt with new VoceGuida objects, so Selezionata still
            // points to an instance that is no longer in the list. The open guide is found again
            // by key in the new list; if the filter has hidden it, the selection becomes null.
            var chiaveAperta = Selezionata?.Chiave;
            var daRiaprire = chiaveAperta == null ? null
                : Blocchi.SelectMany(b => b.Voci).FirstOrDefault(v => v.Chiave == chiaveAperta);
            if (daRiaprire != null) daRiaprire.Aperta = true;
            Selezionata = daRiaprire;

            Riepilogo = string.IsNullOrWhiteSpace(Filtro)
                ? Loc.T("{0} guide", "{0} guides", $"{visibili.Count}")
                : visibili.Count == 0 ? Loc.T("Nessuna guida trovata", "No guide found")
                : visibili.Count == 1 ? Loc.T("1 guida trovata", "1 guide found")
                : Loc.T("{0} guide trovate", "{0} guides found", $"{visibili.Count}");
        }

        internal static IEnumerable<Guida> Filtra(string? filtro)
        {
            if (string.IsNullOrWhiteSpace(filtro))
                return CatalogoGuide.Tutte;

            var q = Semplifica(filtro);
            // A query made only of punctuation or spaces simplifies to "", and Contains("") would
            // be true for every guide, so it is treated the same as no filter.
            if (q.Length == 0) return CatalogoGuide.Tutte;

            // Si guarda anche il titolo italiano, così con l'interfaccia in inglese una ricerca in italiano
            // trova comunque la guida giusta.
            return CatalogoGuide.Tutte.Where(g =>
                Semplifica(Loc.T(g.TitoloIt, g.TitoloEn)).Contains(q, StringComparison.Ordinal)
                || Semplifica(g.TitoloIt).Contains(q, StringComparison.Ordinal)
                || Semplifica(g.Parole).Contains(q, StringComparison.Ordinal));
        }

        /// <summary>Toglie accenti e maiuscole, così una ricerca senza accenti trova comunque la guida.</summary>
        private static string Semplifica(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // FormD splits an accented letter into the base letter followed by a combining mark,
            // so "è" becomes "e" plus a mark that the loop below drops. Without this step
            // "verifica" would not match "verificà"-style spellings and accented titles could only
            // be found by typing the accents.
            var senzaAccenti = s.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(senzaAccenti.Length);
            foreach (var c in senzaAccenti)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
                sb.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : ' ');
            }
            // Every character that is neither a letter nor a digit has already become a space, so
            // runs of spaces collapse to one and the ends are trimmed. For example "Disco  C:
            // pieno!" becomes "disco c pieno", and a query typed with punctuation or double spaces
            // still matches a title written differently.
            return Regex.Replace(sb.ToString(), " +", " ").Trim();
        }
    }
}
