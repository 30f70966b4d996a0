using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni
{
    /// <summary>
    /// Le cure degli impacci di Windows: modeste e reversibili. Svuotano la memoria dei nomi
    /// dei siti, spengono l'avvio rapido e l'ibernazione, riportano il firewall alle sue
    /// regole predefinite con quelle di prima salvate; e controllano, loro sì, riparano e
    /// preparano, ed è tutto scritto prima e rispiegato dopo.
    /// </summary>
    public sealed class CureDiWindows
    {
        /// <summary>
        /// Keys under which the undo handlers are registered in the shared table. Each is also
        /// stored in the log entry's Ripristino field, and every undo refuses an entry whose
        /// Ripristino does not match its own key.
        /// </summary>
        public const string RipristinoAvvioRapido = "windows-avvio-rapido";
        public const string RipristinoIbernazione = "windows-ibernazione";
        public const string RipristinoFirewall    = "windows-firewall-regole";

        /// <summary>
        /// Registry path and value read and written by both the fast startup fix and its undo. A
        /// null read means the setting could not be found, and then nothing is touched.
        /// </summary>
        internal const string ChiaveAvvioRapido = @"SYSTEM\CurrentControlSet\Control\Session Manager\Power";
        internal const string ValoreAvvioRapido = "HiberbootEnabled";

        private readonly IMondoComandi _mondo;
        private readonly RegistroCure _registro;
        private readonly string _cartellaRipristini;
        private readonly string _fileIbernazione;

        private const string DaCosaECambiato = " Da “Cosa è cambiato” si può ripristinare com'era.";

        /// <summary>Come si legge il firewall; chi ha privilegi lo preferisce alle amministrative.</summary>
        public Func<FattiFirewall> LeggiFirewall { get; set; }
            = () => ProtezioneDiBase.LeggiFirewall(true);

        /// <summary>
        /// Production constructor: restore files go in the app data "ripristini" folder, and the
        /// hibernation file is taken from the root of the drive holding the system directory, with
        /// C:\ when that root is null.
        /// </summary>
        public CureDiWindows(IMondoComandi mondo, CuraServizi cure, RegistroCure registro)
            : this(mondo, cure, registro,
                   CureDati.Percorso("ripristini"),
                   Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\", "hiberfil.sys")) { }

        /// <summary>
        /// Every dependency can be passed in, including the two paths, so the fixes can run against
        /// a test command layer and a temporary folder. The three undo handlers are registered
        /// here, so building a second instance replaces them in the shared table.
        /// </summary>
        public CureDiWindows(IMondoComandi mondo, CuraServizi cure, RegistroCure registro,
                             string cartellaRipristini, string fileIbernazione)
        {
            _mondo = mondo;
            _registro = registro;
            _cartellaRipristini = cartellaRipristini;
            _fileIbernazione = fileIbernazione;
            cure.Annullatori[RipristinoAvvioRapido] = AnnullaAvvioRapido;
            cure.Annullatori[RipristinoIbernazione] = AnnullaIbernazione;
            cure.Annullatori[RipristinoFirewall] = AnnullaFirewall;
        }

        /// <summary>Il risultato dell'ultima cura, così il menu non deve rifarla.</summary>
        public EsitoRiparazioneGuaio Ultima { get; private set; }

        /// <summary>
        /// Every fix returns through here, so Ultima always holds the last result, and only
        /// failures reach the log as warnings.
        /// </summary>
        private EsitoRiparazioneGuaio Finisci(EsitoRiparazioneGuaio e)
        {
            Ultima = e;
            if (!e.Riuscita) Log.Warn("cure-di-windows", e.Testo);
            return e;
        }

        /// <summary>
        /// Progress callbacks come from the UI. A throwing or null listener must never stop a fix
        /// that is halfway through, so any exception is swallowed.
        /// </summary>
        private static void Di(Action<string> avanzamento, string testo)
        {
            try { avanzamento?.Invoke(testo); } catch { }
        }

        /// <summary>
        /// The undo hint is added only when an entry was really written. With a null entry the text
        /// does not promise an undo that the panel could not offer.
        /// </summary>
        private static string CodaAnnulla(VoceCura v)
            => v == null ? "" : Loc.T(DaCosaECambiato, " It can be restored from “What changed”.");


        /// <summary>
        /// Scrive la cura nel registro delle cure: senza, l'annulla e il riquadro «Cosa ho
        /// ancora da fare» non riconoscerebbero la differenza, e la cura resterebbe solo tra
        /// le righe del log, che l'utente non consulta. Se il registro non si scrive, il
        /// lavoro riuscito resta riuscito: mancherà soltanto il riconoscimento.
        /// </summary>
        private VoceCura Registra(string chiave, string cosa, string ripristino,
                                  Dictionary<string, string> dati)
        {
            // A null registro also yields null, just as a failed write does, so callers treat "not
            // recorded" the same way in both cases.
            try
            {
                return _registro?.Registra(new VoceCura
                {
                    Chiave = chiave,
                    Cosa = cosa,
                    Ripristino = ripristino,
                    Dati = dati,
                    Riuscita = true
                });
            }
            catch (Exception ex)
            {
                Log.Warn("cure-di-windows", "registro delle cure: " + ex.Message);
                return null;
            }
        }

        #region Svuotamento della memoria dei nomi
        /// <summary>
        /// La memoria dei nomi dei siti: le risoluzioni in cache vengono scartate e il
        /// prossimo sito chiede di nuovo l'indirizzo. Subito dopo si prova a risolvere un
        /// nome, per dire se la causa era davvero questa memoria.
        /// </summary>
        public EsitoRiparazioneGuaio SvuotaIlDns(Action<string> avanzamento = null)
        {
            Di(avanzamento, Loc.T("Svuotamento della memoria dei nomi dei siti…", "Flushing the site name cache…"));
            // Times out after 15 seconds. On failure nothing was flushed, so the text says nothing
            // changed.
            var r = _mondo.Esegui("ipconfig.exe", new[] { "/flushdns" }, 15000);
            if (!r.Ok)
                return Finisci(new EsitoRiparazioneGuaio
                {
                    Testo = Loc.T(
                        "La memoria dei nomi non è stata svuotata: {0}. Niente è cambiato.",
                        "The name cache wasn't flushed: {0}. Nothing changed.",
                        r.Motivo("cure-di-windows", "ipconfig /flushdns"))
                });

            Di(avanzamento, Loc.T("Prova di un nome…", "Trying a name…"));
            // Three states: true means names resolve, false means the cache was not the cause, and
            // null means the test gave no answer, so only the generic remark is shown.
            bool? risolve = _mondo.RisolveUnNome();
            string prima = Loc.T(
                "Fatto: Windows ha svuotato la memoria dei nomi dei siti (lo conferma il comando).",
                "Done: Windows flushed the site name cache (the command confirms it).");
            string dopo = Loc.T(
                " Nessuna impostazione è cambiata: niente da annullare.",
                " No setting changed: nothing to undo.");
            string provato = risolve == true
                ? Loc.T(" Riprovato subito dopo: i nomi dei siti si risolvono.",
                        " Tried right after: site names resolve.")
                : risolve == false
                    ? Loc.T(" Riprovato subito dopo: un nome ancora non si risolve, quindi la causa non era questa memoria ma la connessione o il server dei nomi. Conviene guardare l'area Rete in Riparazioni.",
                            " Tried right after: a name still doesn't resolve, so the cause wasn't this cache but the connection or the name server. The Network area in Repairs is the place to look.")
                    : Loc.T(" Al prossimo sito chiede di nuovo l'indirizzo.",
                            " The next site's address is requested again.");
            return Finisci(new EsitoRiparazioneGuaio { Riuscita = true, Testo = prima + provato + dopo });
        }
        #endregion

        #region Avvio rapido

        /// <summary>
        /// L'avvio rapido: con quello attivo, «Arresta il sistema» mette Windows in stato
        /// ibernato e il computer, dopo lo spegnimento, non è davvero spento. Spento, si spegne
        /// del tutto: si accende pochi secondi più tardi, ma è quello che la gente crede
        /// avvenga. Il chiamante, prima di chiedere, dica che l'accensione richiede qualche
        /// secondo in più.
        /// </summary>
        public EsitoRiparazioneGuaio SpegniLAvvioRapido(Action<string> avanzamento = null)
        {
            var e = new EsitoRiparazioneGuaio();
            // The value is read before writing, so the original number can be saved for undo. It
            // is not assumed to be 1, because the undo writes back exactly this number.
            int? prima = _mondo.LeggiNumero(ChiaveAvvioRapido, ValoreAvvioRapido);
            if (prima == null)
            {
                e.NonAvviata = true;
                e.Testo = Loc.T(
                    "Non avviata: l'impostazione dell'avvio rapido non si è potuta leggere (su questo computer può non esserci). Niente è stato toccato.",
                    "Not started: the fast startup setting couldn't be read (it may not exist on this computer). Nothing was touched.");
                return Finisci(e);
            }
            // Already off: this counts as success, but no entry is written, because there is
            // nothing to undo.
            if (prima == 0)
            {
                e.Riuscita = true;
                e.Testo = Loc.T("L'avvio rapido è già spento: niente da cambiare.",
                                "Fast startup is already off: nothing to change.");
                return Finisci(e);
            }
            Di(avanzamento, Loc.T("Spegnimento dell'avvio rapido…", "Turning off fast startup…"));
            bool scrisso = _mondo.ScriviNumero(ChiaveAvvioRapido, ValoreAvvioRapido, 0);
            // Success needs both the write call and a re-read that returns 0. A write that reports
            // success but does not take effect is still a failure.
            int? ora = _mondo.LeggiNumero(ChiaveAvvioRapido, ValoreAvvioRapido);
            e.Riuscita = scrisso && ora == 0;
            if (e.Riuscita)
            {
                e.Voce = Registra("sistema.avvio-rapido-spegni",
                    Loc.T("Avvio rapido di Windows spento", "Windows fast startup turned off"),
                    RipristinoAvvioRapido,
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["prima"] = ((int)prima).ToString(CultureInfo.InvariantCulture)
                    });
                e.Testo = Loc.T(
                    "Fatto: avvio rapido spento (riletto). Da adesso “Arresta il sistema” spegne davvero Windows; l'accensione può durare qualche secondo in più.",
                    "Done: fast startup off (checked again). From now on “Shut down” really turns Windows off; turning on may take a few seconds longer.") + CodaAnnulla(e.Voce);
                // The entry keeps the final user text, including the undo hint, so "What changed"
                // shows the same message.
                if (e.Voce != null) e.Voce.Esito = e.Testo;
            }
            else
                e.Testo = Loc.T(
                    "L'avvio rapido non si è potuto spegnere (riletto: è ancora acceso). Niente è cambiato.",
                    "Fast startup couldn't be turned off (checked again: still on). Nothing changed.");
            return Finisci(e);
        }

        /// <summary>Rimette l'avvio rapido com'era all'apertura, solo se nessuno l'ha riacceso.</summary>
        public EsitoCura AnnullaAvvioRapido(VoceCura voce)
        {
            // A missing or unparseable "prima" is refused like a foreign entry, because without
            // the original number there is nothing exact to restore.
            if (voce == null || !voce.Annullabile ||
                !string.Equals(voce.Ripristino, RipristinoAvvioRapido, StringComparison.Ordinal) ||
                !voce.Dati.TryGetValue("prima", out var testo) ||
                !int.TryParse(testo, NumberStyles.Integer, CultureInfo.InvariantCulture, out int prima))
                return new EsitoCura { Rifiutata = true, Riuscita = false, Testo = Loc.T("Niente da annullare.", "Nothing to undo.") };
            // The undo is applied only while the value is still the 0 this fix wrote. Any other
            // value, or a failed read, means someone changed it since, and their choice is kept.
            if (_mondo.LeggiNumero(ChiaveAvvioRapido, ValoreAvvioRapido) != 0)
                return new EsitoCura
                {
                    Rifiutata = true,
                    Riuscita = false,
                    Testo = Loc.T(
                        "Annullo non fatto: l'avvio rapido è stato cambiato dopo la riparazione, e resta com'è.",
                        "Undo not done: fast startup was changed after the repair, and stays as it is.")
                };
            // The undo is marked done only after a re-read matches the original. A failed write
            // leaves the entry undoable.
            bool ok = _mondo.ScriviNumero(ChiaveAvvioRapido, ValoreAvvioRapido, prima)
                      && _mondo.LeggiNumero(ChiaveAvvioRapido, ValoreAvvioRapido) == prima;
            if (ok) _registro?.SegnaAnnullata(voce.Id);
            return new EsitoCura
            {
                Riuscita = ok,
                Testo = ok ? Loc.T("Avvio rapido rimesso com'era (riletto).",
                                   "Fast startup put back as it was (checked again).")
                           : Loc.T("L'avvio rapido non si è potuto rimettere com'era.",
                                   "Fast startup couldn't be put back.")
            };
        }
        #endregion

        #region Ibernazione
        /// <summary>
        /// L'ibernazione: il file che scrive copiando la memoria per fermarsi senza lavoro
        /// perso. Su un computer portatile posato in una borsa può salire anche a quattro o
        /// sei gigabyte. Toglierla non rende il computer migliore, e senza ibernazione
        /// scompare anche l'avvio rapido: resta lo spegnimento completo. Chi la usa
        /// preferisca dirlo prima di premere.
        /// </summary>
        public EsitoRiparazioneGuaio TogliLIbernazione(Action<string> avanzamento = null)
        {
            var e = new EsitoRiparazioneGuaio();
            // Whether the file exists is the only measure of hibernation here. With no file, the
            // fix counts as done and writes no entry.
            if (!_mondo.FileEsiste(_fileIbernazione))
            {
                e.Riuscita = true;
                e.Testo = Loc.T(
                    "L'ibernazione è già spenta: il suo file non c'è, niente da liberare.",
                    "Hibernation is already off: its file isn't there, nothing to free.");
                return Finisci(e);
            }
            // The size is read before the command, because afterwards the file is gone. For
            // example, 6442450944 bytes read here is the space reported as freed.
            long byteLiberati = _mondo.GrandezzaFile(_fileIbernazione);
            Di(avanzamento, Loc.T("Spegnimento dell'ibernazione…", "Turning hibernation off…"));
            var r = _mondo.Esegui("powercfg.exe", new[] { "/h", "off" }, 60000);
            // The command's exit code alone is not trusted. The file must actually have
            // disappeared.
            bool via = !_mondo.FileEsiste(_fileIbernazione);
            e.Riuscita = r.Ok && via;
            if (e.Riuscita)
            {
                e.Voce = Registra("spazio.ibernazione",
                    Loc.T("Ibernazione di Windows spenta (file tolto)",
                          "Windows hibernation turned off (file removed)"),
                    RipristinoIbernazione,
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["byte"] = byteLiberati.ToString(CultureInfo.InvariantCulture)
                    });
                // A size of 0 or below omits the amount from the text rather than showing "0
                // freed".
                string misura = byteLiberati > 0 ? RegoleDiSicurezzaMisura(byteLiberati) : "";
                e.Testo = (misura.Length > 0
                        ? Loc.T(
                            "Fatto: ibernazione spenta, il suo file non c'è più (riletto): liberati {0} sul disco di Windows.",
                            "Done: hibernation off, its file is gone (checked again): {0} freed on the Windows drive.",
                            misura)
                        : Loc.T(
                            "Fatto: ibernazione spenta, il suo file non c'è più (riletto).",
                            "Done: hibernation off, its file is gone (checked again).")) + CodaAnnulla(e.Voce);
                if (e.Voce != null) e.Voce.Esito = e.Testo;
            }
            else
                e.Testo = r.Ok
                    ? Loc.T(
                        "Windows ha accettato il comando, ma riletto il file dell'ibernazione c'è ancora: non risulta spenta.",
                        "Windows accepted the command, but checked again the hibernation file is still there: it doesn't appear off.")
                    : Loc.T(
                        "L'ibernazione non si è potuta spegnere: {0}. Niente è cambiato.",
                        "Hibernation couldn't be turned off: {0}. Nothing changed.",
                        r.Motivo("cure-di-windows", "powercfg /h off"));
            return Finisci(e);
        }

        private static string RegoleDiSicurezzaMisura(long b)
            => BraleTra.Services.Recupero.RegoleDiSicurezza.Misura(b);

        /// <summary>Riaccende l'ibernazione: il suo file torna a occupare il posto di prima.</summary>
        public EsitoCura AnnullaIbernazione(VoceCura voce)
        {
            if (voce == null || !voce.Annullabile ||
                !string.Equals(voce.Ripristino, RipristinoIbernazione, StringComparison.Ordinal))
                return new EsitoCura { Rifiutata = true, Riuscita = false, Testo = Loc.T("Niente da annullare.", "Nothing to undo.") };
            // If the file is already back, hibernation was turned on again by something else, so
            // the entry is refused and not marked undone.
            if (_mondo.FileEsiste(_fileIbernazione))
                return new EsitoCura
                {
                    Rifiutata = true,
                    Riuscita = false,
                    Testo = Loc.T(
                        "Annullo non fatto: l'ibernazione è già di nuovo accesa.",
                        "Undo not done: hibernation is already on again.")
                };
            bool ok = _mondo.Esegui("powercfg.exe", new[] { "/h", "on" }, 60000).Ok
                      && _mondo.FileEsiste(_fileIbernazione);
            if (ok) _registro?.SegnaAnnullata(voce.Id);
            return new EsitoCura
            {
                Riuscita = ok,
                Testo = ok ? Loc.T(
                        "Ibernazione riaccesa: il suo file c'è di nuovo (riletto).",
                        "Hibernation back on: its file is there again (checked again).")
                    : Loc.T("L'ibernazione non si è potuta riaccendere.",
                            "Hibernation couldn't be turned back on.")
            };
        }
        #endregion

        #region Firewall
        /// <summary>
        /// Il firewall rimesso alle sue regole predefinite: quando le sue, spesso piene di
        /// rimasugli o messe da un programma che non c'è più, bloccano quel che l'utente vuol
        /// usare. Le regole di prima si salvano in un file prima di cancellarle, così
        /// l'annullo può rimettere quelle. Non si parte senza quelle salvate.
        /// </summary>
        public EsitoRiparazioneGuaio RiportaIlFirewall(Action<string> avanzamento = null)
        {
            var e = new EsitoRiparazioneGuaio();
            FattiFirewall f = null;
            try { f = LeggiFirewall(); }
            catch (Exception ex) { Log.Warn("cure-di-windows", "firewall non letto: " + ex.Message); }
            // When a third-party product manages the firewall, the reset is not attempted:
            // changing Windows rules would override that product.
            if (ProtezioneDiBase.GestitoDaUnAltroProgramma(f))
            {
                // Con un altro programma a gestire il firewall, rimetterci mano su Windows lo
                // scavalcherebbe. Si dice chi è, e non si tocca niente.
                string chi = ProtezioneDiBase.ChiGestisceIlFirewall(f);
                e.NonAvviata = true;
                e.Testo = chi.Length > 0
                    ? Loc.T(
                        "Non avviata: su questo computer il firewall lo gestisce {0}, e le regole di Windows non si toccano. Niente è cambiato.",
                        "Not started: on this computer the firewall is handled by {0}, so the Windows rules are left alone. Nothing changed.",
                        chi)
                    : Loc.T(
                        "Non avviata: su questo computer il firewall lo gestisce un altro programma di protezione, e le regole di Windows non si toccano. Niente è cambiato.",
                        "Not started: on this computer the firewall is handled by another protection program, so the Windows rules are left alone. Nothing changed.");
                return Finisci(e);
            }
            // The file name carries a timestamp down to the second, so each reset keeps its own
            // export and an older backup is not overwritten.
            string file = Path.Combine(_cartellaRipristini, "firewall-"
                + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".wfw");
            // A folder creation failure is ignored here. The export check below catches it,
            // because the file will not exist.
            try { Directory.CreateDirectory(_cartellaRipristini); } catch { }
            Di(avanzamento, Loc.T("Copia delle regole di adesso…", "Saving the current rules…"));
            var esporta = _mondo.Esegui("netsh.exe", new[] { "advfirewall", "export", file }, 60000);
            // The reset starts only with a non-empty backup on disk. A missing file or one of 0
            // bytes means the old rules could not be recovered, so the reset does not start.
            if (!esporta.Ok || !_mondo.FileEsiste(file) || _mondo.GrandezzaFile(file) <= 0)
            {
                e.NonAvviata = true;
                e.Testo = Loc.T(
                    "Non avviata: la copia delle regole di adesso non è riuscita, e senza quella copia il firewall non si tocca. Niente è cambiato.",
                    "Not started: saving the current rules didn't work, and without that copy the firewall isn't touched. Nothing changed.");
                return Finisci(e);
            }

            Di(avanzamento, Loc.T("Ritorno alle regole predefinite di Windows…", "Going back to the Windows default rules…"));
            var r = _mondo.Esegui("netsh.exe", new[] { "advfirewall", "reset" }, 120000);
            // Unlike the other fixes, success rests only on the reset command's exit code. There
            // is no re-read of the rules.
            e.Riuscita = r.Ok;
            if (r.Ok)
            {
                e.Voce = Registra("firewall.predefinito",
                    Loc.T("Firewall di Windows riportato alle regole predefinite (regole di prima salvate)",
                          "Windows firewall set back to default rules (previous rules saved)"),
                    RipristinoFirewall,
                    new Dictionary<string, string>(StringComparer.Ordinal) { ["file"] = file });
                e.Testo = Loc.T(
                    "Fatto: Windows ha riportato il firewall alle regole predefinite (lo conferma il comando). Le regole di prima sono salvate in {0}. Un programma che aveva una sua regola può chiedere di nuovo il permesso alla prima connessione.",
                    "Done: Windows set the firewall back to its default rules (the command confirms it). The previous rules are saved in {0}. A program that had its own rule may ask for permission again at its first connection.",
                    file) + CodaAnnulla(e.Voce);
                if (e.Voce != null) e.Voce.Esito = e.Testo;
            }
            else
                e.Testo = Loc.T(
                    "Il firewall non è stato riportato alle regole predefinite: {0}. Le regole sono rimaste com'erano.",
                    "The firewall wasn't set back to default rules: {0}. The rules were left as they were.",
                    r.Motivo("cure-di-windows", "netsh advfirewall reset"));
            return Finisci(e);
        }

        /// <summary>Rimette le regole di prima salvate nel file dell'export.</summary>
        public EsitoCura AnnullaFirewall(VoceCura voce)
        {
            if (voce == null || !voce.Annullabile ||
                !string.Equals(voce.Ripristino, RipristinoFirewall, StringComparison.Ordinal) ||
                !voce.Dati.TryGetValue("file", out string file) || string.IsNullOrWhiteSpace(file))
                return new EsitoCura { Rifiutata = true, Riuscita = false, Testo = Loc.T("Niente da annullare.", "Nothing to undo.") };
            // This refusal has no Rifiutata, unlike the other refusals: the entry was valid but
            // its backup has since vanished or been emptied.
            if (!_mondo.FileEsiste(file) || _mondo.GrandezzaFile(file) <= 0)
                return new EsitoCura
                {
                    Riuscita = false,
                    Testo = Loc.T(
                        "Il file con le regole di prima non c'è più: niente da ripristinare.",
                        "The file with the previous rules is no longer there: nothing to restore.")
                };
            var r = _mondo.Esegui("netsh.exe", new[] { "advfirewall", "import", file }, 120000);
            if (r.Ok) _registro?.SegnaAnnullata(voce.Id);
            return new EsitoCura
            {
                Riuscita = r.Ok,
                Testo = r.Ok
                    ? Loc.T("Regole del firewall di prima rimesse (Windows ha accettato il file).",
                            "Previous firewall rules put back (Windows accepted the file).")
                    : Loc.T("Le regole di prima non si sono potute rimettere: il file resta in {0}.",
                            "The previous rules couldn't be put back: the file stays in {0}.", file)
            };
        }
        #endregion

        #region Controllo del disco
        /// <summary>
        /// Il controllo del disco di Windows solo in lettura, con fino a mezz'ora di attesa:
        /// niente viene corretto. La riparazione vera si fa al riavvio.
        /// </summary>
        public EsitoRiparazioneGuaio ControllaIlDisco(Action<string> avanzamento = null)
        {
            // The trailing backslash is removed, giving "C:" from "C:\", the drive form passed to
            // chkdsk. Without /f or /r the check only reads.
            string disco = (Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\").TrimEnd('\\');
            Di(avanzamento, Loc.T(
                "Controllo del disco {0} in sola lettura: da uno a trenta minuti…",
                "Read-only check of drive {0}: one to thirty minutes…",
                disco));
            // 30 * 60 * 1000 = 1800000 ms, half an hour, the longest wait for a read-only scan.
            var r = _mondo.Esegui("chkdsk.exe", new[] { disco }, 30 * 60 * 1000);
            return Finisci(EsitoDelControllo(r, disco));
        }

        /// <summary>
        /// Il codice di uscita del controllo del disco tradotto: 0 senza errori, 2 e 3 con
        /// qualcosa da correggere, ogni altro quando non si è potuto dire. Separato dalla
        /// chiamata, che resta davanti a mezz'ora di disco.
        /// </summary>
        public static EsitoRiparazioneGuaio EsitoDelControllo(EsitoComando r, string disco)
        {
            // A null result or a process that never started is reported as "didn't start", not as
            // a chkdsk exit code.
            if (r == null || !r.Avviato)
                return new EsitoRiparazioneGuaio
                {
                    Testo = Loc.T("Il controllo del disco non è partito. Niente è cambiato.",
                                  "The drive check didn't start. Nothing changed.")
                };
            switch (r.Codice)
            {
                case 0:
                    return new EsitoRiparazioneGuaio
                    {
                        Riuscita = true,
                        Testo = Loc.T(
                            "Controllo finito: Windows non ha trovato errori sul disco {0}. È stato solo letto: niente è cambiato.",
                            "Check finished: Windows found no errors on drive {0}. It was only read: nothing changed.",
                            disco)
                    };
                // Codes 2 and 3 still count as success: the check finished and has something to
                // say, even though nothing was fixed.
                case 2:
                case 3:
                    return new EsitoRiparazioneGuaio
                    {
                        Riuscita = true,
                        Testo = Loc.T(
                            "Controllo finito: Windows segnala qualcosa da correggere sul disco {0}. Qui è stato solo letto, niente è stato corretto; su un disco in uso la sola lettura può anche segnalare errori che non ci sono. La certezza e la riparazione le dà “Verifica del disco”, che lavora al riavvio. Prima conviene una copia dei file importanti.",
                            "Check finished: Windows reports something to fix on drive {0}. Here it was only read, nothing was fixed; on a drive in use a read-only check can also report errors that aren't there. Certainty and repair come from “Drive check”, which works at restart. A copy of important files first is a good idea.",
                            disco)
                    };
                default:
                    return new EsitoRiparazioneGuaio
                    {
                        Testo = Loc.T(
                            "Il controllo del disco {0} non è arrivato in fondo ({1}): non si può dire se ci sono errori. Niente è cambiato.",
                            "The check of drive {0} didn't complete ({1}): it can't be said whether there are errors. Nothing changed.",
                            disco, r.Motivo("cure-di-windows", "chkdsk"))
                    };
            }
        }
        #endregion

        #region Rapporto di energia
        /// <summary>
        /// Windows prende mezzo minuto di osservazione; nel rapporto, fra l'altro, una riga in
        /// rosso con gli errori segnati che spiega spesso perché un computer fermo non va più
        /// in sospensione.
        /// </summary>
        public EsitoRiparazioneGuaio RapportoEnergia(Action<string> avanzamento = null)
        {
            string file = Path.Combine(_cartellaRipristini,
                "energia-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".html");
            try { Directory.CreateDirectory(_cartellaRipristini); } catch { }
            Di(avanzamento, Loc.T("Windows osserva il computer per mezzo minuto…",
                                  "Windows is observing the computer for half a minute…"));
            // The command observes for 30 seconds and is given 180 seconds in total. Success is
            // judged by whether the report file exists, not by the exit code, and only then is it
            // opened.
            var r = _mondo.Esegui("powercfg.exe", new[] { "/energy", "/output", file, "/duration", "30" }, 180000);
            bool fatto = _mondo.FileEsiste(file);
            if (fatto) _mondo.Apri(file);
            EsitoRiparazioneGuaio e = new()
            {
                Riuscita = fatto,
                Testo = fatto
                    ? Loc.T(
                        "Rapporto salvato in {0} e aperto nel browser. In cima elenca gli errori (in rosso) e gli avvisi: di solito un dispositivo o un programma che impedisce la sospensione. Niente è cambiato: il rapporto legge soltanto.",
                        "Report saved in {0} and opened in the browser. At the top it lists errors (in red) and warnings: usually a device or program preventing sleep. Nothing changed: the report only reads.", file)
                    : Loc.T(
                        "Il rapporto energia non si è potuto creare ({0}). Niente è cambiato.",
                        "The energy report couldn't be created ({0}). Nothing changed.",
                        r.Motivo("cure-di-windows", "powercfg /energy"))
            };
            return Finisci(e);
        }
        #endregion

        #region Registrazione dello Store
        /// <summary>
        /// Lo Store di Microsoft registrato di nuovo con i suoi file. Niente di cancellato e
        /// nessun pacchetto toccato: «Add-AppxPackage -DisableDevelopmentMode -Register»
        /// rilegge il manifesto del pacchetto, e le app installate restano dove sono. Il
        /// codice di uscita distingue «non installato» (44) e «file assenti» (45) da
        /// «registrazione rifiutata» (46), così la pagina parla dell'impossibilità vera senza
        /// cercare nel messaggio di PowerShell una frase a seconda della lingua di Windows.
        /// Se il comando è uscito e lo Store riletto non risulta in ordine (47), non è «Non
        /// avviata»: è partita e non ha riparato, e il messaggio lo dice.
        /// </summary>
        public EsitoRiparazioneGuaio RiregistraLoStore(Action<string> avanzamento = null)
        {
            Di(avanzamento, Loc.T("Nuova registrazione dello Store di Microsoft…",
                                  "Re-registering the Microsoft Store…"));
            // Il pacchetto più recente di quelli dello Store: prenderli ordinati toglie
            // l'ambiguità se mai ce ne fosse più d'uno. Il codice non dice «riuscita» alla
            // cieca: dopo si rilegge lo Store per questo utente, e se non risulta in ordine
            // non è riuscita.
            var r = _mondo.Esegui(@"WindowsPowerShell\v1.0\powershell.exe",
                new[]
                {
                    "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command",
                    "$p = Get-AppxPackage -AllUsers Microsoft.WindowsStore | Sort-Object Version -Descending | Select-Object -First 1; " +
                    "if (-not $p) { exit 44 }; $m = Join-Path $p.InstallLocation 'AppxManifest.xml'; " +
                    "if (-not (Test-Path $m)) { exit 45 }; try { Add-AppxPackage -DisableDevelopmentMode -Register $m -ErrorAction Stop } catch { exit 46 }; " +
                    "$d = Get-AppxPackage Microsoft.WindowsStore | Sort-Object Version -Descending | Select-Object -First 1; " +
                    "if (-not $d) { exit 47 }; if ([string]$d.Status -ne 'Ok') { exit 47 }; exit 0"
                }, 180000);
            string testo;
            switch (r.Codice)
            {
                // Code 0 counts only if the process started, so a default 0 from a launch that
                // never ran is not read as success.
                case 0 when r.Avviato:
                    testo = Loc.T(
                        "Fatto: Windows ha registrato di nuovo lo Store con i suoi file e, riletto, il pacchetto risulta in ordine. Le app installate non sono state toccate. Se lo Store era aperto, va chiuso e riaperto.",
                        "Done: Windows re-registered the Store with its own files and, checked again, the package is in order. Installed apps weren't touched. If the Store was open, close and reopen it.");
                    break;
                case 47:
                    testo = Loc.T(
                        "Windows ha accettato la registrazione, ma riletto lo Store non risulta in ordine per questo utente: il difetto non è sparito. Il passo successivo è “Riparazione dei file di Windows”, qui in Manutenzione avanzata.",
                        "Windows accepted the registration, but checked again the Store isn't in order for this user: the fault isn't gone. The next step is “Windows file repair”, here in Advanced maintenance.");
                    break;
                case 44:
                    testo = Loc.T(
                        "Lo Store di Microsoft non risulta installato su questo computer: niente da registrare. Niente è cambiato.",
                        "The Microsoft Store doesn't appear to be installed on this computer: nothing to register. Nothing changed.");
                    break;
                case 45:
                    testo = Loc.T(
                        "I file dello Store non si trovano al loro posto: da qui non si può registrare. Niente è cambiato.",
                        "The Store's files aren't in place: it can't be registered from here. Nothing changed.");
                    break;
                default:
                    testo = Loc.T(
                        "Windows non ha registrato di nuovo lo Store ({0}). Niente è cambiato.",
                        "Windows didn't re-register the Store ({0}). Nothing changed.",
                        r.Motivo("cure-di-windows", "Add-AppxPackage -Register"));
                    break;
            }
            return Finisci(new EsitoRiparazioneGuaio
            {
                Riuscita = r.Avviato && r.Codice == 0,
                NonAvviata = r.Codice is 44 or 45,
                Testo = testo
            });
        }
        #endregion
    
    }
}
