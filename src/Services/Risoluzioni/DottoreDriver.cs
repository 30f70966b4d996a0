/*
 * Diagnoses device drivers and carries out three repairs, each only after a confirmation. Rileva
 * reads the facts through IMondoDriver and adds to them: devices that still have their previous
 * driver, suitable drivers already on the computer, offers from a cached Windows Update search,
 * and the faulty devices still left without a way forward. Valuta then turns those facts into
 * signals, a severity, a recommended cure and an explanation. Each repair has a Conferma method
 * that stores a timestamped snapshot; the repair clears that snapshot, re-reads the facts,
 * installs only if the snapshot still matches, re-reads the device to verify, and records a
 * VoceCura that Annulla can later use to reinstall the driver it replaced. The search cache, the
 * three confirmation snapshots and UltimaRiparazione are state shared across these calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BraleTra.Services.Risoluzioni
{
    /// <summary>
    /// Driver dei dispositivi: elenca i dispositivi in errore e i driver vecchi di scheda video, rete e chipset.
    /// Per un dispositivo in errore rimette il driver precedente, mette quello adatto già nel computer o installa
    /// quello che Windows Update distribuisce, sempre dopo la conferma, e da «Cosa è cambiato» si torna indietro.
    /// </summary>
    public sealed class DottoreDriver
    {
        /// <summary>
        /// Chains to the full constructor with no previous-driver source and no registry, so
        /// _precedente becomes the empty implementation and the registry can still be supplied
        /// later by CollegaAnnulla.
        /// </summary>
        public DottoreDriver(IMondoDriver mondo) : this(mondo, null, null)
        {
        }

        /// <summary>
        /// Starts as the empty Windows Update implementation and can be replaced after
        /// construction; both calls into it, in CercaSuWindowsUpdate and InstallaDaWindowsUpdate,
        /// sit inside try blocks.
        /// </summary>
        public IMondoDriverWu Wu { get; set; } = new MondoDriverWuVuoto();
        public DottoreDriver(IMondoDriver mondo, IMondoDriverPrecedente? precedente, RegistroCure? registro)
        {
            _mondo = mondo;
            // A null argument is replaced by MondoDriverPrecedenteVuoto, so no later call on
            // _precedente needs a null check.
            _precedente = precedente ?? new MondoDriverPrecedenteVuoto();
            // The registry may stay null: Registra uses ?. and TornaAlPrecedente tests for null,
            // so repairs still run, just without a VoceCura.
            _registro = registro;
        }

        /// <summary>
        /// Valuta lists at most this many faulty devices one by one and sums up the rest in one
        /// signal. For example, 5 faulty devices give 3 device signals plus one "periferica-altre"
        /// signal for the 2 others.
        /// </summary>
        public const int QuantiSiElencano = 3;
        private readonly IMondoDriver _mondo;
        private readonly IMondoDriverPrecedente _precedente;
        /// <summary>
        /// This key is written into VoceCura.Ripristino, and CollegaAnnulla registers Annulla under
        /// it; Annulla refuses any voce that carries a different key.
        /// </summary>
        public const string RipristinoPrecedente = "driver-precedente";
        private RegistroCure? _registro;
        /// <summary>
        /// The last Windows Update search and when it was stored. Rileva uses it only while it is
        /// no older than ValiditaDellaRicerca, and InstallaDaWindowsUpdate clears it after an
        /// install.
        /// </summary>
        private (RicercaDriverWu Ricerca, DateTime Quando)? _ricerca;
        /// <summary>
        /// The snapshot stored by ConfermaNelComputer. RimettiNelComputer reads it, clears it, and
        /// accepts it only within ValiditaDellaConfermaDelDriver.
        /// </summary>
        private (DriverDaRimettere Driver, DateTime Quando)? _confermatoNelComputer;
        /// <summary>
        /// The snapshot stored by ConfermaDaWindowsUpdate and consumed the same way by
        /// InstallaDaWindowsUpdate.
        /// </summary>
        private (OffertaDriver Offerta, DateTime Quando)? _confermataWu;
        /// <summary>
        /// The snapshot stored by ConfermaAdesso and consumed by TornaAlPrecedente.
        /// </summary>
        private (RitornoDriver Ritorno, DateTime Quando)? _confermato;

        public void CollegaAnnulla(CuraServizi cure)
        {
            // ??= keeps a registry already passed to the constructor and takes the one from the
            // services only when there was none.
            _registro ??= cure.Registro;
            // Assignment by key replaces any undo handler already registered under the same key.
            cure.Annullatori[RipristinoPrecedente] = Annulla;
        }

        /// <summary>
        /// Set by Finisci on every exit of the repair methods, including refusals.
        /// </summary>
        public EsitoRiparazioneGuaio? UltimaRiparazione { get; private set; }

        /// <summary>
        /// Formats a date with the localized day/month/year pattern and culture used throughout the
        /// driver texts.
        /// </summary>
        private static string Giorno(DateTime d) => d.ToString(Helpers.Loc.FormatoData("dd/MM/yyyy"), Helpers.Loc.CulturaDelleDate);

        /// <summary>
        /// Da dove si procede da quello che c'è: l'installato che basta, e una ricerca da avviare SOLO se l'utente
        /// vuole — mai un download di nascosto da Windows Update.
        /// </summary>
        internal static string Strada(FattiDriver f)
        {
            // The checks follow the same order Valuta uses for the cure: a driver on the computer
            // first, then a cached offer, then a search. The previous-driver case is handled by
            // the caller, Spiega, before it reaches here.
            if (f.Installabili.Count > 0)
                return Helpers.Loc.T("Nel computer c'è già un driver adatto: la riparazione lo mette, senza scaricare niente, con un punto di ripristino prima.", "A suitable driver is already on the computer: the repair installs it, without downloading anything, with a restore point first.");
            if (f.Offerte.Count > 0)
                return Helpers.Loc.T("Windows Update ha un driver per quell'hardware: si installa solo se lo scegli, con un punto di ripristino prima.", "Windows Update has a driver for that hardware: it's installed only if you choose it, with a restore point first.");
            // A search is suggested only when no successful search is cached; a successful search
            // that found nothing falls through to "", which Spiega replaces with its own fallback
            // text.
            if (f.SenzaDriverAdatto.Count > 0 && (f.UltimaRicerca == null || !f.UltimaRicerca.Riuscita))
                return Helpers.Loc.T("Nel computer non c'è un driver adatto: si può chiedere a Windows Update. Cercare non cambia niente, e si installa solo dopo, se lo scegli.", "There is no suitable driver on the computer: Windows Update can be asked. Searching changes nothing, and it's installed only afterwards, if you choose it.");
            return "";
        }

        /// <summary>
        /// Il dettaglio di un driver adatto già nel computer: da reinstallare, per un dispositivo senza driver o al posto
        /// di quello di adesso.
        /// </summary>
        internal static string DettaglioNelComputer(DriverDaRimettere r)
        {
            // Reinstalla is tested before Attuale, so the reinstall text wins even when no current
            // driver is known.
            if (r.Reinstalla)
                return Helpers.Loc.T("Windows chiede di reinstallare il suo driver ({0} del {1}, {2}): la riparazione lo reinstalla, senza scaricare niente, con un punto di ripristino prima.", "Windows asks to reinstall its driver ({0} from {1}, {2}): the repair reinstalls it, without downloading anything, with a restore point first.", r.Nuovo.Versione, Giorno(r.Nuovo.Data), r.Nuovo.Fornitore);
            if (r.Attuale == null)
                return Helpers.Loc.T("Il dispositivo non ha un driver, e nel computer c'è già quello adatto: {0} del {1} ({2}), quello che Windows stesso sceglierebbe. La riparazione lo mette, senza scaricare niente, con un punto di ripristino prima.", "The device has no driver, and the suitable one is already on the computer: {0} from {1} ({2}), the one Windows itself would choose. The repair installs it, without downloading anything, with a restore point first.", r.Nuovo.Versione, Giorno(r.Nuovo.Data), r.Nuovo.Fornitore);
            return Helpers.Loc.T("Adesso usa il driver {0} ({1}); Windows preferisce {2} del {3} ({4}), già nel computer. La riparazione lo mette, senza scaricare niente, con un punto di ripristino prima; da “Cosa è cambiato” si rimette quello di adesso.", "It now uses driver {0} ({1}); Windows prefers {2} from {3} ({4}), already on the computer. The repair installs it, without downloading anything, with a restore point first; the current one can be put back from “What changed”.", r.Attuale.Versione, r.Attuale.Fornitore, r.Nuovo.Versione, Giorno(r.Nuovo.Data), r.Nuovo.Fornitore);
        }

        /// <summary>
        /// Perché la ricerca non è riuscita, in una frase per chi legge.
        /// </summary>
        private static string PercheNonCercato(RicercaDriverWu r) =>
            ConteggioWindowsUpdate.PercheNonContati(new EsitoRicercaWu { Finita = r.Finita, Riuscita = r.Riuscita, Codice = r.Codice });

        /// <summary>
        /// Cerca su windows update chi ha un driver per i dispositivi in errore che l'installazione non copre. Mette solo in
        /// cache: non installa niente e non tocca il computer.
        /// </summary>
        public EsitoRiparazioneGuaio CercaSuWindowsUpdate(Action<string>? avanzamento = null)
        {
            // Any exception thrown by the progress callback is swallowed, so a failing display
            // cannot stop the search halfway.
            void Passo(string t) { try { avanzamento?.Invoke(t); } catch { } }
            var esito = new EsitoRiparazioneGuaio();
            // The list of devices waiting for a driver is taken before the search. After the
            // search, devices with an offer drop out of SenzaDriverAdatto, so this earlier list is
            // what lets the report name every device, found or not.
            var fattiPrima = Rileva().Fatti;
            var senza = fattiPrima.SenzaDriverAdatto.ToList();
            // With no device waiting, Wu is never called and the result is marked NonAvviata.
            if (senza.Count == 0)
            {
                esito.NonAvviata = true;
                esito.Testo = Helpers.Loc.T("Nessun dispositivo in errore aspetta un driver: niente da cercare.", "No device in error is waiting for a driver: nothing to search for.");
                return Finisci(esito);
            }

            Passo(Helpers.Loc.T("Ricerca dei driver su Windows Update…", "Searching Windows Update for drivers…"));
            RicercaDriverWu ricerca;
            // A null result is treated as a search that did not finish; an exception is treated as
            // finished but failed. Either way the result is cached, so the cards can explain the
            // failure.
            try { ricerca = Wu.Cerca(TettoDellaRicerca) ?? new RicercaDriverWu { Finita = false }; }
            catch (Exception ex) { Log.Warn("salute-driver", "ricerca: " + ex.Message); ricerca = new RicercaDriverWu { Finita = true, Riuscita = false }; }
            // The result is cached even when it failed: Rileva then shows the reason through
            // UltimaRicerca, but it takes offers from it only when Riuscita is true.
            _ricerca = (ricerca, DateTime.Now);

            if (!ricerca.Riuscita)
            {
                esito.Testo = PercheNonCercato(ricerca) + " " + Helpers.Loc.T("Niente è cambiato: si può riprovare.", "Nothing changed: you can try again.");
                return Finisci(esito);
            }

            // Offers are looked up by device id, ignoring case. trovati stays aligned index by
            // index with senza, with null where a device got no offer.
            var fatti = Rileva().Fatti;   // la diagnosi si aggiorna da sola appena c'è una ricerca in cache
            var trovati = senza.Select(v => fatti.Offerte.FirstOrDefault(x => x.DispositivoId.Equals(v.Id, StringComparison.OrdinalIgnoreCase))).ToList();
            var parti = new List<string>();
            for (int i = 0; i < senza.Count; i++)
            {
                var nome = senza[i].Nome;
                parti.Add(trovati[i] != null
                    ? Helpers.Loc.T("Windows Update ha un driver per {0}: “{1}” del {2} ({3}). Si installa solo se lo scegli, dalla scheda.", "Windows Update has a driver for {0}: “{1}” from {2} ({3}). It's installed only if you choose it, from the card.", nome, trovati[i]!.Titolo, Giorno(trovati[i]!.Data), trovati[i]!.Fornitore)
                    : Helpers.Loc.T("Windows Update non ha un driver per {0}.", "Windows Update has no driver for {0}.", nome));
            }
            // Success means the refreshed facts hold at least one offer, even if some of the
            // devices searched got none.
            esito.Riuscita = fatti.Offerte.Count > 0;
            esito.Testo = string.Join(" ", parti) + " " + Helpers.Loc.T("La ricerca non ha cambiato niente nel computer.", "The search changed nothing on the computer.");
            return Finisci(esito);
        }

        /// <summary>
        /// Prepara la conferma per il driver adatto già nel computer: lo ricorda con l'ora, e restituisce il testo da
        /// mostrare prima di metterlo.
        /// </summary>
        public string ConfermaNelComputer() { var a = Rileva().Fatti.Installabili.FirstOrDefault(); _confermatoNelComputer = a != null ? (a, DateTime.Now) : null; return a != null ? ConfermaDelDriverNelComputer(a) : ""; }

        /// <summary>
        /// Joins the install sentence, the way back chosen by ComeSiTornaIndietro, and the closing
        /// note. This is static, so it can describe any DriverDaRimettere without touching state.
        /// </summary>
        public static string ConfermaDelDriverNelComputer(DriverDaRimettere r) =>
            Helpers.Loc.T("Prima viene creato un punto di ripristino. Poi {0} riceve il driver {1} del {2} ({3}), che è già nel computer: niente da scaricare.", "First a restore point is created. Then {0} gets driver {1} from {2} ({3}), which is already on the computer: nothing to download.", r.Nome, r.Nuovo.Versione, Giorno(r.Nuovo.Data), r.Nuovo.Fornitore)
            + " " + ComeSiTornaIndietro(r.Attuale, r.Reinstalla)
            + " " + Helpers.Loc.T("Dopo si ricontrolla se il dispositivo funziona. Lo schermo può spegnersi un attimo se è la scheda video. Un paio di minuti.", "Afterwards the device is checked again. The screen may go dark for a moment if it's the graphics card. A couple of minutes.");

        /// <summary>In che modo si può tornare indietro da un driver già messo: su un dispositivo che non aveva driver, non
        /// c'è altro da rimettere, su un altro quello di prima resta nel computer e da «Cosa è cambiato» si rimette.</summary>
        private static string ComeSiTornaIndietro(PacchettoDriver? attuale, bool reinstalla)
        {
            // A reinstall keeps the same package, so there is nothing different to put back; only
            // the restore point remains, and this case is tested before the null check.
            if (reinstalla) return Helpers.Loc.T("È lo stesso driver di adesso, reinstallato come chiede Windows: per tornare indietro c'è il punto di ripristino.", "It's the same driver as now, reinstalled as Windows asks: the restore point is the way back.");
            if (attuale == null) return Helpers.Loc.T("Il dispositivo adesso non ha un driver: per tornare indietro c'è il punto di ripristino.", "The device has no driver now: the restore point is the way back.");
            return Helpers.Loc.T("Il driver di adesso ({0}) resta nel computer, e da “Cosa è cambiato” si rimette.", "The current driver ({0}) stays on the computer, and it can be put back from “What changed”.", attuale.Versione);
        }

        /// <summary>
        /// Two packages are the same when both are null, or when both exist with the same INF
        /// (ignoring case) and the same Version. If exactly one is null they differ, so "no driver"
        /// versus "some driver" counts as a change.
        /// </summary>
        private static bool StessoPacchetto(PacchettoDriver? a, PacchettoDriver? b) =>
            a != null ? b != null && a.Inf.Equals(b.Inf, StringComparison.OrdinalIgnoreCase) && a.Versione == b.Versione : b == null;

        /// <summary>
        /// Compares the device id and both packages; Nome and Codice are ignored, so a changed
        /// error code alone does not break the match.
        /// </summary>
        internal static bool StessoDaRimettere(DriverDaRimettere a, DriverDaRimettere b) =>
            string.Equals(a.Id, b.Id, StringComparison.OrdinalIgnoreCase) && StessoPacchetto(a.Attuale, b.Attuale) && StessoPacchetto(a.Nuovo, b.Nuovo);

        public EsitoRiparazioneGuaio RimettiNelComputer(Action<string>? avanzamento = null)
        {
            void Passo(string t) { try { avanzamento?.Invoke(t); } catch { } }
            var esito = new EsitoRiparazioneGuaio();
            // Reading the snapshot and then clearing it makes each confirmation good for one
            // attempt only, refused or not.
            var confermato = _confermatoNelComputer;
            _confermatoNelComputer = default;
            // A confirmation older than ValiditaDellaConfermaDelDriver (20 minutes) is refused.
            // For example, confirmed at 10:00 and started at 10:21 means nothing is installed.
            if (confermato == null || DateTime.Now - confermato.Value.Quando > ValiditaDellaConfermaDelDriver)
            {
                esito.NonAvviata = true;
                esito.Testo = Helpers.Loc.T("Un driver si mette solo dopo la conferma: niente è cambiato.", "A driver is installed only after confirmation: nothing changed.");
                return Finisci(esito);
            }

            // The facts are read again, and only a driver still identical to the confirmed one is
            // installed, so a device that changed while the screen was open is left alone.
            var riga = Rileva().Fatti.Installabili.FirstOrDefault(x => StessoDaRimettere(x, confermato.Value.Driver));
            if (riga == null)
            {
                esito.NonAvviata = true;
                esito.Testo = Helpers.Loc.T("Niente è cambiato: {0} non è più nella situazione confermata (si è sistemato, è stato staccato o il driver adatto è cambiato). La scheda adesso è aggiornata.", "Nothing changed: {0} is no longer in the confirmed state (it fixed itself, was unplugged or the suitable driver changed). The card is now up to date.", confermato.Value.Driver.Nome);
                return Finisci(esito);
            }

            Passo(Helpers.Loc.T("Installazione del driver di {0}…", "Installing the driver of {0}…", riga.Nome));
            // The returned code and the out flag are kept; the flag is what marks the result as
            // needing a restart.
            var codice = _precedente.Installa(riga.Id, riga.Nuovo, out var ora);
            var adesso = _precedente.Attuale(riga.Id);
            var stato = _precedente.Codice(riga.Id);

            // Success is judged from the re-read device: it must now use the new package. For a
            // reinstall the package was already the same before, so a return code of 0 is also
            // required.
            bool installato = StessoPacchetto(adesso, riga.Nuovo) && (!riga.Reinstalla || codice == 0);
            // An undo through "What changed" exists only when the device had a different driver
            // before. For a reinstall, or a device with no driver, Registra gets null and the voce
            // carries no Ripristino key.
            bool siAnnulla = riga.Attuale != null && !riga.Reinstalla;
            if (installato)
                esito.Voce = Registra("driver.rimetti-nel-computer", riga.Id, riga.Nome, siAnnulla ? riga.Attuale : null,
                    Helpers.Loc.T("{0}: messo il driver {1} ({2}), già nel computer", "{0}: driver {1} ({2}) installed, already on the computer", riga.Nome, riga.Nuovo.Versione, riga.Nuovo.Fornitore));

            esito.ServeRiavvio = installato && ora;
            // Success also needs the device to report state 0, unless Windows asked for a restart
            // to finish.
            esito.Riuscita = installato && (stato == 0 || ora);
            esito.Testo = !installato
                ? Helpers.Loc.T("Il driver {0} non si è potuto mettere su {1} (codice {2}): niente è cambiato.", "Driver {0} couldn't be installed on {1} (code {2}): nothing changed.", riga.Nuovo.Versione, riga.Nome, codice)
                : Verifica(riga.Nome, riga.Nuovo.Versione.ToString(), stato, ora) + " " + DopoLaCura(siAnnulla);
            // The voce keeps the final text shown to the user as its outcome.
            if (esito.Voce != null) esito.Voce.Esito = esito.Testo;
            return Finisci(esito);
        }

        /// <summary>
        /// La conferma riguarda la stessa offerta che si installerebbe: si ricorda con l'ora, e l'avviso la descrive.
        /// </summary>
        public string ConfermaDaWindowsUpdate() { var o = Rileva().Fatti.Offerte.FirstOrDefault(); _confermataWu = o != null ? (o, DateTime.Now) : null; return o != null ? ConfermaDellOfferta(o) : ""; }

        public static string ConfermaDellOfferta(OffertaDriver o) =>
            Helpers.Loc.T("Prima viene creato un punto di ripristino. Poi Windows Update scarica e installa per {0} il driver “{1}” del {2} ({3}), che distribuisce per questo hardware. Solo quello: nient'altro di Windows Update.", "First a restore point is created. Then Windows Update downloads and installs for {0} the driver “{1}” from {2} ({3}), which it distributes for this hardware. Only that: nothing else from Windows Update.", o.DispositivoNome, o.Titolo, Giorno(o.Data), o.Fornitore)
            + " " + ComeSiTornaIndietro(o.Attuale, false)
            + " " + Helpers.Loc.T("Dopo si ricontrolla se il dispositivo funziona. Qualche minuto, secondo la connessione.", "Afterwards the device is checked again. A few minutes, depending on the connection.");

        public EsitoRiparazioneGuaio InstallaDaWindowsUpdate(Action<string>? avanzamento = null)
        {
            void Passo(string t) { try { avanzamento?.Invoke(t); } catch { } }
            var esito = new EsitoRiparazioneGuaio();

            // La schermata si vede da un momento prima: se in quel tempo sono state scollegate periferiche o si sono sistemate da sole, l'offerta scelta
            // non c'è piu' e il driver non si installa. Mai un driver diverso da quello confermato, né per un altro dispositivo né se il suo
            // driver di adesso è cambiato.
            var confermata = _confermataWu;
            _confermataWu = default;
            // The same one-shot, 20-minute rule as RimettiNelComputer.
            if (confermata == null || DateTime.Now - confermata.Value.Quando > ValiditaDellaConfermaDelDriver)
            {
                esito.NonAvviata = true;
                esito.Testo = Helpers.Loc.T("Un driver si installa solo dopo la conferma: niente è cambiato.", "A driver is installed only after confirmation: nothing changed.");
                return Finisci(esito);
            }
            // The offer must still match on three points: the same update id, the same device, and
            // the same current driver as when it was confirmed.
            var scelta = Rileva().Fatti.Offerte.FirstOrDefault(x => string.Equals(x.UpdateId, confermata.Value.Offerta.UpdateId, StringComparison.OrdinalIgnoreCase)
                && x.DispositivoId.Equals(confermata.Value.Offerta.DispositivoId, StringComparison.OrdinalIgnoreCase)
                && StessoPacchetto(x.Attuale, confermata.Value.Offerta.Attuale));
            if (scelta == null)
            {
                esito.NonAvviata = true;
                esito.Testo = Helpers.Loc.T("Niente è cambiato: {0} non è più nella situazione confermata (si è sistemato, è stato staccato o il suo driver è cambiato). La scheda adesso è aggiornata.", "Nothing changed: {0} is no longer in the confirmed state (it fixed itself, was unplugged or its driver changed). The card is now up to date.", confermata.Value.Offerta.DispositivoNome);
                return Finisci(esito);
            }
            Passo(Helpers.Loc.T("Download e installazione da Windows Update del driver di {0}…", "Downloading and installing from Windows Update the driver of {0}…", scelta.DispositivoNome));

            int codice;
            bool ora;
            // The install gets a 20-minute limit and passes progress through Passo. An exception
            // turns into its HResult as the code, with no restart requested.
            try { codice = Wu.Installa(scelta.UpdateId, TettoDellInstallazione, testo => Passo(testo), out ora); }
            catch (Exception ex) { Log.Warn("salute-driver", "installazione: " + ex.Message); codice = ex.HResult; ora = false; }

            var adesso = _precedente.Attuale(scelta.DispositivoId);
            var stato = _precedente.Codice(scelta.DispositivoId);
            // Installed means the device now reports a driver with an INF name that differs from
            // the one it had before the install.
            bool installato = adesso != null && adesso.Inf.Length > 0 && !StessoPacchetto(adesso, scelta.Attuale);
            // A call that returned 0 and asked for a restart, without a visible driver change, is
            // still counted as installed, pending the restart.
            bool siScrive = !installato && codice == 0 && ora;
            if (installato || siScrive)
            {
                _ricerca = null;  // dopo l'installazione la ricerca in cache non vale più
                // scelta.Attuale is passed as the driver that was there before, so an undo is
                // offered only if the device had one.
                esito.Voce = Registra("driver.da-windows-update", scelta.DispositivoId, scelta.DispositivoNome, scelta.Attuale,
                    Helpers.Loc.T("{0}: installato da Windows Update “{1}” del {2}", "{0}: installed from Windows Update “{1}” from {2}", scelta.DispositivoNome, scelta.Titolo, Giorno(scelta.Data)));
            }
            esito.ServeRiavvio = (installato || siScrive) && ora;
            // The restart-pending case counts as a success even though the device state cannot be
            // verified yet.
            esito.Riuscita = (installato && (stato == 0 || ora)) || siScrive;
            esito.Testo = !(installato || siScrive)
                ? Helpers.Loc.T("Windows Update non ha installato il driver per {0} ({1}): niente è cambiato.", "Windows Update didn't install the driver for {0} ({1}): nothing changed.", scelta.DispositivoNome, codice == 0 ? Helpers.Loc.T("il dispositivo usa ancora il driver di prima", "the device still uses the previous driver") : Helpers.Loc.T("codice 0x{0}", "code 0x{0}", codice.ToString("X8", System.Globalization.CultureInfo.InvariantCulture)))
                : siScrive
                    ? Helpers.Loc.T("Il driver di {0} è installato: Windows chiede un riavvio per attivarlo, e dopo BraleTra ricontrolla.", "The driver of {0} is installed: Windows asks for a restart to activate it, and afterwards BraleTra checks again.", scelta.DispositivoNome) + " " + DopoLaCura(scelta.Attuale != null)
                    : Verifica(scelta.DispositivoNome, adesso!.Versione.ToString(), stato, ora) + " " + DopoLaCura(scelta.Attuale != null);
            if (esito.Voce != null) esito.Voce.Esito = esito.Testo;
            return Finisci(esito);
        }

        /// <summary>
        /// Branches in order: state 0 means verified; otherwise a pending restart; then a negative
        /// state, meaning it could not be read; then a positive state, an error code that is still
        /// present.
        /// </summary>
        private static string Verifica(string nome, string versione, int stato, bool riavvio) =>
            stato == 0
                ? Helpers.Loc.T("Verificato: {0} usa il driver {1} e funziona (nessun codice di errore).", "Verified: {0} uses driver {1} and works (no error code).", nome, versione)
                : riavvio
                    ? Helpers.Loc.T("{0} usa il driver {1}: Windows chiede un riavvio per finire, e dopo BraleTra ricontrolla.", "{0} uses driver {1}: Windows asks for a restart to finish, and afterwards BraleTra checks again.", nome, versione)
                    : stato < 0
                        ? Helpers.Loc.T("{0} usa il driver {1}, ma lo stato del dispositivo non si è potuto leggere: se funziona non è verificato.", "{0} uses driver {1}, but the device state couldn't be read: whether it works isn't verified.", nome, versione)
                        : Helpers.Loc.T("{0} usa il driver {1}, ma ha ancora un codice di errore ({2}): il driver non era la causa.", "{0} uses driver {1}, but it still has an error code ({2}): the driver wasn't the cause.", nome, versione, stato);

        /// <summary>
        /// Come si torna indietro dopo la cura: da «Cosa è cambiato» se c'era un driver da rimettere, altrimenti dal
        /// punto di ripristino.
        /// </summary>
        private static string DopoLaCura(bool siAnnulla) => siAnnulla
            ? Helpers.Loc.T("Da “Cosa è cambiato” si rimette il driver di prima.", "The previous driver can be put back from “What changed”.")
            : Helpers.Loc.T("Per tornare indietro c'è il punto di ripristino creato prima.", "The restore point created beforehand is the way back.");

        /// <summary>
        /// Stores the previous package's INF, version and vendor only when there was one, and sets
        /// Ripristino only then. Any exception is logged and null is returned, so a registry
        /// failure never changes the repair's result.
        /// </summary>
        private VoceCura? Registra(string chiave, string id, string nome, PacchettoDriver? prima, string cosa)
        {
            try
            {
                // Annulla reads these keys back by exact name: "id", "nome", "inf" and "versione".
                var dati = new Dictionary<string, string>(StringComparer.Ordinal) { ["id"] = id, ["nome"] = nome };
                if (prima != null) { dati["inf"] = prima.Inf; dati["versione"] = prima.Versione.ToString(); dati["fornitore"] = prima.Fornitore; }
                return _registro?.Registra(new VoceCura { Chiave = chiave, Cosa = cosa, Ripristino = prima != null ? RipristinoPrecedente : "", Dati = dati, Riuscita = true });
            }
            catch (Exception ex) { Log.Warn("salute-driver", "registro: " + ex.Message); return null; }
        }

        public DiagnosiDriver Rileva()
        {
            FattiDriver f;
            // A null result or an exception both become Letti = false, which Valuta reports as
            // "couldn't be read".
            try { f = _mondo.Leggi() ?? new FattiDriver { Letti = false }; }
            catch (Exception ex) { Log.Warn("dottore-driver", "lettura non riuscita: " + ex.Message); f = new FattiDriver { Letti = false }; }

            // Previous drivers, installable drivers, offers and devices to search for are worked
            // out only when the device list was both read and measured.
            if (f.Letti && f.Periferiche != null && f.Periferiche.Misurato)
            {
                f.Ritorni = DriverPrecedente.Trova(_precedente, f.Periferiche.Guaste);
                // quello che il computer ha già mette la sua riga, e dalla ricerca non ci si lascia portare via.
                var conStrada = new HashSet<string>(f.Ritorni.Select(r => r.Id), StringComparer.OrdinalIgnoreCase);
                f.Installabili = DriverDaRimettereRegola.Trova(_precedente, f.Periferiche.Guaste, conStrada);
                foreach (var gia in f.Installabili) conStrada.Add(gia.Id);

                // e' cache, non rete: l'ultima ricerca si usa solo finché non è scaduta.
                if (_ricerca is { } r && DateTime.Now - r.Quando <= ValiditaDellaRicerca)
                {
                    f.UltimaRicerca = r.Ricerca;
                    f.QuandoLaRicerca = r.Quando;
                    // A failed search still sets UltimaRicerca, so its reason shows on the card,
                    // but it contributes no offers.
                    if (f.UltimaRicerca.Riuscita)
                        f.Offerte = DriverDaRimettereRegola.Abbina(f.Periferiche.Guaste, _precedente, f.UltimaRicerca.Offerte, conStrada);
                    foreach (var offerta in f.Offerte) conStrada.Add(offerta.DispositivoId);
                }

                // restano da cercare i dispositivi in errore senza altra strada, con un codice che un driver risolve
                f.SenzaDriverAdatto = f.Periferiche.Guaste
                    .Where(v => v != null && v.Guasto && v.Id.Length > 0 && !conStrada.Contains(v.Id) && DriverDaRimettereRegola.CodiciCheUnDriverRisolve.Contains(v.Codice))
                    .ToList();
            }

            return Valuta(f);
        }

        /// <summary>Categorie di periferiche che hanno una loro scheda: qui non si elencano.</summary>
        public static readonly string[] DiUnAltraScheda = new[] { "Audio", "Rete", "Scheda video", "USB", "Bluetooth", "Webcam o scanner", "Stampante", "Schermo", "Batteria", "Disco" };
        /// <summary>I componenti di cui qui si guarda il driver.</summary>
        public static readonly string[] ComponentiCheContano = new[] { "video", "rete", "chipset" };
        /// <summary>Per quanto tempo vale la ricerca in cache.</summary>
        public static readonly TimeSpan ValiditaDellaRicerca = TimeSpan.FromHours(6);
        /// <summary>Il tetto della ricerca su Windows Update: non si aspetta all'infinito.</summary>
        public static readonly TimeSpan TettoDellaRicerca = TimeSpan.FromMinutes(5);
        /// <summary>Il tetto dell'installazione da Windows Update, che comprende anche lo scaricamento.</summary>
        public static readonly TimeSpan TettoDellInstallazione = TimeSpan.FromMinutes(20);
        /// <summary>
        /// The time window within which a confirmation still counts for RimettiNelComputer and
        /// InstallaDaWindowsUpdate.
        /// </summary>
        internal static readonly TimeSpan ValiditaDellaConfermaDelDriver = TimeSpan.FromMinutes(20);

        public static DiagnosiDriver Valuta(FattiDriver f)
        {
            // A null argument becomes an empty FattiDriver with Letta false, so the method always
            // returns a diagnosis and never throws on null.
            var d = new DiagnosiDriver { Fatti = f ?? new FattiDriver(), Letta = f != null && f.Letti };
            f = d.Fatti;

            if (!d.Letta)
            { d.Spiegazione = Helpers.Loc.T("I driver e le periferiche non si sono potuti leggere.", "Drivers and devices couldn't be read."); return d; }

            bool periferiche = f.Periferiche != null && f.Periferiche.Misurato;
            bool driver = f.Driver != null && f.Driver.Misurato;
            // With neither reading measured, the diagnosis is NonPresente with severity Nessuna
            // and no signals.
            if (!periferiche && !driver)
            {
                // nessuna delle due letture ha misurato qualcosa: non c'è niente da valutare.
                d.NonPresente = true;
                d.Gravita = GravitaGuaio.Nessuna;
                d.Spiegazione = Helpers.Loc.T("Windows non ha risposto né sull'elenco delle periferiche né sulle date dei driver: non c'è niente di misurato da controllare.", "Windows answered neither about the device list nor about the driver dates: there is nothing measured to check.");
                return d;
            }

            var segnali = d.Segnali;

            // le periferiche delle categorie che hanno una loro scheda non si elencano qui.
            var guasti = periferiche
                ? f.Periferiche!.Guaste.Where(v => v != null && !DiUnAltraScheda.Contains(v.Categoria, StringComparer.OrdinalIgnoreCase)).ToList()
                : new List<VocePeriferica>();
            foreach (var periferica in guasti.Take(QuantiSiElencano))
                segnali.Add(new SegnaleGuaio
                {
                    Codice = "periferica:" + periferica.Codice,
                    Gravita = GravitaGuaio.InDifficolta,
                    Titolo = Helpers.Loc.T("{0} ({1}): codice {2}", "{0} ({1}): code {2}", periferica.Nome, periferica.CategoriaVisibile, periferica.Codice),
                    Dettaglio = periferica.Significato + " " + Helpers.Loc.T("È il punto esclamativo giallo che si vede in Gestione dispositivi. Da lì si può provare a disinstallare e ricollegare il dispositivo, oppure scaricare il driver dal sito del produttore. BraleTra installa solo un driver già nel computer o quello che Windows Update distribuisce per quell'hardware, e solo se lo scegli: un driver sbagliato può causare più problemi di uno vecchio.", "It's the yellow exclamation mark seen in Device Manager. From there you can try uninstalling and reconnecting the device, or download the driver from the manufacturer's site. BraleTra only installs a driver already on the computer or the one Windows Update distributes for that hardware, and only if you choose it: a wrong driver can cause more problems than an old one."),
                });
            // The overflow signal counts only what the first QuantiSiElencano left out.
            if (guasti.Count > QuantiSiElencano)
                segnali.Add(new SegnaleGuaio
                {
                    Codice = "periferica-altre", Gravita = GravitaGuaio.InDifficolta,
                    Titolo = Helpers.Loc.N(guasti.Count - QuantiSiElencano, "E un altro dispositivo con un codice di errore", "E altri {0} dispositivi con un codice di errore", "And one more device with an error code", "And {0} more devices with an error code"),
                    Dettaglio = Helpers.Loc.T("L'elenco completo, con il codice di ognuno, sta in Gestione dispositivi.", "The full list, with each one's code, is in Device Manager.")
                });

            if (driver)
            {
                // One signal per group of old drivers. The title shows a single month when the
                // oldest and newest dates are equal, and a range otherwise.
                foreach (var g in f.Driver!.DaControllare.Where(x => ComponentiCheContano.Contains(x.Componente, StringComparer.OrdinalIgnoreCase)))
                {
                    segnali.Add(new SegnaleGuaio
                    {
                        Codice = "vecchio:" + g.Componente,
                        Gravita = VerdettoDriver.GravitaVecchio(false),
                        Titolo = g.Data == g.DataPiuRecente
                            ? Helpers.Loc.T("{0}: driver del {1}", "{0}: driver from {1}", g.Categoria, g.Data.ToString(Helpers.Loc.FormatoData("MM/yyyy"), Helpers.Loc.CulturaDelleDate))
                            : Helpers.Loc.T("{0}: driver dal {1} al {2}", "{0}: drivers from {1} to {2}", g.Categoria, g.Data.ToString(Helpers.Loc.FormatoData("MM/yyyy"), Helpers.Loc.CulturaDelleDate), g.DataPiuRecente.ToString(Helpers.Loc.FormatoData("MM/yyyy"), Helpers.Loc.CulturaDelleDate)),
                        Dettaglio = Helpers.Loc.N(g.Quanti, "Un dispositivo oltre i {1} anni.", "{0} dispositivi oltre i {1} anni.", "One device older than {1} years.", "{0} devices older than {1} years.", f.Driver.SogliaAnni)
                                  + " " + Helpers.Loc.T("Vecchio non vuol dire guasto: se tutto funziona, si lascia com'è. Conta quando quel componente dà problemi. {0}", "Old doesn't mean broken: if everything works, you can leave it as it is. It matters when that component causes problems. {0}", g.DoveCercare),
                    });
                    // The first group that has a page, and the first with a "where to look" text,
                    // set the diagnosis's page and hint; later groups do not overwrite them.
                    if (d.PaginaProduttore.Length == 0 && g.Pagina.Length > 0) d.PaginaProduttore = g.Pagina;
                    if (d.DoveCercare.Length == 0) d.DoveCercare = g.DoveCercare;
                }

                // un componente che usa il driver di base di Windows funziona: non e' un guasto
                foreach (var chiave in f.Driver.ComponentiSenzaDriverDelProduttore.Where(c => ComponentiCheContano.Contains(c, StringComparer.OrdinalIgnoreCase)))
                    segnali.Add(new SegnaleGuaio
                    {
                        Codice = "generico:" + chiave,
                        Gravita = VerdettoDriver.GravitaDiScorta,
                        Titolo = Helpers.Loc.T("{0}: usa il driver di base di Windows", "{0}: it uses the basic Windows driver", NomeComponente(chiave)),
                        Dettaglio = DettaglioDelDriverDiBase(chiave),
                    });
            }

            // un dispositivo in errore con il driver precedente ancora nel computer: il guasto può averlo causato l'ultimo driver,
            // e la cura rimette quello di prima, solo dopo la conferma.
            foreach (var r in f.Ritorni)
                segnali.Add(new SegnaleGuaio
                {
                    Codice = "driver-precedente:" + r.Id,
                    Gravita = GravitaGuaio.DaGuardare,
                    Titolo = Helpers.Loc.T("{0} non va (codice {1}): nel computer c'è ancora il driver precedente", "{0} doesn't work (code {1}): the previous driver is still on the computer", r.Nome, r.Codice),
                    Dettaglio = Helpers.Loc.T("Adesso usa il driver {0} del {1} ({2}); quello di prima, {3} del {4}, è ancora nel computer. Se il problema è cominciato con il driver nuovo, la riparazione rimette quello di prima: niente da scaricare, un punto di ripristino prima, e da “Cosa è cambiato” si torna al driver di adesso.", "It now uses driver {0} from {1} ({2}); the previous one, {3} from {4}, is still on the computer. If the problem started with the new driver, the repair puts the previous one back: nothing to download, a restore point first, and you can return to the current driver from “What changed”.", r.Attuale.Versione, r.Attuale.Data.ToString(Helpers.Loc.FormatoData("dd/MM/yyyy"), Helpers.Loc.CulturaDelleDate), r.Attuale.Fornitore, r.Precedente.Versione, r.Precedente.Data.ToString(Helpers.Loc.FormatoData("dd/MM/yyyy"), Helpers.Loc.CulturaDelleDate)),
                });

            // un driver adatto già nel computer: si mette senza scaricare niente, con un punto di ripristino prima.
            foreach (var r in f.Installabili)
                segnali.Add(new SegnaleGuaio
                {
                    Codice = "driver-nel-computer:" + r.Id,
                    Gravita = GravitaGuaio.DaGuardare,
                    Titolo = Helpers.Loc.T("{0} non va (codice {1}): nel computer c'è un driver adatto", "{0} doesn't work (code {1}): a suitable driver is on the computer", r.Nome, r.Codice),
                    Dettaglio = DettaglioNelComputer(r),
                });

            // Offers come after previous and installable drivers because conStrada already kept
            // those devices out of Offerte.
            foreach (var o in f.Offerte)
                segnali.Add(new SegnaleGuaio
                {
                    Codice = "driver-windows-update:" + o.DispositivoId,
                    Gravita = GravitaGuaio.DaGuardare,
                    Titolo = Helpers.Loc.T("{0} non va (codice {1}): Windows Update ha un driver", "{0} doesn't work (code {1}): Windows Update has a driver", o.DispositivoNome, o.Codice),
                    Dettaglio = Helpers.Loc.T("“{0}” del {1} ({2}), distribuito da Windows Update per questo hardware. Si installa solo se lo scegli, con un punto di ripristino prima.", "“{0}” from {1} ({2}), distributed by Windows Update for this hardware. It's installed only if you choose it, with a restore point first.", o.Titolo, Giorno(o.Data), o.Fornitore)
                                + " " + (o.Attuale != null
                                    ? Helpers.Loc.T("Il driver di adesso resta nel computer, e da “Cosa è cambiato” si rimette.", "The current driver stays on the computer, and it can be put back from “What changed”.")
                                    : Helpers.Loc.T("Il dispositivo adesso non ha un driver: per tornare indietro c'è il punto di ripristino.", "The device has no driver now: the restore point is the way back.")),
                });

            // un dispositivo che non va e che nessuno dei driver del computer risolve: si può cercare su Windows Update.
            // Cercare non cambia niente: dice se ha trovato qualcosa, e si installa solo dopo, se lo si sceglie.
            foreach (var v in f.SenzaDriverAdatto)
            {
                // A device gets severity Nessuna when the cached search succeeded and found
                // nothing for it; otherwise it is DaGuardare, with the reason for a failed search
                // added.
                var u = f.UltimaRicerca;
                var riuscita = u != null && u.Riuscita;
                segnali.Add(new SegnaleGuaio
                {
                    Codice = "driver-da-cercare:" + v.Id,
                    Gravita = riuscita ? GravitaGuaio.Nessuna : GravitaGuaio.DaGuardare,
                    Titolo = Helpers.Loc.T("{0} (codice {1}): nel computer non c'è un driver adatto", "{0} (code {1}): there is no suitable driver on the computer", v.Nome, v.Codice),
                    Dettaglio = riuscita
                        ? Helpers.Loc.T("Windows Update non ha un driver per questo dispositivo (cercato alle {0}). Resta il sito del produttore del dispositivo o del computer.", "Windows Update has no driver for this device (searched at {0}). The manufacturer's site of the device or the computer remains.", f.QuandoLaRicerca.ToString(Helpers.Loc.FormatoData("HH:mm"), Helpers.Loc.CulturaDelleDate))
                        : Helpers.Loc.T("Windows Update può averne uno scritto per questo hardware. Cercare non cambia niente: dice cosa ha trovato, e si installa solo dopo, se lo scegli.", "Windows Update may have one written for this hardware. Searching changes nothing: it says what it found, and it's installed only afterwards, if you choose it.") + (u is { Riuscita: false } ? " " + Helpers.Loc.T("L'ultima ricerca non è riuscita: {0}", "The last search didn't succeed: {0}", PercheNonCercato(u)) : ""),
                });
            }

            // The overall severity is the worst one among the signals built above.
            d.Gravita = DiagnosiGuaio.Peggiore(segnali);
            // la cura consigliata segue l'ordine delle strade: il driver precedente, quello nel computer,
            // quello di Windows Update e infine la ricerca.
            if (f.Ritorni.Count > 0)
            {
                d.CuraConsigliata = "driver.torna-precedente";
                d.EtichettaCura = Helpers.Loc.T("Torna al driver precedente", "Go back to the previous driver");
            }
            else if (f.Installabili.Count > 0)
            {
                d.CuraConsigliata = "driver.rimetti-nel-computer";
                d.EtichettaCura = Helpers.Loc.T("Metti il driver adatto", "Install the suitable driver");
            }
            else if (f.Offerte.Count > 0)
            {
                d.CuraConsigliata = "driver.da-windows-update";
                d.EtichettaCura = Helpers.Loc.T("Installa il driver di Windows Update", "Install the Windows Update driver");
            }
            else if (f.SenzaDriverAdatto.Count > 0 && (f.UltimaRicerca == null || !f.UltimaRicerca.Riuscita))
            {
                // nessun driver nel computer: si chiede a WINDOWS UPDATE. Cercare non cambia niente,
                // e un driver si installa solo se lo si sceglie — mai un download di nascosto.
                d.CuraConsigliata = "driver.cerca-windows-update";
                d.EtichettaCura = Helpers.Loc.T("Cerca un driver su Windows Update", "Search Windows Update for a driver");
            }

            // Device Manager is suggested only when at least one faulty device survived the
            // category filter.
            d.ServeGestioneDispositivi = guasti.Count > 0;
            d.Spiegazione = Spiega(d, guasti.Count, periferiche, driver);
            return d;
        }

        /// <summary>
        /// Builds a RitornoDriver for a single device. It returns null for a blank id, a missing
        /// current or previous driver, a package shared by more than one device, or any exception
        /// except OutOfMemoryException.
        /// </summary>
        public RitornoDriver? RitornoPer(string? id, string? nome)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            try
            {
                var attuale = _precedente.Attuale(id);
                var precedente = DriverPrecedente.Scegli(attuale, _precedente.Compatibili(id));
                if (attuale == null || precedente == null) return null;
                // UN PACCHETTO CONDIVISO DA ALTRI DISPOSITIVI e' fuori dal gioco: qui si tocca una scheda sola.
                var gruppo = _precedente.QuantiConLoStessoDriver(id);
                // An unknown count (null) is let through; only a known count above 1 is refused.
                if (gruppo.HasValue && gruppo.Value > 1) return null;
                return new RitornoDriver
                {
                    Id = id,
                    Nome = string.IsNullOrWhiteSpace(nome) ? id! : nome!,
                    Codice = Math.Max(0, _precedente.Codice(id)),
                    Attuale = attuale,
                    Precedente = precedente,
                };
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
        }

        /// <summary>
        /// Confirms only the first entry in Ritorni, with a null snapshot and "" when there is
        /// none.
        /// </summary>
        public string ConfermaAdesso() { var r = Rileva().Fatti.Ritorni.FirstOrDefault(); _confermato = r != null ? (r, DateTime.Now) : null; return r != null ? ConfermaDelRitorno(r) : ""; }

        /// <summary>
        /// Matches on the device id plus the INF (ignoring case) and version of both the current
        /// and previous drivers; name and code are ignored.
        /// </summary>
        internal static bool StessoRitorno(RitornoDriver a, RitornoDriver b) =>
            string.Equals(a.Id, b.Id, StringComparison.OrdinalIgnoreCase)
            && string.Equals(a.Attuale.Inf, b.Attuale.Inf, StringComparison.OrdinalIgnoreCase) && a.Attuale.Versione == b.Attuale.Versione
            && string.Equals(a.Precedente.Inf, b.Precedente.Inf, StringComparison.OrdinalIgnoreCase) && a.Precedente.Versione == b.Precedente.Versione;

        public static string ConfermaDelRitorno(RitornoDriver r) =>
            Helpers.Loc.T("Prima viene creato un punto di ripristino. Poi {0} torna dal driver {1} del {2} al {3} del {4}, che è già nel computer: niente da scaricare. Il driver di adesso resta nel computer, e da “Cosa è cambiato” si rimette. Dopo si ricontrolla se il dispositivo funziona. Lo schermo può spegnersi un attimo se è la scheda video. Un paio di minuti.", "First a restore point is created. Then {0} goes back from driver {1} of {2} to {3} of {4}, which is already on the computer: nothing to download. The current driver stays on the computer, and it can be put back from “What changed”. Afterwards the device is checked again. The screen may go dark for a moment if it's the graphics card. A couple of minutes.", r.Nome, r.Attuale.Versione, r.Attuale.Data.ToString(Helpers.Loc.FormatoData("dd/MM/yyyy"), Helpers.Loc.CulturaDelleDate), r.Precedente.Versione, r.Precedente.Data.ToString(Helpers.Loc.FormatoData("dd/MM/yyyy"), Helpers.Loc.CulturaDelleDate));

        /// <summary>
        /// Torna al driver precedente. Vale solo su una lettura FRESCA e vale solo quello che ne esce: le ricerche
        /// non si ricontrollano mai e non fanno testo.
        /// </summary>
        public EsitoRiparazioneGuaio TornaAlPrecedente(Action<string>? avanzamento = null) => TornaAlPrecedente(null, avanzamento);
        /// <summary>
        /// A ritorno passed in as scelto is used as it is, without checking a confirmation or
        /// re-reading; the stored confirmation is cleared in either case.
        /// </summary>
        public EsitoRiparazioneGuaio TornaAlPrecedente(RitornoDriver? scelto, Action<string>? avanzamento = null)
        {
            void Passo(string n) { try { avanzamento?.Invoke(n); } catch { } }
            var esito = new EsitoRiparazioneGuaio();
            var fresco = scelto;
            // quale driver si prende va riletto, e un driver aggiornato DA ALTRO MENTRE C'ERA LA SCHERMATA non va rimesso via:
            // quello che la persona ha confermato non esiste piu'.
            var confermato = _confermato;
            // Cleared before any check, so a confirmation is never used twice.
            _confermato = default;
            // Without a passed choice, the confirmation counts only within the window given by
            // ChiusuraDiUnProgramma.ValiditaDellaConferma, and it is then matched against freshly
            // read facts.
            if (fresco == null && confermato != null && DateTime.Now - confermato.Value.Quando <= ChiusuraDiUnProgramma.ValiditaDellaConferma)
            {
                var resta = confermato.Value.Ritorno;
                fresco = Rileva().Fatti.Ritorni.FirstOrDefault(x => StessoRitorno(x, resta));
                if (fresco == null)
                {
                    esito.NonAvviata = true;
                    esito.Testo = Helpers.Loc.T("Niente è cambiato: {0} non è più nella situazione confermata (si è sistemato, è stato staccato o il suo driver è cambiato). La scheda adesso è aggiornata.", "Nothing changed: {0} is no longer in the confirmed state (it fixed itself, was unplugged or its driver changed). The card is now up to date.", resta.Nome);
                    return Finisci(esito);
                }
            }
            // With no choice passed in and no valid confirmation, nothing is installed: a previous
            // driver is put back only after confirmation. A confirmation that has expired says so;
            // none at all means the confirmation found no driver to go back to.
            if (fresco == null && confermato != null)
            {
                esito.NonAvviata = true;
                esito.Testo = Helpers.Loc.T("Un driver si mette solo dopo la conferma: niente è cambiato.", "A driver is installed only after confirmation: nothing changed.");
                return Finisci(esito);
            }
            if (fresco == null)
            {
                esito.NonAvviata = true;
                esito.Testo = Helpers.Loc.T("Nessun dispositivo in errore ha un driver precedente nel computer: niente è cambiato.", "No device in error has a previous driver on the computer: nothing changed.");
                return Finisci(esito);
            }

            Passo(Helpers.Loc.T("Ripristino del driver precedente di {0}…", "Putting back the previous driver of {0}…", fresco.Nome));
            // The out flag is what ServeRiavvio and the restart text depend on below.
            var codice = _precedente.Installa(fresco.Id, fresco.Precedente, out var aggiornarsi);
            var dopo = _precedente.Attuale(fresco.Id);
            var stato = _precedente.Codice(fresco.Id);
            // Success is judged from the re-read driver matching the previous package's INF and
            // version, not from the returned code.
            bool messo = dopo != null && dopo.Inf.Equals(fresco.Precedente.Inf, StringComparison.OrdinalIgnoreCase)
                && dopo.Versione == fresco.Precedente.Versione;

            // si registra il driver di adesso, per poterlo rimettere da «Cosa è cambiato».
            if (messo && _registro != null)
                try
                {
                    esito.Voce = _registro.Registra(new VoceCura
                    {
                        Chiave = "driver.torna-precedente",
                        Cosa = Helpers.Loc.T("{0}: driver rimesso alla versione {1} (prima {2})", "{0}: driver put back to version {1} (before {2})", fresco.Nome, fresco.Precedente.Versione, fresco.Attuale.Versione),
                        Ripristino = RipristinoPrecedente,
                        Dati = new Dictionary<string, string> { ["id"] = fresco.Id, ["nome"] = fresco.Nome,
                            ["inf"] = fresco.Attuale.Inf, ["versione"] = fresco.Attuale.Versione.ToString(), ["fornitore"] = fresco.Attuale.Fornitore },
                        Riuscita = true,
                    });
                }
                catch (Exception ex) { Log.Warn("dottore-driver", "registro: " + ex.Message); }

            esito.ServeRiavvio = messo && aggiornarsi;
            // As in the other repairs, a pending restart counts as a success even when the state
            // is not yet 0.
            esito.Riuscita = messo && (stato == 0 || aggiornarsi);
            esito.Testo = !messo
                ? Helpers.Loc.T("Il driver precedente di {0} non si è potuto rimettere (codice {1}): il dispositivo usa ancora quello di adesso.", "The previous driver of {0} couldn't be put back (code {1}): the device still uses the current one.", fresco.Nome, codice)
                : stato == 0
                    ? Helpers.Loc.T("Verificato: {0} usa di nuovo il driver {1} del {2} e funziona (nessun codice di errore).", "Verified: {0} uses driver {1} from {2} again and works (no error code).", fresco.Nome, fresco.Precedente.Versione, fresco.Precedente.Data.ToString(Helpers.Loc.FormatoData("dd/MM/yyyy"), Helpers.Loc.CulturaDelleDate))
                    : aggiornarsi
                        ? Helpers.Loc.T("{0} usa di nuovo il driver {1}: Windows chiede un riavvio per finire, e dopo BraleTra ricontrolla.", "{0} uses driver {1} again: Windows asks for a restart to finish, and afterwards BraleTra checks again.", fresco.Nome, fresco.Precedente.Versione)
                        : stato < 0
                            ? Helpers.Loc.T("{0} usa di nuovo il driver {1}, ma lo stato del dispositivo non si è potuto leggere: se funziona non è verificato. Da “Cosa è cambiato” si rimette quello di prima.", "{0} uses driver {1} again, but the device state couldn't be read: whether it works isn't verified. From “What changed” the previous one can be put back.", fresco.Nome, fresco.Precedente.Versione)
                            : Helpers.Loc.T("{0} usa di nuovo il driver {1}, ma il dispositivo ha ancora un codice di errore ({2}): il driver non era la causa. Da “Cosa è cambiato” si rimette quello di prima.", "{0} uses driver {1} again, but the device still has an error code ({2}): the driver wasn't the cause. From “What changed” the previous one can be put back.", fresco.Nome, fresco.Precedente.Versione, stato);
            // Added only after a real change, since only then can the newer driver be offered
            // again.
            if (messo)
                esito.Testo += " " + Helpers.Loc.T("Windows Update potrebbe riproporre il driver nuovo più avanti: se il problema torna, questa scheda lo segnala di nuovo.", "Windows Update might offer the new driver again later: if the problem comes back, this card reports it again.");
            if (esito.Voce != null) esito.Voce.Esito = esito.Testo;
            return Finisci(esito);
        }

        public EsitoCura Annulla(VoceCura voce)
        {
            // Refuses a null voce, a different Ripristino key, a missing id or inf, or a version
            // that does not parse. For example, "versione" = "abc" gives "Nothing to undo."
            if (voce == null || voce.Ripristino != RipristinoPrecedente || !voce.Dati.TryGetValue("id", out var id) || id == null
                || !voce.Dati.TryGetValue("inf", out var inf) || !Version.TryParse(voce.Dati.TryGetValue("versione", out var v) ? v : "", out var versione))
                return new EsitoCura { Rifiutata = true, Riuscita = false, Testo = Helpers.Loc.T("Niente da annullare.", "Nothing to undo.") };

            // The name falls back to the id when it is missing or null.
            var nome = voce.Dati.TryGetValue("nome", out var n) ? n ?? id : id;
            var pacchetto = new PacchettoDriver { Inf = inf ?? "", Versione = versione };
            // The restart flag is discarded here; success is decided only by re-reading the
            // installed package.
            var codice = _precedente.Installa(id, pacchetto, out _);
            var dopo = _precedente.Attuale(id);
            var riuscita = dopo != null && dopo.Inf.Equals(pacchetto.Inf, StringComparison.OrdinalIgnoreCase) && dopo.Versione == pacchetto.Versione;
            return new EsitoCura
            {
                Riuscita = riuscita,
                Testo = riuscita
                    ? Helpers.Loc.T("{0}: rimesso il driver {1}, com'era prima della riparazione (riletto).", "{0}: driver {1} put back, as it was before the repair (checked again).", nome, pacchetto.Versione)
                    : Helpers.Loc.T("{0}: il driver {1} non si è potuto rimettere (codice {2}).", "{0}: driver {1} couldn't be put back (code {2}).", nome, pacchetto.Versione, codice),
            };
        }

        /// <summary>
        /// Every repair exit goes through here, which keeps UltimaRiparazione up to date and logs
        /// each outcome that was not a success, refusals included.
        /// </summary>
        private EsitoRiparazioneGuaio Finisci(EsitoRiparazioneGuaio e)
        {
            UltimaRiparazione = e;
            if (!e.Riuscita) Log.Warn("dottore-driver", e.Testo);
            return e;
        }

        /// <summary>
        /// The component keys are matched exactly: only "video" and "rete" get specific text, and
        /// every other key gets the general sentence, followed by the shared "no hurry" note.
        /// </summary>
        internal static string DettaglioDelDriverDiBase(string componente) => (componente switch
        {
            "video" => Helpers.Loc.T("Il driver di base di Windows fa funzionare la scheda video, ma senza le prestazioni piene e a volte senza alcune risoluzioni.", "The basic Windows driver makes the graphics card work, but without full performance and sometimes without some resolutions."),
            "rete" => Helpers.Loc.T("Il driver di base di Windows fa funzionare la scheda di rete, ma senza alcune funzioni avanzate (velocità piena, risparmio energetico).", "The basic Windows driver makes the network card work, but without some advanced features (full speed, power saving)."),
            _ => Helpers.Loc.T("Il driver di base di Windows fa funzionare il dispositivo, ma non in tutte le sue funzioni.", "The basic Windows driver makes the device work, but not with all its features."),
        }) + " " + Helpers.Loc.T("Non è un guasto e non c'è fretta: quello del produttore si scarica dal suo sito, quando serve.", "It isn't a fault and there is no hurry: the manufacturer's driver can be downloaded from their site, when needed.");

        /// <summary>
        /// The key is lowercased before matching, so "Video" still gets the graphics-card name; an
        /// unknown key is shown as it is.
        /// </summary>
        private static string NomeComponente(string chiave) => chiave.ToLowerInvariant() switch
        {
            "video" => Helpers.Loc.T("Scheda video", "Graphics card"),
            "rete" => Helpers.Loc.T("Scheda di rete", "Network card"),
            "chipset" => Helpers.Loc.T("Chipset", "Chipset"),
            _ => chiave,
        };

        /// <summary>
        /// Chooses one explanation in priority order: faulty devices listed, a previous driver
        /// ready, another way forward or a basic driver, old drivers, a reading that failed, and
        /// finally all clear.
        /// </summary>
        private static string Spiega(DiagnosiDriver d, int guaste, bool perifericheLette, bool driverLetti)
        {
            if (d.InDifficolta)
            {
                // se c'è un driver precedente per un guasto, lo si dice PRIMA delle altre strade
                var inComputer = Helpers.Loc.N(guaste,
                    "Un dispositivo ha un codice di errore attivo: è il punto esclamativo giallo di Gestione dispositivi.",
                    "{0} dispositivi hanno un codice di errore attivo: sono i punti esclamativi gialli di Gestione dispositivi.",
                    "One device has an active error code: it's the yellow exclamation mark in Device Manager.",
                    "{0} devices have an active error code: they are the yellow exclamation marks in Device Manager.")
                   + " ";
                // A ready previous driver is named before any other way forward, matching the
                // order Valuta uses for the recommended cure.
                var strada = d.Fatti.Ritorni.Count > 0
                    ? Helpers.Loc.T("Per un dispositivo c'è ancora nel computer il driver di prima: la riparazione lo rimette, senza scaricare niente.", "For one device the previous driver is still on the computer: the repair puts it back, without downloading anything.")
                    : Strada(d.Fatti);
                // When Strada has nothing to offer, the fallback says that nothing is installed
                // automatically.
                if (strada is not { Length: > 0 }) strada = Helpers.Loc.T("BraleTra non scarica driver dai siti e non installa niente da solo: apre la pagina dove si fa, e la scelta resta a chi usa il computer.", "BraleTra doesn't download drivers from websites and installs nothing by itself: it opens the page where you can do it, and the choice is yours.");
                return inComputer + strada;
            }
            if (d.DaGuardare && d.Fatti.Ritorni.Count > 0)
                // un dispositivo che non va con il driver precedente ancora nel computer: la cura è pronta.
                return Helpers.Loc.T("Un dispositivo non va, e nel computer c'è ancora il driver che usava prima: la riparazione lo rimette, senza scaricare niente, con un punto di ripristino prima e l'annullo da “Cosa è cambiato”.", "A device doesn't work, and the driver it used before is still on the computer: the repair puts it back, without downloading anything, with a restore point first and the undo from “What changed”.");
            if (d.DaGuardare)
            {
                // un dispositivo che non va dice prima la sua strada; altrimenti resta il caso del driver di base
                var strada = Strada(d.Fatti);
                if (strada is { Length: > 0 })
                    return Helpers.Loc.T("Un dispositivo non va.", "A device doesn't work.") + " " + strada;
                return Helpers.Loc.T("Nessun dispositivo in errore. Un componente usa il driver di base di Windows al posto di quello del produttore: funziona, ma senza tutte le sue funzioni. Quello del produttore si scarica dal suo sito.", "No device in error. A component uses the basic Windows driver instead of the manufacturer's: it works, but without all its features. The manufacturer's driver is downloaded from their site.");
            }
            // Old drivers are recognized by the "vecchio:" code prefix that Valuta gives their
            // signals.
            if (d.Segnali.Any(s => s.Codice.StartsWith("vecchio:", StringComparison.Ordinal)))
                return Helpers.Loc.T("Nessun dispositivo in errore. Qualche driver ha qualche anno: vecchio non vuol dire guasto, e finché tutto funziona non c'è niente da fare. Qui si guardano solo scheda video, scheda di rete e chipset, cioè quelli che più spesso causano problemi; l'età di tutti gli altri sta nel “Controllo completo”.", "No device in error. Some drivers are a few years old: old doesn't mean broken, and as long as everything works there is nothing to do. Only graphics card, network adapter and chipset are looked at here, the ones that most often cause problems; the age of all the others is in the “Full check”.");
            // Reached with no signals that matter but only one reading measured, so the text does
            // not claim that everything is fine.
            if (!perifericheLette || !driverLetti)
                return Helpers.Loc.T("Nessun dispositivo in errore fra quelli che si sono potuti leggere. Una delle due letture non è riuscita, quindi non si può dire di più.", "No device in error among those that could be read. One of the two readings failed, so nothing more can be said.");
            return Helpers.Loc.T("Nessun dispositivo con un codice di errore, e nessun driver da controllare su video, rete e chipset.", "No device with an error code, and no driver to check on graphics, network and chipset.");
        }
    }
}
