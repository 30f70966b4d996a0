/*
 * Turns the measured state of the PC into the dashboard's tile levels, texts, task count, progress
 * and short status list, and runs the background reads of protection and Windows updates.
 * LoadExtendedInfoAsync reads system info and firewall on a worker thread and applies them through
 * the dispatcher. It then starts a separate updates read that it does not await.
 * AggiornaStatoDelPc takes the already computed voci and rebuilds the count, badge, progress,
 * human sentence and short statuses. Several setters funnel into NotificaGliStati, which re-raises
 * the page state names, rewrites the measurement line and recomposes the tiles.
 * SegnaLettaDopoIlTetto marks slow reads as arrived after a time ceiling and records them in
 * _partiScadute, which feeds the closing sentence.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.Services.CustomApps;
using BraleTra.Services.Risoluzioni;
using static BraleTra.Services.SystemInfoService;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using WpfApp = System.Windows.Application;

namespace BraleTra.ViewModels
{
    public partial class DashboardViewModel : ObservableObject, IDisposable
    {
        // ── il giudizio grande scritto davvero ───────────────────────────
        internal void RiscriviLOraDellaMisura()
        {
            // Three outcomes: the timestamped text only when a score exists and StatoPunteggio is
            // "letto"; "lettura" gives the measuring text; any other state, including "letto"
            // without a score, gives the plain line.
            RigaMisurato = SaluteCorrente.CeUnPunteggio && StatoPunteggio == "letto"
                ? Loc.T("Stato del computer · {0}, su questo computer", "Computer status · {0}, on this computer", SaluteCorrente.QuandoMisurato())
                : StatoPunteggio == "lettura"
                    ? Loc.T("Stato del computer · misura in corso", "Computer status · measuring")
                    : Loc.T("Stato del computer · su questo computer", "Computer status · on this computer");
        }

        private void NotificaGliStati()
        {
            // Whatever names _statiDellaPagina holds are re-raised together. It is called from the
            // setters of LettiAlle, SaluteDiscoValore and ProtezioneValore and from
            // AllineaLeTessereAlleAree and AggiornaStatoDelPc, so all of these refresh the same
            // set.
            foreach (var prop in _statiDellaPagina) OnPropertyChanged(prop);
            RiscriviLOraDellaMisura();
            RicomponiLeTessere();
        }

        public int CoseTotali
        {
            get => _coseDaGuardare;
            private set
            {
                // SetProperty returns false on an unchanged value, so the two derived flags are
                // re-raised only on a real change. AggiornaStatoDelPc therefore raises them again
                // itself, for the case where only ContoPronto moved.
                if (!SetProperty(ref _coseDaGuardare, value)) return;
                OnPropertyChanged(nameof(NienteDaFare));
                OnPropertyChanged(nameof(CeDaFare));
            }
        }

        /// <summary>"Sei a posto" si vede solo quando le cose da guardare sono davvero zero — e mai con un conto ancora da fare.</summary>
        public bool NienteDaFare => ContoPronto && _coseDaGuardare == 0;

        /// <summary>
        /// Both flags are false while ContoPronto is false, as after a null voci sets the count to
        /// -1. With the count ready at 3, CeDaFare is true and NienteDaFare is false.
        /// </summary>
        public bool CeDaFare => ContoPronto && _coseDaGuardare > 0;

        public string PulsanteInizia
        {
            get => _pulsanteInizia;
            private set => SetProperty(ref _pulsanteInizia, value);
        }

        public string FraseUmana
        {
            get => _fraseUmana;
            private set => SetProperty(ref _fraseUmana, value);
        }

        /// <summary>Il cartellino di stato accanto al conto: «4 DA GUARDARE» o «3 DA FARE».</summary>
        public string PastigliaConto
        {
            get => _pastigliaConto;
            private set => SetProperty(ref _pastigliaConto, value);
        }

        public string LivelloConto
        {
            get => _livelloConto;
            private set => SetProperty(ref _livelloConto, value);
        }

        public string AvanzamentoTesto
        {
            get => _avanzamentoTesto;
            private set => SetProperty(ref _avanzamentoTesto, value);
        }

        public double AvanzamentoPercento
        {
            get => _avanzamentoPercento;
            private set => SetProperty(ref _avanzamentoPercento, value);
        }

        /// <summary>Una parola sola, come «Eccellente» o «Sufficiente»: il giudizio grande in cima alla pagina.</summary>
        public string GiudizioGrande => SaluteCorrente.Giudizio;

        /// <summary>Quando sono state prese le misure.</summary>
        public string LettiAlle
        {
            get => _lettiAlle;
            internal set
            {
                // Only a changed timestamp triggers the full NotificaGliStati refresh; setting the
                // same time again does nothing.
                if (!SetProperty(ref _lettiAlle, value)) return;
                NotificaGliStati();
            }
        }

        public string RigaMisurato
        {
            get => _rigaMisurato;
            internal set => SetProperty(ref _rigaMisurato, value);
        }

        // ── livello di ogni tessera (ok / da-guardare / da-sistemare / informazione / sconosciuto) ──

        /// <summary>Spazio e pulizia non si prendono più da sole: se non c'è niente da dire, dicono «informazione».</summary>
        public string LivelloSpazio { get => TesseraSenzaCosa(_livelloSpazio, _areeConUnaCosa, "spazio", "pulizia");
                                      private set => SetProperty(ref _livelloSpazio, value); }

        /// <summary>
        /// Returns "informazione" only when the collection is not null, the measured level is
        /// "da-guardare" or "da-sistemare", and none of the given areas is in it. Example:
        /// "da-guardare" with areas {"spazio","pulizia"} and a collection {"avvio"} gives
        /// "informazione"; if the collection held "pulizia" it stays "da-guardare". A null
        /// collection leaves the level as measured.
        /// </summary>
        internal static string TesseraSenzaCosa(string misurato, System.Collections.Generic.ICollection<string> areeConUnaCosa, params string[] aree)
            => areeConUnaCosa != null && (misurato == "da-guardare" || misurato == "da-sistemare")
               && !aree.Any(areeConUnaCosa.Contains)
                ? "informazione" : misurato;
        /// <summary>
        /// The stored value stays raw, and the getter maps it on every read. So RamArcColor,
        /// computed from this getter, never shows a warning colour for memory.
        /// </summary>
        public string LivelloMemoria { get => TesseraDellaMemoria(_livelloMemoria); private set => SetProperty(ref _livelloMemoria, value); }

        /// <summary>La memoria non è mai da rifare: quello che conta è se c'è spazio, non quanto se ne usa.</summary>
        internal static string TesseraDellaMemoria(string misurato)
            => misurato == "da-guardare" || misurato == "da-sistemare" ? "informazione" : misurato;

        /// <summary>
        /// LivelloAvvio and LivelloSaluteDisco keep the raw level in the field and pass it through
        /// GiudizioDelleAree.LivelloDellaTessera on each read, keyed by the area name. Their shown
        /// value can therefore change without a setter call, which is why AllineaLeTessereAlleAree
        /// re-raises them.
        /// </summary>
        public string LivelloAvvio { get => GiudizioDelleAree.LivelloDellaTessera("avvio", _livelloAvvio);
                                     private set => SetProperty(ref _livelloAvvio, value); }
        /// <summary>
        /// Has no backing field: it is "sconosciuto" until ProtezioneLetta is true, then derived
        /// from _voceAntivirus and _voceFirewall. Its change must be raised by hand, as
        /// AggiornaProtezione and AllineaLeTessereAlleAree do.
        /// </summary>
        public string LivelloProtezione => ProtezioneLetta
            ? ProtezioneDiBase.LivelloDellaProtezione(_voceAntivirus, _voceFirewall)
            : "sconosciuto";
        public string EtichettaSpazio { get => _etichettaSpazio; private set => SetProperty(ref _etichettaSpazio, value); }

        public string SaluteDiscoValore
        {
            get => _saluteDiscoValore;
            // Only a real change of the disk value reaches NotificaGliStati, as for
            // ProtezioneValore below.
            private set { if (SetProperty(ref _saluteDiscoValore, value)) NotificaGliStati(); }
        }
        /// <summary>Nome del disco e da dove viene il suo stato.</summary>
        public string SaluteDiscoDettaglio { get => _saluteDiscoDettaglio; private set => SetProperty(ref _saluteDiscoDettaglio, value); }
        public string LivelloSaluteDisco { get => GiudizioDelleAree.LivelloDellaTessera("salute-disco", _livelloSaluteDisco);
                                           private set => SetProperty(ref _livelloSaluteDisco, value); }

        /// <summary>Il dettaglio della protezione, con il nome del programma senza «Windows ».</summary>
        public string ProtezioneDettaglioBreve { get => _protezioneDettaglioBreve; private set => SetProperty(ref _protezioneDettaglioBreve, value); }

        public string ProtezioneValore { get => _protezioneValore; private set { if (SetProperty(ref _protezioneValore, value)) NotificaGliStati(); } }
        public string ProtezioneDettaglio { get => _protezioneDettaglio; private set => SetProperty(ref _protezioneDettaglio, value); }

        private void AllineaLeTessereAlleAree()
        {
            // These four levels are computed getters, so nothing raises them automatically. The
            // colours are then taken from the shown, already mapped levels, not from the raw
            // fields.
            foreach (var prop in new[] { nameof(LivelloMemoria), nameof(LivelloAvvio), nameof(LivelloSaluteDisco), nameof(LivelloProtezione) })
                OnPropertyChanged(prop);
            RamArcColor = ColoreDelLivello(LivelloMemoria);
            AvvioBrush = ColoreDelLivello(LivelloAvvio);
            NotificaGliStati();
        }

        /// <summary>Possibile solo se nessun aggiornamento è in attesa e il diario (se c'è) dice 0.</summary>
        private bool AggiornamentiAPosto => _aggiornamentiMostrati == 0 && !DottoreSicurezzaWindows.QuestoPcFuoriSupporto(DateTime.Now)
                                             && (GiudizioDelleAree.Di("windows-update")?.Item1 ?? default(GravitaGuaio)) == default(GravitaGuaio);

        /// <summary>
        /// A falling trend yields "informazione", never a warning level; a known rising or steady
        /// trend is "ok".
        /// </summary>
        public string LivelloAndamento => TendenzaSiSa ? (TendenzaScende ? "informazione" : "ok") : "sconosciuto";
        /// <summary>
        /// The unit suffix appears only for a known, moving trend; a steady or unknown trend gets
        /// an empty string, so no bare unit is shown.
        /// </summary>
        public string TendenzaUnitaTessera => _tendenza != null && _tendenza.SiSa && _tendenza.Verso != VersoTendenza.Ferma
            ? Loc.T(" punti", " points") : "";
        public string TendenzaPeriodoTessera => TendenzaSalute.SoloPeriodo(_tendenza, 30);
        /// <summary>
        /// Checking _tendenza for null as well keeps the switch below from dereferencing null even
        /// if TendenzaSiSa were true.
        /// </summary>
        public string ParolaAndamento => !TendenzaSiSa || _tendenza == null
            ? ParoleDegliStati.NonLetto
            : _tendenza.Verso switch
            {
                VersoTendenza.Sale => Loc.T("In salita", "Going up"),
                VersoTendenza.Scende => Loc.T("In discesa", "Going down"),
                _ => Loc.T("Stabile", "Steady")
            };

        /// <summary>La parola di uno stato letto, come compare nelle tessere.</summary>
        public static string ParolaDelLivello(string livello) => ParoleDegliStati.Parola(livello);

        // ── stato del PC ──────────────────────────────────────────────
        /// <summary>Le misure calcolate fuori: qui le si mostra, sul thread della pagina.</summary>
        internal void AggiornaStatoDelPc(System.Collections.Generic.List<(CosaDaGuardare Cosa, object Voce)> voci)
        {
            // The header, measurement line and short statuses are refreshed before the null check,
            // so they update even when no voci are available.
            OnPropertyChanged(nameof(GiudizioGrande));
            RiscriviLOraDellaMisura();
            AggiornaStatiInBreve();
            NotificaGliStati();

            // Null voci means no count can be shown: ContoPronto false plus a count of -1 hides
            // both "all done" and "to do", and the count texts are cleared.
            if (voci == null)
            {
                ContoPronto = false;
                CoseTotali = -1;
                PulsanteInizia = "";
                PastigliaConto = "";
                LivelloConto = "sconosciuto";
                AvanzamentoTesto = "";
                FraseUmana = "";
                return;
            }

            // The backup state is passed only once it has been read, so an unread backup is null
            // rather than a stale value.
            var schede = DaFare.Schede(voci, new DaFare.Dettagli
            {
                Backup = _backupLetto ? _statoBackup : null,
                Aggiornamenti = _aggiornamentiMostrati,
                Adesso = DateTime.Now
            });

            // The bound collection is touched only when the cards differ, and then aligned by
            // Chiave rather than rebuilt.
            if (!schede.SequenceEqual(SchedeDaFare))
                Elenchi.Allinea(SchedeDaFare, schede, s => s.Chiave);

            AggiornaIlPercorso(schede);
            AggiornaMiglioraIlPunteggio();

            // The total counts every voce, while schede may differ. The main button uses the
            // number of cards, and the badge uses the total and how many are DaSistemare.
            int totale = voci.Count;
            // ContoPronto is set before CoseTotali so that, when the setter raises the derived
            // flags, they already read the ready state.
            ContoPronto = true;
            CoseTotali = totale;

            // Kept so RipartiIlConto can recompute the progress later without new voci.
            _coseVisibili = schede.Select(s => (s.Chiave, s.Gradino)).ToList();
            var (fatte, da) = DaFare.AvanzamentoDelConto(_coseViste, _coseVisibili,
                SaluteCorrente.Nascoste.Select(c => c.Fonte));
            PulsanteInizia = DaFare.PulsantePrincipale(schede.Count);
            PastigliaConto = ParoleDegliStati.PastigliaDelConto(totale, voci.Count(v => v.Cosa.DaSistemare));
            LivelloConto = ContoDelleCose.LivelloDelConto(voci.Select(v => v.Cosa).ToList());
            MostraLAvanzamento(fatte, da);

            FraseUmana = DaFare.FraseUmana(schede, MisureAPosto(schede));
            // The sentence about reads that timed out is appended. Trim avoids a leading space
            // when FraseUmana itself is empty.
            var mancate = FraseDelleLettureMancate(_partiScadute);
            if (mancate.Length > 0) FraseUmana = (FraseUmana + " " + mancate).Trim();

            // Raised explicitly because the CoseTotali setter stays silent when the total did not
            // change, while ContoPronto may have gone from false to true.
            OnPropertyChanged(nameof(NienteDaFare));
            OnPropertyChanged(nameof(CeDaFare));
            RicomponiLeTessere();
        }

        /// <summary>Il filo dell'avanzamento: quante cose hai fatto nel conto di questa sessione.</summary>
        private void MostraLAvanzamento(int fatte, int totale)
        {
            AvanzamentoTesto = DaFare.Avanzamento(fatte, totale);
            // Example: 3 done of 4 gives 75.0; a total of 0 gives 0 instead of dividing by zero.
            AvanzamentoPercento = totale > 0 ? 100.0 * fatte / totale : 0;
            OnPropertyChanged(nameof(PercorsoAvanzamento));
        }

        /// <summary>Ripartire il conto da zero: si dimentica quello che si è già visto.</summary>
        private void RipartiIlConto()
        {
            // Only the seen items are forgotten; the visible list and hidden sources stay, so
            // progress restarts from the same set of cards.
            _coseViste.Clear();
            var (fatte, da) = DaFare.AvanzamentoDelConto(_coseViste, _coseVisibili,
                SaluteCorrente.Nascoste.Select(c => c.Fonte));
            MostraLAvanzamento(fatte, da);
        }

        internal System.Collections.Generic.List<string> MisureAPosto(System.Collections.Generic.IReadOnlyList<SchedaDaFare> schede = null)
        {
            // The order of the Add calls fixes the order of the candidates. The final word belongs
            // to DaFare.APostoSenzaContraddizioni with the cards, which may be null when the
            // caller passes none.
            var candidate = new System.Collections.Generic.List<(string Chiave, string Etichetta)>();
            if (LivelloSpazio == "ok")   candidate.Add(("spazio",   Loc.T("spazio su disco", "disk space")));
            if (LivelloMemoria == "ok")  candidate.Add(("memoria",  Loc.T("memoria", "memory")));
            if (LivelloAvvio == "ok")    candidate.Add(("avvio",    Loc.T("avvio", "startup")));
            if (AggiornamentiAPosto)     candidate.Add(("aggiornamenti", Loc.T("aggiornamenti", "updates")));
            if (_puntiAPosto)            candidate.Add(("punti",    Loc.T("punti di ripristino", "restore points")));
            // Backup counts as in order only when it was read, exists, was done at least once or
            // is protected elsewhere, and is not flagged by _backupNonOk.
            if (_backupLetto && _statoBackup != null && (!_statoBackup.MaiFatto || _statoBackup.ProtettoAltrove) && !_backupNonOk)
                candidate.Add(("backup", Loc.T("backup", "backup")));
            if (ProtezioneAPosto)        candidate.Add(("protezione", Loc.T("protezione", "protection")));
            return DaFare.APostoSenzaContraddizioni(candidate, schede);
        }

        private void AggiornaStatiInBreve()
        {
            var stati = new System.Collections.Generic.List<StatoInBreve>();

            // Protection off gets the error icon. A level of "ok" or "informazione" gets the check
            // icon. Any other level while protection is on gets the error icon with the level's
            // word.
            if (ProtezioneLetta)
                stati.Add(!ProtectionOk
                    ? new StatoInBreve(Loc.T("Protezione spenta", "Protection off"), ProtezioneDettaglio, "ShieldError24", LivelloProtezione)
                    : LivelloProtezione is "ok" or "informazione"
                        ? new StatoInBreve(Loc.T("Protezione OK", "Protection OK"), ProtezioneDettaglio, "ShieldCheckmark24", LivelloProtezione)
                        : new StatoInBreve(Loc.T("Protezione: {0}", "Protection: {0}", ParoleDegliStati.ParolaInFrase(LivelloProtezione)), ProtezioneDettaglio, "ShieldError24", LivelloProtezione));

            // Disk status is skipped while unknown. When "ok" and both free and total texts are
            // non-empty, the detail shows free of total; otherwise it shows SaluteDiscoDettaglio.
            if (LivelloSaluteDisco != "sconosciuto")
                stati.Add(new StatoInBreve(
                    LivelloSaluteDisco == "ok" ? Loc.T("Disco OK", "Disk OK") : Loc.T("Salute del disco: {0}", "Disk health: {0}", SaluteDiscoValore.ToLowerInvariant()),
                    LivelloSaluteDisco == "ok" && DiskFreeGbText.Length > 0 && DiskTotalGbText.Length > 0 ? Loc.T("{0} liberi su {1}", "{0} free of {1}", DiskFreeGbText, DiskTotalGbText) : SaluteDiscoDettaglio,
                    "HardDrive20", LivelloSaluteDisco));

            // An empty string means there is nothing to show, so no backup entry is added.
            var riuscito = BackupRiuscitoQuando(_backupLetto ? _statoBackup : null, _backupNonOk, DateTime.Now);
            if (riuscito.Length > 0)
                stati.Add(new StatoInBreve(Loc.T("Backup OK", "Backup OK"), riuscito, "CloudCheckmark24", "ok"));

            // La tendenza solo se resta posto: se il punteggio va su o giù.
            if (TendenzaSiSa && _tendenza != null && stati.Count < 3)
                stati.Add(new StatoInBreve(
                    TendenzaSalute.MovimentoEPeriodo(_tendenza),
                    _tendenza.Verso switch
                    {
                        VersoTendenza.Sale => Loc.T("il punteggio sale", "the score is going up"),
                        VersoTendenza.Scende => Loc.T("il punteggio scende", "the score is going down"),
                        _ => Loc.T("il punteggio è stabile", "the score is steady")
                    },
                    TendenzaScende ? "ArrowTrendingDown24" : "ArrowTrending24", LivelloAndamento));

            // The observable list is cleared and refilled only when the new list differs, so bound
            // views do not reset on identical updates.
            if (!stati.SequenceEqual(StatiInBreve))
            {
                StatiInBreve.Clear();
                foreach (var stato in stati) StatiInBreve.Add(stato);
            }
        }

        /// <summary>L'ora dell'ultimo backup che è andato bene — ma solo se è servito davvero: se c'è da guardare qualcosa, il backup si vedrà fra ciò che manca.</summary>
        internal static string BackupRiuscitoQuando(StatoDelBackup s, bool daGuardare, DateTime adesso)
        {
            // Returns "" when there is no state, something needs attention, no backup was ever
            // done, the outcome is not "ok", or there is no successful time. The pattern both
            // null-checks and binds riuscito.
            if (s == null || daGuardare || s.MaiFatto || s.Esito != "ok" || s.UltimoRiuscito is not { } riuscito) return "";
            var giorni = s.GiorniDallUltimoRiuscito(adesso);
            var ora = riuscito.ToString(Loc.FormatoData("HH:mm"), Loc.CulturaDelleDate);
            // Example: 0 days gives "today at 14:05", 1 gives "yesterday at 14:05", and 2 or more
            // gives the count of days, joined with a non-breaking space.
            return giorni switch
            {
                1 => Loc.T("ieri alle {0}", "yesterday at {0}", ora),
                0 => Loc.T("oggi alle {0}", "today at {0}", ora),
                _ => Loc.T("{0}\u00A0giorni fa", "{0}\u00A0days ago", giorni),
            };
        }

        private void AggiornaLaTesseraDellaMemoria()
        {
            // An empty RamUsageText is taken as "no measurement yet", so the level becomes
            // "sconosciuto" instead of judging a default RamUsage.
            bool hoDelleMisure = RamUsageText.Length > 0;
            LivelloMemoria = hoDelleMisure ? LivelloDellaMemoria(RamUsage, _memoriaDelGiorno) : "sconosciuto";
            RamArcColor = ColoreDelLivello(LivelloMemoria);
            MemoriaNotaTessera = NotaDellaMemoria(RamUsage, _memoriaDelGiorno, RamDetailText);
            OnPropertyChanged(nameof(MemoriaCifra));
            OnPropertyChanged(nameof(MemoriaUnita));
        }

        /// <summary>
        /// A non-negative daily average wins over the current value. Example: now 63.4 and daily
        /// 58.6 give 59; daily -1 gives 63. Math.Round defaults to banker's rounding, so 62.5 gives
        /// 62.
        /// </summary>
        internal static double NumeroGrandeDellaMemoria(double adesso, double delGiorno)
            => Math.Round(delGiorno >= 0 ? delGiorno : adesso);

        /// <summary>Decide sul numero che si mostra, non sulla media intera.</summary>
        internal static string LivelloDellaMemoria(double adesso, double delGiorno)
            => Soglie.LivelloMemoria(NumeroGrandeDellaMemoria(adesso, delGiorno));

        /// <summary>Il numero grande non è mai «da fare».</summary>
        internal static string GiudizioDellaMemoria(double adesso, double delGiorno)
            => TesseraDellaMemoria(LivelloDellaMemoria(adesso, delGiorno));

        internal static string NotaDellaMemoria(double adesso, double delGiorno, string usata)
        {
            // Written as a negated >= so that NaN, for which every comparison is false, also
            // counts as "no daily average".
            if (!(delGiorno >= 0))
                return string.IsNullOrEmpty(usata) ? "" : usata + " " + Loc.T("in uso", "in use");

            // Example: now 71.2 against a daily 58.6 gives 71 vs 59, so the note adds "now 71%";
            // now 59.3 rounds to 59, equal, so only "today's average" is shown.
            bool diverso = Math.Round(adesso) != NumeroGrandeDellaMemoria(adesso, delGiorno);
            return diverso
                ? Loc.T("media di oggi, adesso\u00A0{0}%", "today's average, now\u00A0{0}%", Math.Round(adesso).ToString("0"))
                : Loc.T("media di oggi", "today's average");
        }

        /// <summary>La nota sotto il numero della memoria.</summary>
        public string MemoriaNotaTessera { get => _memoriaNotaTessera; private set => SetProperty(ref _memoriaNotaTessera, value); }

        /// <summary>Il disco da raccontare nella tessera: il peggiore già di suo, e quello di Windows se non ce n'è uno peggiore.</summary>
        internal static Models.DiskInfo DiscoDellaSalute(System.Collections.Generic.IEnumerable<Models.DiskInfo> dischi,
            Models.DiskInfo diWindows)
        {
            // Starts from the Windows disk. A disk with known health replaces the current one when
            // that is null or unknown, or when its Health is greater in the enum's numeric order.
            // Ties keep the earlier one, and a null sequence counts as empty.
            Models.DiskInfo peggiore = diWindows;
            foreach (var d in dischi ?? System.Linq.Enumerable.Empty<Models.DiskInfo>())
                if (d != null && d.Health != Models.DiskHealth.Unknown
                    && (peggiore == null || peggiore.Health == Models.DiskHealth.Unknown || d.Health > peggiore.Health))
                    peggiore = d;
            return peggiore;
        }

        private void AggiornaSaluteDelDisco(Models.DiskInfo disco)
        {
            // With unknown health the detail is just the name, or empty when there is no disk at
            // all.
            if (disco == null || disco.Health == Models.DiskHealth.Unknown)
            {
                LivelloSaluteDisco = "sconosciuto";
                SaluteDiscoValore  = "-";
                SaluteDiscoDettaglio = disco == null ? "" : disco.Name;
                return;
            }
            // Good maps to "ok" and Critical to "da-sistemare"; any other known health value maps
            // to "da-guardare".
            LivelloSaluteDisco = disco.Health switch
            {
                Models.DiskHealth.Good     => "ok",
                Models.DiskHealth.Critical => "da-sistemare",
                _                          => "da-guardare",
            };
            SaluteDiscoValore = disco.HealthStatus;
            SaluteDiscoDettaglio = disco.Name + " · " + disco.OrigineSalute;
        }

        private void AggiornaProtezione()
        {
            // Finché non ha finito, la tessera resta vuota: non «OK» quando la lettura è ancora sulla via.
            ProtezioneValore = !_protezioneFinita ? "" : !ProtezioneLetta ? "-" : ProtectionOk ? Loc.T("OK", "OK") : Loc.T("Spenta", "Off");
            var nome = string.IsNullOrWhiteSpace(_antivirusNome) ? Loc.T("Antivirus", "Antivirus") : _antivirusNome;
            ProtezioneDettaglio = DettaglioProtezione(nome);
            // The ordinal check and nome[8..] remove exactly the eight characters of "Windows ",
            // so a name "Windows X" becomes "X" while other names pass unchanged.
            ProtezioneDettaglioBreve = DettaglioProtezione(nome.StartsWith("Windows ", StringComparison.Ordinal) ? nome[8..] : nome);
            OnPropertyChanged(nameof(LivelloProtezione));
        }

        private string DettaglioProtezione(string nome)
        {
            if (!ProtezioneLetta) return "";
            if (!ProtectionOk) return Loc.T("nessun antivirus attivo", "no active antivirus");
            // _firewallAcceso has three states: true, false, and the discard arm, which catches
            // the unread case. False splits on whether _voceFirewall reports "ok", meaning another
            // program handles it.
            return _firewallAcceso switch
            {
                true  => Loc.T("{0} e firewall", "{0} and firewall", nome),
                false when _voceFirewall?.Livello == "ok" => Loc.T("{0}, firewall gestito da un altro programma", "{0}, firewall handled by another program", nome),
                false => Loc.T("{0}, firewall spento", "{0}, firewall off", nome),
                _     => Loc.T("{0}, firewall non letto", "{0}, firewall not read", nome),
            };
        }

        private async System.Threading.Tasks.Task LoadExtendedInfoAsync()
        {
            // The ceiling timer is armed before the read starts, so the time limit counts from the
            // beginning of the WMI call.
            try
            {
                // Se il WMI non risponde entro il tetto, la protezione si conta come arrivata.
                SegnaLettaDopoIlTetto("protezione", () => _protezioneFinita || _protezioneOltreIlTetto,
                    () => _protezioneOltreIlTetto = true);
                await System.Threading.Tasks.Task.Run(() =>
                {
                    // Dispatcher.Invoke below blocks this worker until the page has applied the
                    // results, so the await finishes only after ApplySystemInfo and the recount
                    // ran.
                    var info = Helpers.TempiDelleLetture.Misura("protezione: antivirus e sistema (WMI)", () => _sysInfo.GetSystemInfo());
                    FattiFirewall firewall = null;
                    // The firewall read fails on its own: a failure leaves firewall null and the
                    // system info is still applied.
                    try { firewall = Helpers.TempiDelleLetture.Misura("protezione: firewall", () => ProtezioneDiBase.LeggiFirewall(true)); }
                    catch { firewall = null; }   // netsh che non risponde non punisce: resta "non so"
                    Application.Current.Dispatcher.Invoke(() => { ApplySystemInfo(info, firewall); RicontaLeAltreCoseDaGuardare(); });
                });
                // Runs after the await, with the applied info in place, so the summary and cache
                // see the new protection state.
                UpdateSystemSummary();
                // Salva lo stato in cache, così alla prossima partenza la pagina si apre già piena.
                SaveCurrentStateToCache();
                LoadingStatus = "";
                LeggiLeCardSeServe();

                SegnaLettaDopoIlTetto("aggiornamenti di Windows", () => _aggiornamentiLetti,
                    () => _aggiornamentiLetti = true);

                // Gli aggiornamenti: prima il numero del diario, che costa poco, poi quello di Windows Update, sul suo thread.
                System.Threading.Tasks.Task.Run(() =>
                {
                    // -1 means "no value"; a diary number of zero or more is shown at once as a
                    // first figure.
                    int daDiario = -1;
                    try { daDiario = MisureDelGiorno.AggiornamentiOppureDiario(_diario.Load()); } catch { }
                    if (daDiario >= 0) Application.Current?.Dispatcher.Invoke(() => MostraAggiornamenti(daDiario));

                    int updates = -1;
                    try { updates = Helpers.TempiDelleLetture.Misura("aggiornamenti di Windows (Windows Update)", () => _sysInfo.CountPendingUpdates()); }
                    catch { updates = -1; }

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Il numero letto diventa la misura di oggi.
                        MisureDelGiorno.PubblicaAggiornamenti(updates);
                        // Setting the flag here makes a later ceiling callback return early
                        // without listing updates as missed.
                        _aggiornamentiLetti = true;
                        ParteArrivata("aggiornamenti di Windows");
                        FinitaLaLettura("aggiornamenti");
                        // A fresh count wins. If both reads failed, -1 is shown. If only the diary
                        // had a number, it stays on screen and the other items are recounted.
                        if (updates >= 0) MostraAggiornamenti(updates);
                        else if (daDiario < 0) MostraAggiornamenti(-1);
                        else RicontaLeAltreCoseDaGuardare();
                    });
                });
            }
            catch (Exception ex)
            {
                // Only the message is logged; the finally block still marks protection as
                // finished, so the page does not wait forever.
                Services.Log.Warn("dashboard", $"informazioni di sistema: {ex.Message}");
            }
            finally
            {
                FinitaLaLettura("protezione");
            }
        }

        /// <summary>Una lettura che non ha risposto in tempo si conta come arrivata,
        /// così la frase di coda nomina quello che davvero non ha visto.</summary>
        private void SegnaLettaDopoIlTetto(string nome, System.Func<bool> giaLetta, System.Action segna, TimeSpan? tetto = null)
        {
            // Without an explicit ceiling the shared TettoDellaLettura is used.
            var quanto = tetto ?? TettoDellaLettura;
            // The delay continues on the default scheduler and then hops to the dispatcher, so the
            // check and the marking run on the UI thread, where the read also sets its flag. If
            // Application.Current is null the callback simply does not run.
            System.Threading.Tasks.Task.Delay(quanto).ContinueWith(_ => Application.Current?.Dispatcher.InvokeAsync(() =>
            {
                // When the read already arrived, nothing is recorded, so a fast read never appears
                // as missed.
                if (giaLetta()) return;
                Helpers.TempiDelleLetture.OltreIlTetto(nome, quanto);
                // _partiScadute feeds FraseDelleLettureMancate in AggiornaStatoDelPc, which names
                // these parts in the closing sentence.
                _partiScadute.Add(nome);
                segna();
                AggiornaIlGiudizio();   // la vista dice «ho guardato» invece di «sto guardando»
                AggiornaLaRigaDiStato(); // e la riga di stato smette di «leggere» quello che non risponderà
            }), System.Threading.Tasks.TaskScheduler.Default);
        }
    }
}
