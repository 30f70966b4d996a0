/*
 * A WPF view model for the phone page: it mirrors the state held by the bridge object in _ponte
 * into bindable properties and collections, and turns user actions into calls on that bridge, most
 * of them behind a confirmation dialog. Whenever the bridge raises Cambiato, Rileggi runs on the
 * UI dispatcher, rebuilds the phone and log lists and raises change notifications for the derived
 * properties. Pairing is a small state machine in _fase: AbbinaAsync opens it and shows a code and
 * QR, a three-second timer polls the bridge until the phone asks for confirmation or the attempt
 * expires or is invalid, and ConfermaAsync or NonCoincideAsync close it. Actions that talk to the
 * bridge go through Lavora, which lets only one run at a time and rereads all state when each one
 * ends. Settings setters write to the bridge and then call Sveglia on the service.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.Services.Telefono;

namespace BraleTra.ViewModels
{
    /// <summary>
    /// La pagina "Telefono": spia e telecomando dal telefono.
    /// </summary>
    public sealed class TelefonoViewModel : ObservableObject
    {
        /// <summary>
        /// The bridge taken from the service: its Dati is the source for every getter here, and
        /// every change is written back through it.
        /// </summary>
        private readonly PonteTelefono _ponte;
        /// <summary>
        /// Used here only to obtain the bridge and to call Sveglia after a setting or a pairing
        /// changes.
        /// </summary>
        private readonly ServizioTelefono _servizio;
        /// <summary>
        /// Falls back to the current thread's dispatcher when Application.Current is null.
        /// </summary>
        private readonly System.Windows.Threading.Dispatcher _ui;

        /// <summary>
        /// Cleared and rebuilt from the bridge data on every Rileggi, so rows are never updated in
        /// place.
        /// </summary>
        public ObservableCollection<RigaTelefono> Telefoni { get; } = new();
        /// <summary>
        /// Holds at most the 30 most recent log entries, last one first.
        /// </summary>
        public ObservableCollection<RigaRegistroTelefono> Registro { get; } = new();
        /// <summary>
        /// Titles of the repair actions the bridge allows; stays empty while the feature is off or
        /// repairs are not enabled.
        /// </summary>
        public ObservableCollection<string> RiparazioniAmmesse { get; } = new();

        /// <summary>
        /// Wiring order matters: the Cambiato handler and every command must exist before the
        /// closing Rileggi raises notifications that the view may react to.
        /// </summary>
        public TelefonoViewModel(ServizioTelefono servizio)
        {
            _servizio = servizio;
            _ponte = servizio.Ponte;
            _ui = Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;
            // BeginInvoke queues Rileggi on the UI dispatcher, so the bound collections are
            // modified on its thread whichever thread raises the event.
            _ponte.Cambiato += () => _ui.BeginInvoke(new Action(Rileggi));

            // Each async command runs one handler; the toggle setter for Acceso executes these
            // first two instead of touching _acceso.
            AccendiCommand = new AsyncRelayCommand(AccendiAsync);
            SpegniCommand = new AsyncRelayCommand(SpegniAsync);
            AbbinaCommand = new AsyncRelayCommand(AbbinaAsync);
            ConfermaCommand = new AsyncRelayCommand(ConfermaAsync);
            NonCoincideCommand = new AsyncRelayCommand(NonCoincideAsync);
            // Because NonCoincideAsync reads _fase, cancelling while the code is shown leaves
            // Messaggio empty, while refusing at the confirmation step shows a refusal message.
            AnnullaAbbinamentoCommand = new AsyncRelayCommand(NonCoincideAsync);
            // The parameter is the phone id stored in RigaTelefono.Tel.
            ScollegaCommand = new AsyncRelayCommand<string>(ScollegaAsync);
            ProvaAvvisoCommand = new AsyncRelayCommand(ProvaAvvisoAsync);
            CopiaCodiceCommand = new RelayCommand(CopiaCodice);
            CambiaCodiceCommand = new AsyncRelayCommand(CambiaCodiceAsync);
            RiprovaCodiceCommand = new RelayCommand(RiprovaCodice);
            // The first read fills the lists and also starts PreparaCodice when no code is there
            // yet.
            Rileggi();
        }

        public IAsyncRelayCommand AccendiCommand { get; }
        public IAsyncRelayCommand SpegniCommand { get; }
        public IAsyncRelayCommand AbbinaCommand { get; }
        public IAsyncRelayCommand ConfermaCommand { get; }
        public IAsyncRelayCommand NonCoincideCommand { get; }
        /// <summary>Stessa azione di "Non coincide".</summary>
        public IAsyncRelayCommand AnnullaAbbinamentoCommand { get; }
        public IAsyncRelayCommand<string> ScollegaCommand { get; }
        public IAsyncRelayCommand ProvaAvvisoCommand { get; }
        /// <summary>Copia il codice del PC, da incollare nell'app sul telefono.</summary>
        public IRelayCommand CopiaCodiceCommand { get; }
        /// <summary>Il codice nuovo se quello di adesso è finito in mani sbagliate:
        /// i telefoni collegati vanno abbinati di nuovo.</summary>
        public IAsyncRelayCommand CambiaCodiceCommand { get; }
        /// <summary>
        /// Clears the wait in CodicePc before starting a new attempt at getting the code.
        /// </summary>
        public IRelayCommand RiprovaCodiceCommand { get; }

        /// <summary>
        /// An empty string means the code is not ready; CodicePronto and the two properties below
        /// are derived from this.
        /// </summary>
        public string CodiceCollegamento => _ponte.CodiceCollegamento;

        /// <summary>Quello che la carta mostra al posto del codice finché non è
        /// pronto: delle parole, così chi legge capisce che non è rotto.</summary>
        public string CodiceDaMostrare => CodicePronto ? CodiceCollegamento
            : CodiceNonArrivato ? Loc.T("Non arrivato", "Not received")
            : Loc.T("In preparazione…", "Getting ready…");
        /// <summary>
        /// Ready, waiting and not arrived are mutually exclusive: exactly one of CodicePronto,
        /// CodiceInAttesa and CodiceNonArrivato is true at any time.
        /// </summary>
        public bool CodicePronto => CodiceCollegamento.Length > 0;
        public bool CodiceInAttesa => !CodicePronto && !CodiceNonArrivato;
        /// <summary>
        /// A failed attempt sets _codiceNonArrivato, but while a retry runs _preparoCodice hides
        /// it. Example: code empty, last attempt failed, retry running gives NonArrivato false, so
        /// InAttesa is true and the card shows the getting-ready text until the retry ends.
        /// </summary>
        public bool CodiceNonArrivato => !CodicePronto && _codiceNonArrivato && !_preparoCodice;

        /// <summary>
        /// Fire-and-forget fetch of the code. The guard keeps attempts from overlapping and skips
        /// the call once a code exists; notifications are raised before awaiting so the view
        /// switches to the waiting text at once.
        /// </summary>
        private async void PreparaCodice()
        {
            if (_preparoCodice || CodicePronto) return;
            _preparoCodice = true;
            AvvisaCodice();
            string codice = "";
            // A null result counts as empty, and an exception is logged and left with the empty
            // string, so both end as not arrived.
            try { codice = await _ponte.PreparaCodice() ?? ""; }
            catch (Exception ex) { Log.Warn("telefono", "codice del PC: " + ex.Message); }
            finally
            {
                _preparoCodice = false;
                // The local result only sets the failure flag; CodicePronto keeps reading the
                // bridge's CodiceCollegamento.
                _codiceNonArrivato = codice.Length == 0;
                // The notification is queued on the UI dispatcher, after both flags are already
                // updated.
                _ui.BeginInvoke(new Action(AvvisaCodice));
            }
        }

        /// <summary>
        /// Lists every property that depends on the code or on the two flags, NotaCollegamento
        /// included because it compares the code with the server's copy.
        /// </summary>
        private void AvvisaCodice()
        {
            foreach (var p in new[] { nameof(CodiceCollegamento), nameof(CodiceDaMostrare), nameof(CodicePronto),
                nameof(CodiceInAttesa), nameof(CodiceNonArrivato), nameof(NotaCollegamento) })
                OnPropertyChanged(p);
        }

        /// <summary>
        /// PreparaCodice still returns at once if an attempt is running or the code has already
        /// arrived.
        /// </summary>
        private void RiprovaCodice()
        {
            CodicePc.AzzeraAttesa();
            PreparaCodice();
        }

        /// <summary>
        /// The setter never writes _acceso: it runs the turn-on or turn-off command, and only
        /// Rileggi copies the stored state back. When the user declines a confirmation, the
        /// commands call Rileggi, which raises Acceso again so the toggle returns to the stored
        /// value.
        /// </summary>
        public bool Acceso
        {
            get => _acceso;
            set
            {
                // Ignoring an unchanged value keeps a repeated binding write from starting a
                // second command.
                if (value == _acceso) return;
                // Queued on the dispatcher, so the command starts after the setter has returned.
                _ui.BeginInvoke(new Action(() =>
                {
                    (value ? AccendiCommand : SpegniCommand).Execute(null);
                }));
            }
        }
        /// <summary>
        /// These derived flags have no setter; Rileggi raises them after each read.
        /// </summary>
        public bool Spento => !Acceso;
        public bool CeUnTelefono => Telefoni.Count > 0;
        public bool NessunTelefono => Telefoni.Count == 0;
        public bool RegistroVuoto => Registro.Count == 0;
        /// <summary>
        /// True when the bridge's archive file path is not empty.
        /// </summary>
        public bool Disponibile => _ponte.Archivio.File.Length > 0;

        /// <summary>
        /// Checks run in order: off wins over the forgotten-by-server case, which wins over the
        /// phone count.
        /// </summary>
        public string StatoFunzione
        {
            get
            {
                if (!Acceso) return Loc.T("Spenta: questo computer non manda il riassunto a nessun telefono.", "Off: this computer doesn't send the summary to any phone.");
                if (_ponte.Dati.DimenticatoDalServer)
                    return Loc.T("Accesa, ma il server non conosce più questo computer: abbina di nuovo il telefono.", "On, but the server no longer knows this computer: pair the phone again.");
                return Telefoni.Count == 0 ? Loc.T("Accesa. Nessun telefono abbinato: finché non ne abbini uno, il riassunto non parte.", "On. No phone paired: until you pair one, the summary isn't sent.")
                                           : Loc.T("Accesa. Telefoni abbinati: {0}.", "On. Paired phones: {0}.", Telefoni.Count);
            }
        }

        /// <summary>
        /// Empty when no phone is paired, so the note only appears under an existing list.
        /// </summary>
        public string NotaCollegamento
        {
            get
            {
                if (Telefoni.Count == 0) return "";
                string codice = CodiceCollegamento;
                // The code counts as registered only when non-empty and equal, by ordinal
                // comparison, to the server's copy. Example: local code present, server copy empty
                // or different, gives the "not arrived yet" note.
                bool seSegnato = codice.Length > 0 && string.Equals(_ponte.Dati.CodiceSulServer, codice, StringComparison.Ordinal);
                return seSegnato
                    ? Loc.T("I telefoni qui sopra usano tutti lo stesso collegamento cifrato, anche quelli abbinati prima della 9.4: non c'è niente da rifare. Il codice del PC serve solo per abbinare un telefono nuovo.", "The phones above all use the same encrypted connection, including those paired before 9.4: there's nothing to redo. The PC code is only needed to pair a new phone.")
                    : Loc.T("I telefoni qui sopra restano collegati. Il codice del PC non è ancora arrivato al server dei telefoni: ci arriva da solo al prossimo invio e serve solo per abbinare un telefono nuovo.", "The phones above stay connected. The PC code hasn't reached the phone server yet: it gets there on its own with the next send, and it's only needed to pair a new phone.");
            }
        }

        /// <summary>
        /// Set only inside this class; SetProperty raises a change only when the value differs.
        /// </summary>
        public bool Occupato { get => _occupato; private set => SetProperty(ref _occupato, value); }
        public string Messaggio { get => _messaggio; private set => SetProperty(ref _messaggio, value); }
        /// <summary>
        /// Code and address of the current pairing, filled by AbbinaAsync.
        /// </summary>
        public string Codice { get => _codice; private set => SetProperty(ref _codice, value); }
        public string Indirizzo { get => _indirizzo; private set => SetProperty(ref _indirizzo, value); }
        /// <summary>
        /// Rebuilt from the pairing address by DisegnaQr each time a pairing opens.
        /// </summary>
        public ImageSource? Qr { get => _qr; private set => SetProperty(ref _qr, value); }
        /// <summary>
        /// The six-digit check value, stored already split into two groups of three.
        /// </summary>
        public string Sas { get => _sas; private set => SetProperty(ref _sas, value); }
        public string EtichettaNuovo { get => _etichettaNuovo; private set => SetProperty(ref _etichettaNuovo, value); }

        /// <summary>0 = niente in corso · 1 = mostro il codice · 2 = aspetto la conferma.</summary>
        public bool MostraCodice => _fase == 1;
        /// <summary>
        /// Derived from _fase and not raised by SetProperty; Avvisa must run after each change of
        /// _fase.
        /// </summary>
        public bool MostraConferma => _fase == 2;
        /// <summary>
        /// A new pairing can start only while the feature is on and no pairing is open.
        /// </summary>
        public bool PuoAbbinare => Acceso && _fase == 0;

        public string DomandaConferma => Loc.T("Sul telefono vedi questo numero?", "Do you see this number on the phone?");

        /// <summary>
        /// Reads as false while off whatever is stored. The setter writes, wakes the service and
        /// raises the change itself, since no backing field changes here.
        /// </summary>
        public bool Backup { get => Acceso && _ponte.Dati.Backup; set { _ponte.ImpostaBackup(value); _servizio.Sveglia(); OnPropertyChanged(nameof(Backup)); } }

        /// <summary>
        /// Turning repairs on from off needs the user's consent, while turning them off needs none.
        /// </summary>
        public bool Riparazioni
        {
            get => Acceso && _ponte.Dati.Riparazioni;
            set
            {
                // On refusal nothing is written, but the change is raised anyway so the checkbox
                // goes back to the stored value.
                if (value && !_ponte.Dati.Riparazioni && !ChiediRiparazioni()) { OnPropertyChanged(nameof(Riparazioni)); return; }
                _ponte.ImpostaRiparazioni(value);
                _servizio.Sveglia();
                OnPropertyChanged(nameof(Riparazioni));
                // Rebuilt here because the allowed list depends on this setting.
                RileggiRiparazioni();
            }
        }
        /// <summary>
        /// Rileggi writes this field directly, so reading from the bridge never triggers the
        /// setter's write and wake.
        /// </summary>
        private string _nomePc = "";
        /// <summary>Il nome che compare sul telefono: quello di Windows non si tocca.</summary>
        public string NomePc
        {
            get => _nomePc;
            set
            {
                // The value goes through PonteTelefono.Pulisci with a limit of 40 before anything
                // else, and that result is what is stored.
                var pulito = PonteTelefono.Pulisci(value, 40);
                // When the result equals the current name, nothing is written and the service is
                // not woken.
                if (!SetProperty(ref _nomePc, pulito)) return;
                _ponte.ImpostaNome(pulito);
                _servizio.Sveglia();
            }
        }
        /// <summary>
        /// Same treatment as NomePc, applied to the machine name, so the two can be shown side by
        /// side.
        /// </summary>
        public string NomeDiWindows => PonteTelefono.Pulisci(Environment.MachineName, 40);

        /// <summary>
        /// Empty when the bridge records no failed send, so the view can hide the line.
        /// </summary>
        public string TestoUltimoInvio => string.IsNullOrEmpty(_ponte.UltimoInvioNonRiuscito)
            ? "" : Loc.T("Ultimo invio non riuscito: {0}", "Last send failed: {0}", _ponte.UltimoInvioNonRiuscito);

        /// <summary>
        /// Every remote permission follows one pattern: the getter is masked by Acceso and the
        /// setter goes through Imposta with the bridge's key.
        /// </summary>
        public bool PuliziaDalTelefono { get => Acceso && _ponte.Dati.Pulizia; set => Imposta("pulizia", value); }
        /// <summary>
        /// Only the step from off to on asks for confirmation; turning it off is immediate.
        /// </summary>
        public bool CestinoDalTelefono
        {
            get => Acceso && _ponte.Dati.Cestino;
            set
            {
                // Irreversibile: il telefono lo dice in rosso e chiede di nuovo.
                // Sul computer basta la conferma che c'è già qui.
                if (value && !_ponte.Dati.Cestino && !Chiedi(Loc.T("Permettere di svuotare il Cestino dal telefono?", "Allow emptying the Recycle Bin from the phone?"), Loc.T("Dal telefono si potrà svuotare il Cestino di questo computer. È irreversibile: i file cancellati non si recuperano più. Il telefono lo dice in rosso e chiede conferma.", "From the phone it will be possible to empty this computer's Recycle Bin. It can't be undone: deleted files can no longer be recovered. The phone says so in red and asks for confirmation."), Loc.T("Permetti", "Allow")))
                { OnPropertyChanged(nameof(CestinoDalTelefono)); return; }
                // Reached after consent, or when turning off or re-setting the current value.
                Imposta("cestino", value);
            }
        }
        /// <summary>
        /// No confirmation for these three: the setter writes directly.
        /// </summary>
        public bool RipristinoDalTelefono { get => Acceso && _ponte.Dati.Ripristino; set => Imposta("ripristino", value); }
        public bool AggiornamentiDalTelefono { get => Acceso && _ponte.Dati.Aggiornamenti; set => Imposta("aggiornamenti", value); }
        public bool RicontrollaDalTelefono { get => Acceso && _ponte.Dati.Ricontrolla; set => Imposta("ricontrolla", value); }

        /// <summary>Il riavvio parte col conto alla rovescia e il pulsante Annulla.</summary>
        public bool RiavvioDalTelefono
        {
            // Same gate as the Recycle Bin permission: a dialog only when turning on from off.
            get => Acceso && _ponte.Dati.Riavvio;
            set
            {
                if (value && !_ponte.Dati.Riavvio && !Chiedi(Loc.T("Permettere il riavvio dal telefono?", "Allow restarting from the phone?"), Loc.T("Dal telefono si potrà riavviare questo computer. Prima del riavvio compare qui un conto alla rovescia di 60 secondi con il tasto Annulla; si annulla anche dal telefono. Il lavoro non salvato si perde.", "From the phone it will be possible to restart this computer. Before the restart a 60-second countdown appears here with a Cancel button; it can be canceled from the phone too. Unsaved work is lost."), Loc.T("Permetti il riavvio", "Allow restart")))
                { OnPropertyChanged(nameof(RiavvioDalTelefono)); return; }
                // Writes the riavvio key only after the confirmation or when turning the
                // permission off.
                Imposta("riavvio", value);
            }
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name. Example: the
        /// RipristinoDalTelefono setter raises a change for RipristinoDalTelefono, so every
        /// permission setter reuses this one helper.
        /// </summary>
        private void Imposta(string chiave, bool acceso, [System.Runtime.CompilerServices.CallerMemberName] string proprieta = "")
        {
            _ponte.ImpostaPermesso(chiave, acceso);
            _servizio.Sveglia();
            OnPropertyChanged(proprieta);
        }

        /// <summary>
        /// Shared wrapper for the permission dialogs: the caller gives the title, text and confirm
        /// label, and the decline button always reads Cancel.
        /// </summary>
        private static bool Chiedi(string titolo, string testo, string si) => DangerGate.Confirm(titolo, testo, true,
            testoSi: si, testoNo: Loc.T("Annulla", "Cancel"));

        /// <summary>
        /// _acceso mirrors the stored state; _preparoCodice and _codiceNonArrivato drive the three
        /// code states above.
        /// </summary>
        private bool _occupato, _preparoCodice, _codiceNonArrivato, _acceso;
        private string _messaggio = "", _codice = "", _indirizzo = "", _sas = "", _etichettaNuovo = "";
        /// <summary>0 = nessun abbinamento aperto · 1 = mostro il codice ·
        /// 2 = i due codici coincidono, aspetto che il telefono confermi.</summary>
        private int _fase;
        /// <summary>
        /// The polling timer of an open pairing; null when nothing is being polled.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _controllo;
        private ImageSource? _qr;

        // ------------------------------------------------------------- stato

        public void Rileggi()
        {
            // TestoUltimoInvio is raised first because it reads the bridge directly and has no
            // field to copy.
            OnPropertyChanged(nameof(TestoUltimoInvio));
            var dati = _ponte.Dati;
            // Both values are copied into backing fields, not through setters, which would run
            // commands or write back to the bridge.
            _acceso = dati.Acceso;
            _nomePc = dati.NomePc;

            // Rows are rebuilt from scratch, and a missing label falls back to a generic phone
            // name.
            Telefoni.Clear();
            foreach (var t in dati.Telefoni)
                Telefoni.Add(new RigaTelefono
                {
                    Tel = t.Tel,
                    Nome = t.Etichetta.Length > 0 ? t.Etichetta : Loc.T("Telefono", "Phone"),
                    Dettaglio = Loc.T("Abbinato il {0}", "Paired on {0}", t.Abbinato.ToString(Loc.FormatoData("d MMMM yyyy, HH:mm"), Loc.CulturaDelleDate)),
                });

            Registro.Clear();
            // Reverse then Take keeps the last 30 entries, last first. Example: with 45 entries,
            // rows show entries 45 down to 16.
            foreach (var v in dati.Registro.AsEnumerable().Reverse().Take(30))
                Registro.Add(new RigaRegistroTelefono
                {
                    Quando = v.Quando.ToString(Loc.FormatoData("d MMM, HH:mm"), Loc.CulturaDelleDate),
                    Cosa = v.Telefono.Length > 0 ? $"{v.Azione} · {v.Telefono}" : v.Azione,
                    Esito = v.Esito,
                    Rifiutato = v.Rifiutato
                });

            // The repair list and the code fetch are refreshed on every read; PreparaCodice does
            // nothing when a code exists or an attempt is running.
            RileggiRiparazioni();
            PreparaCodice();
            // Raises every derived property, because none of them has a backing field that would
            // raise it on its own.
            foreach (var p in new[] { nameof(Acceso), nameof(Spento), nameof(CeUnTelefono),
                nameof(NessunTelefono), nameof(RegistroVuoto), nameof(StatoFunzione),
                nameof(Backup), nameof(Riparazioni), nameof(PuliziaDalTelefono), nameof(CestinoDalTelefono),
                nameof(RipristinoDalTelefono), nameof(AggiornamentiDalTelefono), nameof(RicontrollaDalTelefono),
                nameof(RiavvioDalTelefono),
                nameof(NomePc), nameof(CodiceCollegamento), nameof(CodiceDaMostrare), nameof(CodicePronto),
                nameof(CodiceInAttesa), nameof(CodiceNonArrivato), nameof(NotaCollegamento), nameof(PuoAbbinare),
                nameof(MostraCodice), nameof(MostraConferma), nameof(Disponibile) })
                OnPropertyChanged(p);
        }

        /// <summary>
        /// Rebuilt only from the bridge's allowed actions of type riparazione, and only while both
        /// the feature and repairs are on.
        /// </summary>
        private void RileggiRiparazioni()
        {
            RiparazioniAmmesse.Clear();
            if (!Acceso || !_ponte.Dati.Riparazioni) return;
            foreach (var a in _ponte.AzioniAmmesse().Where(a => a.Tipo == "riparazione"))
                RiparazioniAmmesse.Add(a.Titolo);
        }

        // ------------------------------------------------------------ accensione

        /// <summary>Accendersi apre subito l'abbinamento: chi lo accende vuole
        /// collegare il telefono.</summary>
        private async Task AccendiAsync()
        {
            // Already on: nothing to ask or open.
            if (Acceso) return;
            // Il consenso: cosa esce dal computer e che le azioni da remoto
            // restano spente finché non si accendono.
            if (!DangerGate.Confirm(Loc.T("Vedere questo computer dal telefono?", "See this computer from the phone?"), TestoConsenso, true,
                                    testoSi: Loc.T("Accendi", "Turn on"), testoNo: Loc.T("Non ora", "Not now")))
            {
                // Declining still rereads, so the toggle the user clicked goes back to off.
                Rileggi();
                return;
            }
            // The state is stored first and reread, so AbbinaAsync sees Acceso true and does not
            // return early.
            _ponte.Accendi();
            Rileggi();
            await AbbinaAsync();
        }

        /// <summary>
        /// Public and static, so the consent text can be read without a view model instance.
        /// </summary>
        public static string TestoConsenso => Loc.T(
            "BraleTra manda ogni tanto un riassunto dello stato del computer (punteggio, aree da controllare, spazio sui dischi, esito dell'ultimo backup e, se le copie le fa un altro programma, il suo nome) al server di braletra.example, così si vede dal telefono.\n\n• Il riassunto è cifrato su questo computer e si apre solo sui telefoni abbinati. Nemmeno il server può leggerlo.\n• Non escono file, nomi delle cartelle, nome utente, l'elenco dei programmi installati.\n• Dal telefono si possono avviare solo le azioni permesse qui. Le riparazioni restano spente finché non si accendono.\n• Il server vede solo che questo computer esiste, quando si fa sentire e quanto sono grandi i messaggi.\n• Si spegne tutto quando si vuole: i dati sul server vengono cancellati subito.",
            "BraleTra now and then sends a summary of the computer's status (score, areas that need checking, disk space, result of the last backup and, if another program makes the copies, its name) to the braletra.example server, so you can see it from the phone.\n\n• The summary is encrypted on this computer and opens only on the phones you pair. Not even the server can read it.\n• No files, folder names, user name or the list of installed programs leave the computer.\n• From the phone only the actions you allow here can be started. Repairs stay off until you turn them on.\n• The server only sees that this computer exists, when it checks in and how big the messages are.\n• You can turn everything off whenever you want: the data on the server is deleted right away.");

        /// <summary>
        /// Same shape as turning on: confirm, or reread to reset the toggle.
        /// </summary>
        private async Task SpegniAsync()
        {
            if (!Acceso) return;
            if (!DangerGate.Confirm(Loc.T("Spegnere e cancellare tutto dal server?", "Turn off and delete everything from the server?"),
                                    Loc.T("I telefoni abbinati non vedranno più questo computer e non potranno più chiedere niente. Il server cancella subito tutto ciò che ha di questo computer. Il registro delle richieste resta qui.", "The paired phones will no longer see this computer and can no longer ask anything. The server deletes everything it has about this computer right away. The log of what arrived stays here."), true,
                                    testoSi: Loc.T("Spegni e cancella", "Turn off and delete"), testoNo: Loc.T("Annulla", "Cancel")))
            { Rileggi(); return; }

            await Lavora(async () =>
            {
                // Polling stops and the phase returns to 0 before the server call, so no tick can
                // advance a pairing while the feature goes off.
                FermaControllo(); _fase = 0;
                // The message distinguishes a confirmed deletion from a server that did not
                // answer; the feature is off locally either way.
                var ok = await _ponte.SpegniECancella();
                Messaggio = ok ? Loc.T("Spenta. Il server ha cancellato tutto di questo computer.", "Off. The server deleted everything about this computer.")
                               : Loc.T("Spenta su questo computer. Il server non ha risposto: cancellerà da solo i dati di questo computer dopo 90 giorni di silenzio.", "Off on this computer. The server didn't answer: it deletes this computer's data by itself after 90 days of silence.");
            });
        }

        /// <summary>
        /// Only the step from off to on of the Riparazioni setter uses this dialog.
        /// </summary>
        private static bool ChiediRiparazioni() => DangerGate.Confirm(Loc.T("Permettere le riparazioni dal telefono?", "Allow repairs from the phone?"),
            Loc.T("Dal telefono si potranno avviare le riparazioni sicure di BraleTra, quelle che si possono annullare. Partono subito, senza un'altra conferma qui sul computer, anche se nessuno è davanti allo schermo. Prima di toccare il sistema BraleTra crea un punto di ripristino quando la riparazione lo prevede: se non ci riesce, la riparazione non parte. Ogni riparazione si annulla anche dal telefono, e tutto finisce nel registro qui sotto.", "From the phone it will be possible to start BraleTra's safe repairs, the ones that can be undone. They start right away, with no further confirmation here on the computer, even if nobody is in front of the screen. Before touching the system BraleTra creates a restore point when the repair calls for one: if it can't, the repair doesn't start. Every repair can be undone from the phone too, and everything goes into the log below."), true,
            testoSi: Loc.T("Permetti le riparazioni", "Allow repairs"), testoNo: Loc.T("Annulla", "Cancel"));

        // ------------------------------------------------------------ abbinamento

        private async Task AbbinaAsync()
        {
            // Pairing needs the feature on; the toggle path reaches here only after the bridge has
            // turned on.
            if (!Acceso) return;
            await Lavora(async () =>
            {
                Messaggio = "";
                var apri = await _ponte.ApriAbbinamento();
                // A null result means the bridge could not open a pairing, and its last error
                // becomes the message.
                if (apri is null) { Messaggio = _ponte.UltimoErrore; return; }
                Codice = apri.CodiceDaLeggere;
                Indirizzo = apri.Indirizzo;
                // The QR encodes the same address shown as text, so either can be used from the
                // phone.
                Qr = DisegnaQr(apri.Indirizzo);
                // Phase 1 must be set before the timer starts, because each tick stops itself when
                // the phase is anything else.
                _fase = 1;
                Avvisa();
                AvviaControllo();
            });
        }

        /// <summary>
        /// Any previous timer is stopped first, so at most one polling loop runs. Ticks fire every
        /// three seconds at Background priority on the UI dispatcher.
        /// </summary>
        private void AvviaControllo()
        {
            FermaControllo();
            _controllo = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, _ui)
            { Interval = TimeSpan.FromSeconds(3) };
            _controllo.Tick += async (_, _) =>
            {
                // Confirming, refusing or turning off changes the phase, and the next tick then
                // ends the loop.
                if (_fase != 1) { FermaControllo(); return; }
                // The bridge reports the pairing phase; any other result leaves the timer running
                // for the next tick.
                var fase = await _ponte.ControllaAbbinamento();
                if (fase == FaseAbbinamento.DaConfermare)
                {
                    // Polling stops as soon as the phone asks for confirmation; the user's answer
                    // finishes the pairing.
                    FermaControllo();
                    var ap = _ponte.AbbinamentoInCorso;
                    // Tre cifre, uno spazio, tre cifre.
                    Sas = ap is null ? "" : ap.Sas.Substring(0, 3) + " " + ap.Sas.Substring(3);
                    // Example: label Work with platform android gives Work (Android); an empty
                    // label uses the generic phone word plus the same suffix.
                    EtichettaNuovo = (ap?.Etichetta.Length > 0 ? ap.Etichetta : Loc.T("il telefono", "the phone")) + Piattaforma(ap?.Piattaforma);
                    _fase = 2;
                    Avvisa();
                }
                else if (fase == FaseAbbinamento.Scaduto || fase == FaseAbbinamento.NonValido)
                {
                    // Expired and invalid both close the pairing, and only the message differs.
                    FermaControllo(); _fase = 0;
                    Messaggio = fase == FaseAbbinamento.Scaduto
                        ? Loc.T("Il codice è scaduto (vale 10 minuti). Premi di nuovo “Abbina un telefono”.", "The code expired (it lasts 10 minutes). Press “Pair a phone” again.")
                        : Loc.T("L'abbinamento non è valido e non è stato accettato. Riprova dall'inizio.", "The pairing isn't valid and wasn't accepted. Try again from the start.");
                    Avvisa();
                }
            };
            _controllo.Start();
        }

        /// <summary>
        /// Exceptions from Stop are ignored, and the field is cleared so a new timer can be
        /// created.
        /// </summary>
        private void FermaControllo() { try { _controllo?.Stop(); } catch { } _controllo = null; }

        /// <summary>
        /// The phase goes back to 0 whether or not the bridge confirms, so a failed confirmation
        /// means starting over.
        /// </summary>
        private async Task ConfermaAsync()
        {
            await Lavora(async () =>
            {
                var ok = await _ponte.ConfermaAbbinamento();
                _fase = 0;
                Messaggio = ok ? Loc.T("Telefono abbinato. Sul telefono compare lo stato di questo computer entro pochi secondi.", "Phone paired. The status of this computer shows on the phone within a few seconds.")
                               : (_ponte.UltimoErrore.Length > 0 ? _ponte.UltimoErrore : Loc.T("L'abbinamento non è riuscito. Riprova.", "Pairing failed. Try again."));
                // Woken in both cases, after the bridge call has returned.
                _servizio.Sveglia();
            });
        }

        /// <summary>
        /// The phase is read before resetting it, so the message can tell a refusal from a plain
        /// cancel.
        /// </summary>
        private async Task NonCoincideAsync()
        {
            FermaControllo();
            var eraConferma = _fase == 2;
            // Reset outside Lavora, so the pairing view closes even when Lavora returns early
            // because another action is running.
            _fase = 0;
            await Lavora(async () =>
            {
                // The bridge is told to refuse in both phases.
                await _ponte.RifiutaAbbinamento();
                Messaggio = eraConferma ? Loc.T("Abbinamento rifiutato: il telefono non è entrato.", "Pairing refused: the phone didn't get in.") : "";
            });
        }

        /// <summary>
        /// Does nothing without a code; a clipboard failure is logged and the user is told to type
        /// the code.
        /// </summary>
        private void CopiaCodice()
        {
            var codice = CodiceCollegamento;
            if (codice.Length == 0) return;
            try { Clipboard.SetText(codice); Messaggio = Loc.T("Codice copiato: incollalo nell'app sul telefono.", "Code copied: paste it into the app on the phone."); }
            catch (Exception ex) { Log.Warn("telefono", "copia del codice: " + ex.Message); Messaggio = Loc.T("Non sono riuscito a copiarlo: scrivilo a mano.", "It couldn't be copied: type it by hand."); }
        }

        /// <summary>
        /// Passes false as the third argument of DangerGate.Confirm, unlike the other dialogs here.
        /// </summary>
        private async Task CambiaCodiceAsync()
        {
            // Not cancellable (the confirm word is typed) asks for a stronger confirmation, because every linked phone loses
            // access.
            if (!DangerGate.Confirm(Loc.T("Cambiare il codice univoco del PC?", "Change the PC's unique code?"),
                                    Loc.T("Serve se il codice è finito in mani sbagliate. Il codice di adesso smette di valere e tutti i telefoni collegati vengono scollegati: per riaverli si abbinano di nuovo, con il codice nuovo. Statistiche e recensione passano al codice nuovo.", "Use it if the code ended up in the wrong hands. The current code stops working and every connected phone is disconnected: to get them back you pair them again, with the new code. Statistics and your review move to the new code."), false,
                                    testoSi: Loc.T("Cambia codice", "Change code"), testoNo: Loc.T("Annulla", "Cancel")))
                return;
            await Lavora(async () =>
            {
                // On failure the bridge's last error is shown as is.
                var ok = await _ponte.CambiaCodice();
                Messaggio = ok ? Loc.T("Codice cambiato. Quello vecchio non vale più.", "Code changed. The old one no longer works.") : _ponte.UltimoErrore;
            });
        }

        /// <summary>
        /// The phone is looked up by id to show its name in the dialog; an unknown id does nothing.
        /// </summary>
        private async Task ScollegaAsync(string? tel)
        {
            var telefono = Telefoni.FirstOrDefault(t => t.Tel == tel);
            if (telefono is null) return;
            if (!DangerGate.Confirm(Loc.T("Scollegare “{0}”?", "Disconnect “{0}”?", telefono.Nome),
                                    Loc.T("Il telefono non vedrà più questo computer e non potrà più chiedere niente. Per riaverlo serve un abbinamento nuovo.", "The phone will no longer see this computer and can no longer ask anything. To get it back a new pairing is needed."), true,
                                    testoSi: Loc.T("Scollega", "Disconnect"), testoNo: Loc.T("Annulla", "Cancel")))
                return;
            await Lavora(async () =>
            {
                // Reached only after a row with this id was found.
                var ok = await _ponte.Scollega(tel!);
                Messaggio = ok ? Loc.T("Scollegato. Gli altri telefoni hanno ricevuto una chiave nuova.", "Disconnected. The other phones received a new key.") : _ponte.UltimoErrore;
            });
        }

        /// <summary>Manda un avviso fittizio passando dal server: è l'unico modo
        /// per sapere se tutto il giro funziona davvero.</summary>
        private async Task ProvaAvvisoAsync()
        {
            // The arguments are passed to the bridge's Avviso as a test alert with fixed texts.
            await Lavora(async () =>
            {
                var ok = await _ponte.Avviso("prova", Loc.T("Avviso di prova", "Test alert"),
                    Loc.T("Se lo vedi, gli avvisi di BraleTra arrivano su questo telefono.", "If you see this, BraleTra alerts reach this phone."),
                    "guarda", "salute", null);
                // The bridge's send result, last alert error, link state and notification count
                // pick the message.
                Messaggio = TestoDellaProva(ok, _ponte.UltimoErroreAvviso, _ponte.PuoAvvisare, _ponte.UltimeNotifiche);
            });
        }

        /// <summary>«Il server l'ha accettato» non basta: se nessun telefono ha le
        /// notifiche attive l'avviso non arriva. Il conteggio del server è l'unica
        /// cosa che chi prova vede senza andare a prendere il telefono.</summary>
        internal static string TestoDellaProva(bool ok, string errore, bool puoAvvisare, int notifiche = -1)
        {
            // Branches run in order. A notifiche value of 0 only matters when ok is true, and the
            // default of -1 counts as unknown and falls to the plain sent text. Example: ok false,
            // link on, error timeout gives "Not sent: timeout"; a blank error gives the generic
            // refusal.
            if (ok && notifiche == 0)
                return Loc.T("Il server l'ha ricevuta, ma nessun telefono ha le notifiche attive: sul telefono apri BraleTra e attiva le notifiche, poi riprova.", "The server received it, but no phone has notifications turned on: open BraleTra on the phone and turn notifications on, then try again.");
            if (ok)
                return Loc.T("Inviata: il server l'ha ricevuta. Controlla il telefono fra pochi secondi. Se non compare, il computer ha fatto la sua parte: sul telefono le notifiche di BraleTra devono essere permesse.", "Sent: the server received it. Check the phone in a few seconds. If it doesn't show up, the computer did its part: notifications for BraleTra must be allowed on the phone.");
            if (!puoAvvisare) return Loc.T("Non inviata: il collegamento col telefono è spento o nessun telefono è abbinato.", "Not sent: the phone link is off or no phone is paired.");
            return !string.IsNullOrWhiteSpace(errore) ? Loc.T("Non inviata: {0}", "Not sent: {0}", errore) : Loc.T("Non inviata: il server non l'ha accettata. Riprova fra qualche minuto.", "Not sent: the server didn't accept it. Try again in a few minutes.");
        }

        /// <summary>
        /// Runs one action at a time: a call while Occupato is true returns without running and
        /// without a message.
        /// </summary>
        private async Task Lavora(Func<Task> cosa)
        {
            if (Occupato) return;
            Occupato = true;
            // Any exception is logged with a generic message; finally clears Occupato and rereads,
            // so the page reflects whatever the bridge ended up storing.
            try { await cosa(); }
            catch (Exception ex) { Log.Warn("telefono", "pagina: " + ex.Message); Messaggio = Loc.T("Non è riuscito. Riprova.", "That failed. Try again."); }
            finally { Occupato = false; Rileggi(); }
        }

        /// <summary>
        /// Raises the three properties derived from _fase; needed after each change of the phase.
        /// </summary>
        private void Avvisa() { OnPropertyChanged(nameof(MostraCodice)); OnPropertyChanged(nameof(MostraConferma)); OnPropertyChanged(nameof(PuoAbbinare)); }

        /// <summary>Il tipo di telefono, accanto al nome di quello che si sta
        /// abbinando.</summary>
        public static string Piattaforma(string? p) => (p ?? "").ToLowerInvariant() switch
        {
            "ios" => Loc.T(" (iPhone o iPad)", " (iPhone or iPad)"),
            "android" => " (Android)",
            _ => "",
        };

        /// <summary>Il QR dell'indirizzo di collegamento, disegnato a vettori con
        /// un bordo di quattro moduli.</summary>
        public static ImageSource DisegnaQr(string testo)
        {
                // The generator returns a square boolean matrix indexed [y, x], and its first
                // dimension gives the side n. Each true module becomes a one-unit square shifted
                // by the four-unit border.
                var m = QrCodice.Genera(testo);
                int n = m.GetLength(0), bordo = 4;
                var moduli = new GeometryGroup { FillRule = FillRule.Nonzero };
                for (int y = 0; y < n; ++y)
                    for (int x = 0; x < n; ++x)
                        if (m[y, x]) moduli.Children.Add(new RectangleGeometry(new Rect(x + bordo, y + bordo, 1, 1)));
                var gruppo = new DrawingGroup();
                // The white background covers the matrix plus the border on both sides. Example: n
                // = 25 gives a 33 by 33 square.
                gruppo.Children.Add(new GeometryDrawing(System.Windows.Media.Brushes.White, null, new RectangleGeometry(new Rect(0, 0, n + 2 * bordo, n + 2 * bordo))));
                gruppo.Children.Add(new GeometryDrawing(System.Windows.Media.Brushes.Black, null, moduli));
                // Frozen drawings are immutable and can be used from any thread, and the image
                // built on it is frozen too.
                gruppo.Freeze();
                var img = new DrawingImage(gruppo);
                img.Freeze();
                return img;
        }
    }
}
