/*
 * Backs a WPF dashboard: it holds the bound CPU, RAM, disk, health, protection and backup values
 * and builds the list of things the user should look at. ListaCompleta takes a snapshot of the
 * update, restore-point, backup and protection flags and merges it with health tips, advice and
 * the diagnostic tiles. It then fills in each tile's short phrase and applies completed actions,
 * and ListaDivisa filters out ignored items. Tile counts come from DiagnosticViewModel through
 * AgganciaGuaiECure, ContaIGuai and ImpostaIGuai, and each update ends by republishing the board,
 * the status row and the verdict. Several setters do the same, so changing one value can refresh
 * several derived properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraleTra.Helpers;
using BraleTra.Models;
using BraleTra.Services;
using System.Management;

namespace BraleTra.ViewModels
{
	public partial class DashboardViewModel : ObservableObject, IDisposable
	{
		private readonly HardwareMonitorService _monitor;
		private readonly HealthScoreService _healthService;
		private readonly CleanupService _cleanupService;
		private readonly AppCleanupService _appCleanupService;
		private readonly BrowserCleanupService _browserCleanupService;
		private readonly StartupService _startupService;
		private readonly SystemInfoService _sysInfo;
		private readonly ScansioneRapidaService _scansione;
		private readonly OptimizeHistoryService _optimizeHistory;
		private readonly OptimizationService _optimizationService;
		private readonly BackupService _backupService;
		private readonly RestorePointService _restorePointService;
		private readonly DashboardCacheService _cache;
		private bool _optimizing;
		private readonly DispatcherTimer _timer;
		private bool _isReading;
		/// <summary>
		/// A value of -1 means the cleanable size has not been measured yet.
		/// MisureDelleAzioniDiAdesso turns any negative value into null, so later steps see
		/// "unknown" rather than zero bytes.
		/// </summary>
		private long _cleanableBytesCache = -1;
		private int _startupCountCache;
		private long _recuperabileTotaleCache = -1;
		private int _healthRefreshCounter;

		private double _cpuUsage;
		private double _ramUsage;
		private double _healthScore;
		private double _mainDiskUsagePercent;
		private bool _antivirusOk;
		private bool _bitlockerOk;
		private bool _hasPendingUpdates;
		private bool _hasBattery;

		private bool _allOk;

		private bool _protectionOk;

		private bool _protezioneLetta;

		private bool _backupOk;

		/// <summary>
		/// Always zero or more, because AltreCoseDaGuardare clamps negative input before storing
		/// it.
		/// </summary>
		private int _altreCoseDaGuardare;
		private bool _puntiDiRipristinoAZero;
		private bool _backupNonOk;
		private bool _backupFallito;
		private bool _puntiAPosto;

		private string _breveBackup = null;
		/// <summary>
		/// Set by ContaIGuai when the windows-update tile's diagnosis reports pending updates.
		/// ListaCompleta reads it to decide whether the panel reports updates itself.
		/// </summary>
		private bool _guaiAggiornamentiNellArea;

		/// <summary>
		/// These two counts and _guaiLetti are written only in ImpostaIGuai, which then raises the
		/// matching Guai* properties.
		/// </summary>
		private int _guaiDaSistemare;
		private int _guaiDaGuardare;
		private bool _guaiLetti;
		/// <summary>
		/// Holds the end callback returned by TempiDelleLetture.Comincia. ContaIGuai calls it each
		/// time the tiles are read and the diagnostics are no longer busy.
		/// </summary>
		private Action _fineDeiControlli;

		private readonly MeccanicoService _meccanico;

		private readonly HealthHistoryService _storicoSalute;

		private readonly DiarioService _diario;

		private bool _consigliInCorso;
		private DateTime _consigliQuandoUtc = DateTime.MinValue;

		private bool _consigliTuttoOk;
		private bool _voceChePesaCE;
		private bool _tendenzaSiSa;
		private bool _tendenzaScende;
		private int _giroTendenza;
		private bool _ricalcoloDopoCuraInCorso;
		private bool _ricalcoloDopoCuraDiNuovo;
		private bool _rileggiAncheIlResto;
		private LetturaCondivisa _letturaDelleCard;
		private bool _graficiInLettura;
		private bool _graficiDaRifare;
		private StoricoGrafici _ultimoStorico;
		private LetturaDisco _ultimoDisco;
		private DateTime _storicoLettoIl;
		private bool _evidenzeAgganciate;
		private Task _ricalcolo;
		private AsyncRelayCommand _aggiornaPunteggioCommand;
		private bool _staRicalcolando;
		private LetturaConTetto<SystemSnapshot> _letturaIstantanea;
		private LetturaConTetto<InventarioPulizia.FotografiaPulizia> _letturaPulizia;
		private LetturaConTetto<int> _letturaErroriSettimana;
		private LetturaConTetto<LetturaDellAvvio> _letturaAvvio;
		private bool _ricalcolaAncora;
		private bool _punteggioParziale;
		private HealthReport _ultimoCalcolo;
		private PercorsoDaFare _percorso;
		private bool _percorsoRimisura;
		private List<VoceSalute> _vociDelPunteggio;
		private int _puntiRecuperabili;
		private bool _extrasLetti;
		private bool _aggiornamentiLetti;
		private bool _consigliLetti;
		private bool _guaiPronti;
		private bool _misureAscoltate;
		private bool _riletturaInCoda;
		private DispatcherTimer _timerDelConto;

		private StatoDelBackup _statoBackup;
		private bool _backupLetto;
		private bool? _firewallAcceso;
		private VoceControllo _voceAntivirus;
		private VoceControllo _voceFirewall;
		private bool _protezioneFinita;
		private bool _contoPronto;
		private bool _punteggioNonRiuscito;
		private double _avanzamentoPercento;

		private HashSet<string> _areeConUnaCosa;

		private Tendenza _tendenza;

		private bool _protezioneOltreIlTetto;
		private VerdettoRipristino _verdettoPunti;

		private QuadroAccensione _accensioneLetta;

		internal bool LetturaInCorso => _isReading;

		/// <summary>
		/// Each access calls ThemeBrush again, so a theme resource is picked up once it exists, and
		/// the hex colour is used only when it does not.
		/// </summary>
		private static Brush AccentBrush => ThemeBrush("AppAccent", "#2F5FDA");
		private static Brush AmberBrush => ThemeBrush("AppAmber", "#B9791A");
		private static Brush RedBrush => ThemeBrush("AppRed", "#CF4238");
		private static Brush GreenBrush => ThemeBrush("AppGreen", "#12915C");
		private static Brush NeutralBrush => ThemeBrush("AppInk3", "#3A4256");

		/// <summary>
		/// Returns the SolidColorBrush found under resourceKey. If there is no Application, the
		/// resource is missing or not a SolidColorBrush, or the lookup throws, it builds a new
		/// frozen brush from fallbackHex instead.
		/// </summary>
		private static Brush ThemeBrush(string resourceKey, string fallbackHex)
		{
			try
			{
				if (Application.Current?.TryFindResource(resourceKey) is SolidColorBrush brush)
				{
					// Freeze makes the brush immutable and usable from other threads. It is called
					// only when CanFreeze allows it, and it freezes the shared resource instance
					// itself.
					if (brush.CanFreeze && !brush.IsFrozen) brush.Freeze();
					return brush;
				}
			}
			catch { }
			var fallback = new SolidColorBrush((Color)ColorConverter.ConvertFromString(fallbackHex));
			fallback.Freeze();
			return fallback;
		}

		public bool AllOk { get => _allOk; set => SetProperty(ref _allOk, value); }

		public string RiepilogoPunteggio { get => _riepilogoPunteggio; set => SetProperty(ref _riepilogoPunteggio, value); }

		public string StatusHeadline { get => _statusHeadline; set => SetProperty(ref _statusHeadline, value); }

		public string ProtectionText { get => _protectionText; set => SetProperty(ref _protectionText, value); }

		/// <summary>
		/// SetProperty returns true only on a real change, so the derived protection properties are
		/// refreshed only when the value actually flips.
		/// </summary>
		public bool ProtectionOk
		{
			get => _protectionOk;
			set
			{
				if (SetProperty(ref _protectionOk, value))
				{
					NotificaProtezione();
				}
			}
		}

		public bool ProtezioneLetta
		{
			get => _protezioneLetta;
			private set
			{
				if (SetProperty(ref _protezioneLetta, value))
				{
					NotificaProtezione();
				}
			}
		}

		/// <summary>
		/// Stays false until protection has been read, whatever LivelloProtezione holds.
		/// </summary>
		public bool ProtezioneAPosto => ProtezioneLetta && LivelloProtezione == "ok";

		/// <summary>
		/// A null _voceAntivirus yields a null level, which is not equal to "da-sistemare", so this
		/// stays false.
		/// </summary>
		public bool ProtezioneDaSistemare => ProtezioneLetta && _voceAntivirus?.Livello == "da-sistemare";

		/// <summary>
		/// ProtezioneAPosto and ProtezioneDaSistemare have no backing fields, so their change
		/// events must be raised here by hand before the status row and the verdict are rebuilt.
		/// </summary>
		private void NotificaProtezione()
		{
			OnPropertyChanged(nameof(ProtezioneAPosto));
			OnPropertyChanged(nameof(ProtezioneDaSistemare));
			AggiornaLaRigaDiStato();
			AggiornaIlGiudizio();
		}

		public string LastBackupShort { get => _lastBackupShort; set => SetProperty(ref _lastBackupShort, value); }

		public bool BackupOk { get => _backupOk; set => SetProperty(ref _backupOk, value); }

		public string OptimizationsText { get => _optimizationsText; set => SetProperty(ref _optimizationsText, value); }

		public string StartupCountText { get => _startupCountText; set => SetProperty(ref _startupCountText, value); }

		public string LogErrorsText { get => _logErrorsText; set => SetProperty(ref _logErrorsText, value); }

	/// <summary>
	/// Negative input is clamped to zero, so -2 is stored as 0.
	/// </summary>
	internal void AltreCoseDaGuardare(int quante)
	{
		_altreCoseDaGuardare = quante < 0 ? 0 : quante;
		AggiornaLaRigaDiStato();
		AggiornaIlGiudizio();
	}

	/// <summary>
	/// With no verdict, the count decides: (null, 3) gives true and (null, 0) gives false. When a
	/// verdict exists, punti is ignored and only a Stato of "ok" counts.
	/// </summary>
	internal static bool PuntiAPosto(VerdettoRipristino verdetto, int punti)
	{
		if (verdetto == null) return punti > 0;
		return verdetto.Stato == "ok";
	}

	/// <summary>
	/// Counts up to three flags. For example, pending updates plus a backup that is not fine gives
	/// 2.
	/// </summary>
	internal void RicontaLeAltreCoseDaGuardare()
	{
		int quante = 0;
		if (HasPendingUpdates) quante++;
		if (_puntiDiRipristinoAZero) quante++;
		if (_backupNonOk) quante++;
		AltreCoseDaGuardare(quante);
	}

	/// <summary>
	/// Rebuilds, filters and groups the whole list on every read.
	/// </summary>
	internal int CoseDaGuardare => ListaDelleCose().Count;

	internal List<CosaDaGuardare> ListaDelleCose()
		=> ListaDelleCoseConOrigine().Select(v => v.Cosa).ToList();

	internal List<(CosaDaGuardare Cosa, object Origine)> ListaDelleCoseConOrigine()
		=> ListaDivisa().Raggruppate;

	/// <summary>
	/// Filters the full list against the ignored items at the current local time and returns the
	/// grouped entries separately from the Cure list.
	/// </summary>
	internal (List<(CosaDaGuardare Cosa, object Origine)> Raggruppate, List<CosaDaGuardare> Cure) ListaDivisa()
		=> CoseIgnorate.Correnti.Filtra(ListaCompleta(), DateTime.Now);

	/// <summary>
	/// Copies the current flags and texts into a Pannello, composes it with tip warnings, advice
	/// and _guaiElenco, and then applies completed actions. As a side effect, each call overwrites
	/// _informazioni with the second part of that result.
	/// </summary>
	private List<(CosaDaGuardare Cosa, object Origine)> ListaCompleta()
	{
		// A failed backup is reported only through BackupFallito, so BackupDaGuardare and
		// BackupFallito are never both true. VarianteBackup is worked out from _statoBackup at the
		// current time.
		var pannello = new ContoDelleCose.Pannello
		{
			AggiornamentiInAttesa = HasPendingUpdates,
			FraseAggiornamenti = PendingUpdatesText,
			PuntiDiRipristinoAZero = _puntiDiRipristinoAZero,
			FrasePunti = _frasePunti,
			BackupDaGuardare = _backupNonOk && !_backupFallito,
			BackupFallito = _backupFallito,
			FraseBackup = _fraseBackup,
			BreveBackup = _breveBackup,
			VarianteBackup = ContoDelleCose.VarianteDelBackup(_statoBackup, DateTime.Now),
			BreveAggiornamenti = _aggiornamentiMostrati > 0 ? TestiVitali.BreveAggiornamenti() : null,
			ProtezioneSpenta = ProtezioneDaSistemare
		};
		// Il guaio che ha DETTO che sono aggiornamenti va su
		// "Vanno tenuti d'occhio".
		if (_guaiAggiornamentiNellArea)
		{
			pannello.AggiornamentiInAttesa = false;
		}
		List<(CosaDaGuardare Cosa, object Origine)> voci = ContoDelleCose.ComponiConLeChiavi(
			ContoDelleCose.AvvisiDelConto(HealthTips), Consigli, pannello, _guaiElenco);
		// Diagnostic items carry an Id of the form "guai:<tile key>". Substring(5) removes that
		// five-character prefix, so "guai:windows-update" looks up "windows-update". A blank
		// phrase keeps the existing Breve, and the record copy is written back at the same index
		// with its origin.
		for (int i = 0; i < voci.Count; i++)
		{
			var v = voci[i].Cosa;
			if (v.Fonte == "guai" && v.Id != null
				&& v.Id.StartsWith("guai:", StringComparison.Ordinal)
				&& _frasiDeiGuai.TryGetValue(v.Id.Substring(5), out var frase)
				&& !string.IsNullOrWhiteSpace(frase))
			{
				voci[i] = (v with { Breve = frase }, voci[i].Origine);
			}
		}
		// Item1 is the list returned to callers. Item2 is kept in _informazioni.
		var miei = AzioniFatte.Correnti.Applica(voci, MisureDelleAzioniDiAdesso(), ContoCompleto);
		_informazioni = miei.Item2;
		return miei.Item1;
	}

	/// <summary>
	/// Each measurement is taken on its own, and a failure leaves only that value null. Negative
	/// free space, a virtual-disk size of zero or less, and a negative cleanable cache all become
	/// null.
	/// </summary>
	internal MisureDelleAzioni MisureDelleAzioniDiAdesso()
	{
		long? libero = null;
		try { var d = SpazioDisco.DiWindows(); if (d != null) { long l = d.LiberiByte; if (l >= 0) libero = l; } } catch { }
		long? virtuale = null;
		try { long v = MeccanicoService.DischiVirtualiByteSenzaAspettare(); if (v > 0) virtuale = v; } catch { }
		return new MisureDelleAzioni { ByteDaPulire = _cleanableBytesCache < 0 ? (long?)null : _cleanableBytesCache, ByteLiberi = libero, VirtualiByte = virtuale };
	}

	/// <summary>
	/// Rebuilds the divided list on every read. Use QualcosaDaSistemareFra when a divided list is
	/// already at hand.
	/// </summary>
	internal bool QualcosaDaSistemare { get => QualcosaDaSistemareFra(ListaDivisa()); }

	/// <summary>Lo stesso verdetto, su una divisa già fatta.</summary>
	internal bool QualcosaDaSistemareFra((List<(CosaDaGuardare Cosa, object Origine)> Raggruppate, List<CosaDaGuardare> Cure) divisa)
	{
		// Only the grouped entries count; items in Cure never make this true.
		return divisa.Raggruppate.Any(v => v.Cosa.DaSistemare);
	}

	/// <summary>Quanti guai rossi restano.</summary>
	public int GuaiDaSistemare => _guaiDaSistemare;

	/// <summary>Quanti guai arancioni restano, tenuti d'occhio.</summary>
	public int GuaiDaGuardare => _guaiDaGuardare;

	/// <summary>
	/// False until at least one tile has been read, even if counts were stored earlier.
	/// </summary>
	public bool GuaiDaMostrare => _guaiLetti && _guaiDaSistemare + _guaiDaGuardare > 0;
	public bool GuaiRossi => _guaiDaSistemare > 0;

	public string GuaiTesto => TestiVitali.RigaDeiGuai(_guaiDaSistemare, _guaiDaGuardare);

	/// <summary>
	/// Under automated tests, or when no DiagnosticViewModel can be resolved, it marks the checks
	/// ready at once so nothing waits for them. Otherwise it starts timing and sets a deadline of
	/// TettoDeiControlli that forces readiness. It subscribes to the diagnostics and counts once
	/// right away, because the tiles may already be read. Any exception is swallowed.
	/// </summary>
	private void AgganciaGuaiECure()
	{
		if (Services.Recupero.AccessoAiDischi.SottoProveAutomatiche)
		{
			_guaiPronti = true;
			return;
		}
		try
		{
			var diag = App.Services?.GetService(typeof(DiagnosticViewModel)) as DiagnosticViewModel;
			if (diag == null)
			{
				_guaiPronti = true;
				return;
			}
			_fineDeiControlli = TempiDelleLetture.Comincia("controlli di Problemi e soluzioni");
			SegnaLettaDopoIlTetto("controlli di Problemi e soluzioni", () => _guaiPronti, () => _guaiPronti = true, TettoDeiControlli);
			diag.PropertyChanged += (_, e) =>
			{
				// Only these two properties trigger a recount; all other change events are
				// ignored.
				if (e.PropertyName == "RiepilogoGuai" || e.PropertyName == "IsBusy")
				{
					ContaIGuai(diag);
				}
			};
			ContaIGuai(diag);
		}
		catch { }
	}

	/// <summary>
	/// Skips tiles that are unread or not present, but any read tile sets letti. Only DaContare
	/// tiles are counted, as red when DaSistemare and as amber otherwise. For example, three read
	/// tiles where one needs fixing, one does not, and one is not counted give 1 and 1, with two
	/// entries in the list.
	/// </summary>
	internal void ContaIGuai(DiagnosticViewModel diag)
	{
		int daSistemare = 0;
		int daGuardare = 0;
		bool letti = false;
		var elenco = new List<(string, bool, string)>();
		var frasi = new Dictionary<string, string>();
		bool aggiornamentiNellArea = false;
		foreach (var tessera in diag.Quadro)
		{
			if (!tessera.Vista.Letta || tessera.Vista.NonPresente) continue;
			letti = true;
			if (!tessera.Vista.DaContare) continue;
			if (tessera.Vista.DaSistemare)
			{
				daSistemare++;
				elenco.Add((tessera.Titolo, true, tessera.Chiave));
			}
			else
			{
				daGuardare++;
				elenco.Add((tessera.Titolo, false, tessera.Chiave));
			}
			// If two tiles share a Chiave, the later phrase wins.
			frasi[tessera.Chiave] = tessera.Vista.FraseBreve;
			if (tessera.Chiave == "windows-update" && (tessera.Vista.Diagnosi?.Ha("aggiornamenti-in-attesa") ?? false))
			{
				aggiornamentiNellArea = true;
			}
		}
		// The existing dictionary is cleared and refilled, not replaced, so every holder of
		// _frasiDeiGuai sees the new phrases.
		_frasiDeiGuai.Clear();
		foreach (var voce in frasi)
		{
			_frasiDeiGuai[voce.Key] = voce.Value;
		}
		_guaiAggiornamentiNellArea = aggiornamentiNellArea;
		_guaiElenco = elenco;
		// The read is marked complete only once at least one tile is read and the diagnostics are
		// idle. A later matching call reports arrival and runs the end callback again.
		if (letti && !diag.IsBusy)
		{
			_guaiPronti = true;
			ParteArrivata("controlli di Problemi e soluzioni");
			_fineDeiControlli?.Invoke();
		}
		// Runs even when the read is not complete, so partial counts still reach the dashboard.
		ImpostaIGuai(daSistemare, daGuardare, letti);
	}

	/// <summary>
	/// Expects _guaiElenco to be non-null. If its size does not match the counts, it is replaced
	/// with generic localized entries keyed "prova-N". For example, (2, 1) gives prova-0 and
	/// prova-1 as red and prova-2 as amber.
	/// </summary>
	internal void ImpostaIGuai(int daSistemare, int daGuardare, bool letti)
	{
		_guaiDaSistemare = daSistemare;
		_guaiDaGuardare = daGuardare;
		_guaiLetti = letti;
		if (_guaiElenco.Count != daSistemare + daGuardare)
		{
			var elenco = new List<(string, bool, string)>();
			for (int i = 0; i < daSistemare; i++)
				elenco.Add((Loc.T("una cosa da sistemare", "one thing to fix"), true, "prova-" + i));
			for (int i = 0; i < daGuardare; i++)
				elenco.Add((Loc.T("una cosa da controllare", "one thing to check"), false, "prova-" + (daSistemare + i)));
			_guaiElenco = elenco;
		}
		// The counts and the list are stored before publishing and raising events, so every
		// listener reads the new values.
		PubblicaIlQuadro();
		OnPropertyChanged(nameof(GuaiDaSistemare));
		OnPropertyChanged(nameof(GuaiDaGuardare));
		OnPropertyChanged(nameof(GuaiDaMostrare));
		OnPropertyChanged(nameof(GuaiTesto));
		OnPropertyChanged(nameof(GuaiRossi));
		AggiornaLaRigaDiStato();
		AggiornaIlGiudizio();
	}

	/// <summary>
	/// Returns without doing anything while _giudizioSenzaCoda is null or empty. Otherwise it
	/// republishes the board and then rewrites the rating and the headline from SaluteCorrente.
	/// </summary>
	internal void AggiornaIlGiudizio()
	{
		if (string.IsNullOrEmpty(_giudizioSenzaCoda)) return;
		PubblicaIlQuadro();
		HealthRating = SaluteCorrente.FraseCompleta(true);
		StatusHeadline = SaluteCorrente.Titolo();
	}

	/// <summary>
	/// Pushes SaluteCorrente.Punteggio to the shell. If App.Services or IShellService is missing,
	/// the push is skipped without error.
	/// </summary>
	internal void AggiornaLaRigaDiStato()
	{
		PubblicaIlQuadro();
		(App.Services?.GetService(typeof(IShellService)) as IShellService)?.SetSystemStatus(SaluteCorrente.Punteggio);
	}

	public string RestorePointsText { get => _restorePointsText; set => SetProperty(ref _restorePointsText, value); }

	/// <summary>
	/// A real change refreshes the vital figures and the short states. The time charts are
	/// refreshed too, except under automated tests.
	/// </summary>
	public string DiskFreeGbText
	{
		get => _diskFreeGbText;
		set
		{
			if (SetProperty(ref _diskFreeGbText, value))
			{
				NotificaCifreVitali();
				AggiornaStatiInBreve();
				if (!Services.Recupero.AccessoAiDischi.SottoProveAutomatiche)
				{
					AggiornaGraficiNelTempo();
				}
			}
		}
	}

	public IRelayCommand OptimizeCommand { get; }

	public string CpuName { get => _cpuName; set => SetProperty(ref _cpuName, value); }

	public string CpuCores { get => _cpuCores; set => SetProperty(ref _cpuCores, value); }

	public double CpuUsage { get => _cpuUsage; set => SetProperty(ref _cpuUsage, value); }

	public string CpuUsageText { get => _cpuUsageText; set => SetProperty(ref _cpuUsageText, value); }

	public string CpuTempText { get => _cpuTempText; set => SetProperty(ref _cpuTempText, value); }

	public string CpuClockText { get => _cpuClockText; set => SetProperty(ref _cpuClockText, value); }

	public double RamUsage { get => _ramUsage; set => SetProperty(ref _ramUsage, value); }

	public string RamUsageText
	{
		get => _ramUsageText;
		set
		{
			if (SetProperty(ref _ramUsageText, value))
			{
				NotificaCifreVitali();
			}
		}
	}

	public string RamDetailText { get => _ramDetailText; set => SetProperty(ref _ramDetailText, value); }

	public double HealthScore { get => _healthScore; set => SetProperty(ref _healthScore, value); }

	/// <summary>
	/// Only a changed score text refreshes the dependent states.
	/// </summary>
	public string HealthScoreText
	{
		get => _healthScoreText;
		set
		{
			if (SetProperty(ref _healthScoreText, value))
			{
				NotificaGliStati();
			}
		}
	}

	public string HealthRating { get => _healthRating; set => SetProperty(ref _healthRating, value); }

	public Brush HealthColor { get => _healthColor; set => SetProperty(ref _healthColor, value); }

	public string LastUpdate { get => _lastUpdate; set => SetProperty(ref _lastUpdate, value); }

	public string StatUptime { get => _statUptime; set => SetProperty(ref _statUptime, value); }

	public string StatFreeSpace
	{
		get => _statFreeSpace;
		set
		{
			if (SetProperty(ref _statFreeSpace, value))
			{
				NotificaCifreVitali();
			}
		}
	}

	public double MainDiskUsagePercent { get => _mainDiskUsagePercent; set => SetProperty(ref _mainDiskUsagePercent, value); }

	/// <summary>
	/// Reads DiskTotalGbText.Length without a null check, so it needs a non-null string. An empty
	/// total gives an empty label.
	/// </summary>
	public string MainDiskSizeText => DiskTotalGbText.Length <= 0
		? ""
		: Loc.T("liberi su {0}", "free of {0}", new object[] { DiskTotalGbText });

	/// <summary>
	/// MainDiskSizeText is computed from this value, so its change event is raised here.
	/// </summary>
	public string DiskTotalGbText
	{
		get => _diskTotalGbText;
		set
		{
			if (SetProperty(ref _diskTotalGbText, value))
			{
				OnPropertyChanged(nameof(MainDiskSizeText));
				AggiornaStatiInBreve();
			}
		}
	}

	public string StatCleanable { get => _statCleanable; set => SetProperty(ref _statCleanable, value); }

	public Brush CpuArcColor { get => _cpuArcColor; set => SetProperty(ref _cpuArcColor, value); }

	public Brush RamArcColor { get => _ramArcColor; set => SetProperty(ref _ramArcColor, value); }

	public Brush MainDiskArcColor { get => _mainDiskArcColor; set => SetProperty(ref _mainDiskArcColor, value); }

	public string MainDiskLabel { get => _mainDiskLabel; set => SetProperty(ref _mainDiskLabel, value); }

	public string DiskCardTitle { get => _diskCardTitle; set => SetProperty(ref _diskCardTitle, value); }

	public Brush OptimizationsBrush { get => _optimizationsBrush; set => SetProperty(ref _optimizationsBrush, value); }

	public Brush AvvioBrush { get => _avvioBrush; set => SetProperty(ref _avvioBrush, value); }

	public Brush LogErrorsBrush { get => _logErrorsBrush; set => SetProperty(ref _logErrorsBrush, value); }

	public Brush RestorePointsBrush { get => _restorePointsBrush; set => SetProperty(ref _restorePointsBrush, value); }

	public Brush PendingUpdatesBrush { get => _pendingUpdatesBrush; set => SetProperty(ref _pendingUpdatesBrush, value); }

	public Brush BackupBrush { get => _backupBrush; set => SetProperty(ref _backupBrush, value); }

	public string SystemSummary { get => _systemSummary; set => SetProperty(ref _systemSummary, value); }

	public string CpuTempLabel { get => _cpuTempLabel; set => SetProperty(ref _cpuTempLabel, value); }

	public string CpuCoreThread { get => _cpuCoreThread; set => SetProperty(ref _cpuCoreThread, value); }

	public string CpuFreqCurrent { get => _cpuFreqCurrent; set => SetProperty(ref _cpuFreqCurrent, value); }

	public string GpuName { get => _gpuName; set => SetProperty(ref _gpuName, value); }

	public string WinVersion { get => _winVersion; set => SetProperty(ref _winVersion, value); }

	public string LastBootText { get => _lastBootText; set => SetProperty(ref _lastBootText, value); }

	public string AntivirusText { get => _antivirusText; set => SetProperty(ref _antivirusText, value); }

	public bool AntivirusOk { get => _antivirusOk; set => SetProperty(ref _antivirusOk, value); }

	public string BitlockerText { get => _bitlockerText; set => SetProperty(ref _bitlockerText, value); }

	public bool BitlockerOk { get => _bitlockerOk; set => SetProperty(ref _bitlockerOk, value); }

	public string PendingUpdatesText { get => _pendingUpdatesText; set => SetProperty(ref _pendingUpdatesText, value); }

	/// <summary>
	/// Setting this does not recount anything by itself. RicontaLeAltreCoseDaGuardare and
	/// ListaCompleta read it only when they run.
	/// </summary>
	public bool HasPendingUpdates { get => _hasPendingUpdates; set => SetProperty(ref _hasPendingUpdates, value); }

	public string PowerType { get => _powerType; set => SetProperty(ref _powerType, value); }

	public string MonitorsText { get => _monitorsText; set => SetProperty(ref _monitorsText, value); }

	public string AudioDevice { get => _audioDevice; set => SetProperty(ref _audioDevice, value); }

	public bool HasBattery { get => _hasBattery; set => SetProperty(ref _hasBattery, value); }

	public string BatteryStatus { get => _batteryStatus; set => SetProperty(ref _batteryStatus, value); }

	public string LoadingStatus { get => _loadingStatus; set => SetProperty(ref _loadingStatus, value); }

	public bool IsFirstLoad { get => _isFirstLoad; set => SetProperty(ref _isFirstLoad, value); }
	}
}
