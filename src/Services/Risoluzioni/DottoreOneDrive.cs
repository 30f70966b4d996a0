/*
 * Diagnoses OneDrive on Windows and repairs two cases: a blocking machine policy and a closed
 * client. DottoreOneDrive.Rileva asks an IMondoOneDrive for a FattiOneDrive snapshot, then the
 * static Valuta turns those facts into signals, an overall severity, a suggested repair and an
 * explanation. Avvia and TogliBlocco act through the same interface and read the state again to
 * confirm the result. TogliBlocco stores the previous policy value in a RegistroCure entry, and
 * Annulla, registered by CollegaAnnulla under RipristinoCriterio, writes that value back.
 * MondoOneDriveVero reads the registry, the file system and the process list, while
 * MondoOneDriveVuoto answers as if OneDrive were absent.
 */
namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Cosa risulta di OneDrive: l'eseguibile, gli account nel ramo dell'utente della sessione, il
/// criterio di blocco nel computer, le chiavi User Shell Folders per i percorsi veri, e Process per
/// chi gira. Solo chiavi di questo computer: la disattivazione per gruppo in cloud non la vede
/// nessuno, e non mentiamo.
/// </summary>
public sealed class FattiOneDrive
{
	/// <summary>Installato = c'è OneDrive.exe in uno dei posti dove si installa.</summary>
	public bool Installato { get; set; }

	/// <summary>
	/// True when at least one subkey under the user's OneDrive Accounts key has a non-empty
	/// UserFolder. When this is false and no policy block is set, Valuta reports OneDrive as not in
	/// use.
	/// </summary>
	public bool Account { get; set; }

	/// <summary>
	/// The first UserFolder found, or empty. Only this folder is scanned for conflicts and
	/// online-only files.
	/// </summary>
	public string Cartella { get; set; } = "";

	/// <summary>
	/// Whether any process named OneDrive existed at the moment the facts were read.
	/// </summary>
	public bool InEsecuzione { get; set; }

	/// <summary>
	/// True only when the machine policy value reads exactly 1. Any other value, or no value,
	/// counts as not blocked.
	/// </summary>
	public bool BloccatoDaCriterio { get; set; }

	/// <summary>Il criterio di blocco c'è nel computer (Editor Criteri di gruppo locali), non venuto
	/// dall'organizzazione: i due fatti restano separati, è quello che decide chi può toglierlo.</summary>
	public bool BloccoNeiCriteriLocali { get; set; }

	/// <summary>Se il computer è di un'organizzazione (o non si è potuto leggere): su un computer di
	/// nessuno il criterio di blocco lo si toglie, in un'organizzazione lo decide chi lo gestisce.</summary>
	public bool? InDominio { get; set; }

	/// <summary>
	/// Holds one entry for each shell folder whose registry path expands to a non-empty string, so
	/// the list can hold fewer than three entries.
	/// </summary>
	public System.Collections.Generic.List<CartellaUtente> Cartelle { get; set; } = new();

	/// <summary>File in conflitto già rilevati (OneDrive li chiama così quando lo stesso file cambia
	/// in due posti e lascia tutte e due le copie con il nome del computer in mezzo), con il percorso.</summary>
	public System.Collections.Generic.List<string> Conflitti { get; set; } = new();

	/// <summary>Quanti file stanno solo online (media a chiamata: non occupano spazio e non si
	/// aprono senza internet). -1 se non si è potuto guardare.</summary>
	public int SoloOnline { get; set; } = -1;

	/// <summary>
	/// Rileva sets this to false when reading throws or returns null. Valuta then stops after
	/// setting only an explanation.
	/// </summary>
	public bool Letti { get; set; } = true;
}

/// <summary>Una delle cartelle che l'organizzazione può portare su OneDrive, e il conto dei file
/// dentro a tutte e due i punti, per non dire "sono spariti" quando stanno di là.</summary>
public sealed class CartellaUtente
{
	/// <summary>Desktop, Documenti, Immagini: il nome da mostrare.</summary>
	public string Nome { get; set; } = "";

	/// <summary>
	/// The User Shell Folders value after environment variables are expanded with the session
	/// user's variables.
	/// </summary>
	public string Percorso { get; set; } = "";

	/// <summary>Se il percorso segnato è sotto la cartella di OneDrive.</summary>
	public bool InOneDrive { get; set; }

	/// <summary>Elementi nominalmente lì: -1 se non si è potuto guardare.</summary>
	public int Elementi { get; set; } = -1;

	/// <summary>La cartella nel profilo dell'utente (Desktop, Documents, Pictures): dove il file
	/// c'era prima dello spostamento.</summary>
	public string PercorsoLocale { get; set; } = "";

	/// <summary>
	/// The count of visible entries in PercorsoLocale. It is 0 when PercorsoLocale equals Percorso
	/// and -1 when the folder can't be read. Only a value above 0 makes Valuta report the files as
	/// being in two places.
	/// </summary>
	public int ElementiLocale { get; set; } = -1;
}

/// <summary>
/// Carries the facts it was built from, so TogliBlocco can check InDominio on a fresh reading.
/// </summary>
public sealed class DiagnosiOneDrive : DiagnosiGuaio
{
	public FattiOneDrive Fatti { get; set; } = new();
}

/// <summary>
/// Due guai, in ordine: OneDrive bloccato da un criterio (la riparazione lo toglie, con l'annullo,
/// solo su un computer che non è di un'organizzazione) e OneDrive chiuso (la riparazione lo avvia).
/// Il resto è solo diagnosi: cartelle dentro OneDrive o in due posti, conflitti, file solo online.
/// Onesta: "tolto il blocco" è quello che c'è scritto nel Registro, e i file restano dove sono.
/// </summary>
public sealed class DottoreOneDrive
{
	/// <summary>
	/// The key that CollegaAnnulla uses to register the undo handler, and the Ripristino value
	/// written into the recorded entry. Annulla refuses any entry that carries a different value.
	/// </summary>
	public const string RipristinoCriterio = "onedrive-criterio";

	private readonly IMondoOneDrive _mondo;
	/// <summary>
	/// This field is not readonly because CollegaAnnulla fills it later when the constructor
	/// received null.
	/// </summary>
	private RegistroCure _registro;

	public DottoreOneDrive(IMondoOneDrive mondo, RegistroCure registro)
	{
		_mondo = mondo;
		_registro = registro;
	}

	/// <summary>
	/// Set by Finisci to the last result of Avvia or TogliBlocco. This includes results that were
	/// not started or that failed.
	/// </summary>
	public EsitoRiparazioneGuaio? UltimaRiparazione { get; private set; }

	/// <summary>
	/// Takes the registry from cure only when none was given to the constructor. It then registers
	/// Annulla under RipristinoCriterio, replacing any handler already stored under that key.
	/// </summary>
	public void CollegaAnnulla(CuraServizi cure)
	{
		if (_registro == null)
			_registro = cure.Registro;
		cure.Annullatori[RipristinoCriterio] = Annulla;
	}

	public DiagnosiOneDrive Rileva()
	{
		FattiOneDrive fatti;
		try
		{
			// A null result or any exception becomes facts with Letti false, so Valuta always
			// receives an object.
			fatti = _mondo.Leggi() ?? new FattiOneDrive { Letti = false };
		}
		catch (System.Exception eccezione)
		{
			Log.Warn("dottore-onedrive", eccezione.Message);
			fatti = new FattiOneDrive { Letti = false };
		}

		return Valuta(fatti);
	}

	/// <summary>Il nome del computer sta subito prima della estensione, nel trattino: "Relazione-MIOPC-1.docx",
	/// "Relazione-MIOPC.docx", o senza estensione.</summary>
	public static bool EConflitto(string nomeFile, string computer)
	{
		// Worked example with computer "MIOPC" and file "Relazione-MIOPC-1.docx". The root is
		// "Relazione-MIOPC-1", the marker "-MIOPC" is found at index 9, and the remainder is "-1",
		// so the result is true. For "Relazione-MIOPC.docx" the remainder is empty, which is also
		// true.
		if (string.IsNullOrWhiteSpace(nomeFile) || string.IsNullOrWhiteSpace(computer))
			return false;

		var radice = System.IO.Path.GetFileNameWithoutExtension(nomeFile);
		var marcatore = "-" + computer.Trim();
		// The last match is used, and the match ignores case. An earlier occurrence of the
		// computer name inside the original file name therefore does not matter.
		var punto = radice.LastIndexOf(marcatore, System.StringComparison.OrdinalIgnoreCase);
		// A value of -1 means the marker was not found. A value of 0 means the marker is at the
		// very start, with no original name before it; both cases return false.
		if (punto <= 0)
			return false;

		var resto = radice.Substring(punto + marcatore.Length);
		if (resto.Length == 0)
			return true;
		// The remainder must be "-" followed only by digits. "-12" passes, while "-" (too short)
		// and "-1a" fail.
		return resto.Length >= 2 && resto[0] == '-' && System.Linq.Enumerable.All(System.Linq.Enumerable.Skip(resto, 1), char.IsDigit);
	}

	public static DiagnosiOneDrive Valuta(FattiOneDrive f)
	{
		var diagnosi = new DiagnosiOneDrive { Fatti = f, Letta = f.Letti };
		if (!f.Letti)
		{
			diagnosi.Spiegazione = BraleTra.Helpers.Loc.T("OneDrive non si è potuto leggere.", "OneDrive couldn't be read.");
			return diagnosi;
		}

		// A blocked machine is always diagnosed, even with no executable and no account.
		// Otherwise, a missing executable or a missing account ends the diagnosis here as
		// NonPresente.
		if (!f.BloccatoDaCriterio && (!f.Installato || !f.Account))
		{
			diagnosi.NonPresente = true;
			diagnosi.Spiegazione = BraleTra.Helpers.Loc.T("OneDrive non è usato su questo computer.", "OneDrive isn't used on this computer.");
			return diagnosi;
		}

		var segnali = diagnosi.Segnali;
		// A null InDominio counts as an organization. An unknown membership therefore gets no
		// repair, and a block found on it gets severity Nessuna.
		var inOrganizzazione = f.InDominio != false;
		// Because the next branch is an else if, a blocked OneDrive is never also reported as
		// closed.
		if (f.BloccatoDaCriterio)
		{
			segnali.Add(new SegnaleGuaio
			{
				Codice = "bloccato",
				Gravita = inOrganizzazione ? GravitaGuaio.Nessuna : GravitaGuaio.Critica,
				Titolo = BraleTra.Helpers.Loc.T("OneDrive è bloccato da un'impostazione di Windows", "OneDrive is blocked by a Windows setting"),
				Dettaglio = !inOrganizzazione && f.BloccoNeiCriteriLocali
					? BraleTra.Helpers.Loc.T("È il criterio “Impedisci l'utilizzo di OneDrive”, impostato con l'Editor Criteri di gruppo locali: si toglie da lì (Configurazione computer, Modelli amministrativi, Componenti di Windows, OneDrive), altrimenti Windows lo rimette dopo poco. Finché c'è, i file non si sincronizzano.", "It's the “Prevent the usage of OneDrive” policy, set with the Local Group Policy Editor: it's removed from there (Computer Configuration, Administrative Templates, Windows Components, OneDrive), otherwise Windows puts it back shortly. While it's there, files don't sync.")
					: inOrganizzazione
						? BraleTra.Helpers.Loc.T("È il criterio “Impedisci l'utilizzo di OneDrive”. Su un computer di un'organizzazione lo decide chi lo gestisce: BraleTra non lo tocca.", "It's the “Prevent the usage of OneDrive” policy. On an organization's computer it is decided by whoever manages it: BraleTra doesn't touch it.")
						: BraleTra.Helpers.Loc.T("È il criterio “Impedisci l'utilizzo di OneDrive”, lasciato di solito da un programma di “ottimizzazione”: finché c'è, OneDrive non parte e i file non si sincronizzano. La riparazione lo toglie e avvia OneDrive; il valore di prima resta in “Cosa è cambiato”.", "It's the “Prevent the usage of OneDrive” policy, usually left by an “optimization” program: while it's there, OneDrive doesn't start and files don't sync. The repair removes it and starts OneDrive; the previous value stays in “What changed”.")
			});
			// A repair is offered only off-domain and when the policy is not among the local group
			// policies. Example: InDominio false and BloccoNeiCriteriLocali false give severity
			// Critica and the repair onedrive.sblocca. If the local flag is true, the detail
			// points to the policy editor instead.
			if (!inOrganizzazione && !f.BloccoNeiCriteriLocali)
			{
				diagnosi.CuraConsigliata = "onedrive.sblocca";
				diagnosi.EtichettaCura = BraleTra.Helpers.Loc.T("Togli il blocco di OneDrive", "Remove the OneDrive block");
			}
		}
		else if (!f.InEsecuzione)
		{
			segnali.Add(new SegnaleGuaio
			{
				Codice = "chiuso",
				Gravita = GravitaGuaio.DaGuardare,
				Titolo = BraleTra.Helpers.Loc.T("OneDrive è chiuso: i file non si sincronizzano", "OneDrive is closed: files aren't syncing"),
				Dettaglio = BraleTra.Helpers.Loc.T("Quello che cambi sul computer non va nel cloud, e viceversa, finché OneDrive non riparte.", "What you change on the computer doesn't go to the cloud, and vice versa, until OneDrive starts again.")
			});
			diagnosi.CuraConsigliata = "onedrive.avvia";
			diagnosi.EtichettaCura = BraleTra.Helpers.Loc.T("Avvia OneDrive", "Start OneDrive");
		}

		// Le cartelle dell'utente dentro OneDrive: il percorso segnato è dentro la cartella della
		// sincronizzazione. Con file rimasti anche nella cartella di prima, stanno in due posti.
		foreach (var cartella in System.Linq.Enumerable.Where(f.Cartelle, x => x.InOneDrive))
		{
			// An unreadable local folder (-1) never counts as a second place. The signal code
			// carries the folder name, for example "due-cartelle:Desktop" or
			// "in-onedrive:Desktop", so each folder gets its own code.
			var dueCartelle = cartella.ElementiLocale > 0 && !System.StringComparer.OrdinalIgnoreCase.Equals(cartella.PercorsoLocale, cartella.Percorso);
			segnali.Add(new SegnaleGuaio
			{
				Codice = (dueCartelle ? "due-cartelle:" : "in-onedrive:") + cartella.Nome,
				Gravita = dueCartelle ? GravitaGuaio.DaGuardare : GravitaGuaio.Nessuna,
				Titolo = dueCartelle
					? BraleTra.Helpers.Loc.T("I file di {0} stanno in due posti", "The files of {0} are in two places", cartella.Nome)
					: BraleTra.Helpers.Loc.T("{0} sta dentro OneDrive", "{0} is inside OneDrive", cartella.Nome),
				Dettaglio = (cartella.Elementi >= 0 ? BraleTra.Helpers.Loc.N(cartella.Elementi, "Quello che usi adesso è {1} (un elemento).", "Quello che usi adesso è {1} ({0} elementi).", "The one you use now is {1} (one item).", "The one you use now is {1} ({0} items).", cartella.Percorso) : BraleTra.Helpers.Loc.T("Quello che usi adesso è {0}.", "The one you use now is {0}.", cartella.Percorso))
					+ (dueCartelle
						? " " + BraleTra.Helpers.Loc.N(cartella.ElementiLocale, "Nella cartella di prima, {1}, è rimasto un elemento: non è sparito, sta lì.", "Nella cartella di prima, {1}, sono rimasti {0} elementi: non sono spariti, stanno lì.", "In the previous folder, {1}, one item is left: it isn't gone, it's there.", "In the previous folder, {1}, {0} items are left: they aren't gone, they are there.", cartella.PercorsoLocale) + " " + BraleTra.Helpers.Loc.T("BraleTra non sposta file: aprile tutte e due e metti le cose dove le vuoi.", "BraleTra doesn't move files: open both and put things where you want them.")
						: " " + BraleTra.Helpers.Loc.T("Se il {0} sembra vuoto, i file sono qui.", "If your {0} looks empty, the files are here.", cartella.Nome))
			});
		}

		// The detail lists at most the first three file names and adds an ellipsis after them.
		// With five conflicts it shows three names followed by "…".
		if (f.Conflitti.Count > 0)
			segnali.Add(new SegnaleGuaio
			{
				Codice = "conflitti",
				Gravita = GravitaGuaio.DaGuardare,
				Titolo = BraleTra.Helpers.Loc.N(f.Conflitti.Count, "Un file in conflitto", "{0} file in conflitto", "One file in conflict", "{0} files in conflict"),
				Dettaglio = BraleTra.Helpers.Loc.T("Quando lo stesso file cambia in due posti, OneDrive tiene tutte e due le copie e a quella di questo computer aggiunge il suo nome: {0}. Aprile, tieni quella giusta e cancella l'altra tu: BraleTra non sceglie al posto tuo.", "When the same file changes in two places, OneDrive keeps both copies and adds this computer's name to its copy: {0}. Open them, keep the right one and delete the other yourself: BraleTra doesn't choose for you.", string.Join(", ", System.Linq.Enumerable.Select(System.Linq.Enumerable.Take(f.Conflitti, 3), System.IO.Path.GetFileName)) + (f.Conflitti.Count > 3 ? "…" : ""))
			});

		// A value of -1 (not checked) or 0 adds no signal.
		if (f.SoloOnline > 0)
			segnali.Add(new SegnaleGuaio
			{
				Codice = "solo-online",
				Gravita = GravitaGuaio.Nessuna,
				Titolo = BraleTra.Helpers.Loc.N(f.SoloOnline, "Un file sta solo online", "{0} file stanno solo online", "One file is online only", "{0} files are online only"),
				Dettaglio = BraleTra.Helpers.Loc.T("Si vedono nella cartella ma si scaricano quando li apri: senza internet non si aprono. Non occupano spazio sul disco.", "They show in the folder but download when you open them: without internet they don't open. They take no space on the drive.")
			});

		// The overall severity is the worst severity among the signals added above.
		diagnosi.Gravita = DiagnosiGuaio.Peggiore(segnali);
		// The explanation is chosen in this order: a locally set block, a block on an
		// organization's machine, no severity at all, then the suggested repair. An off-domain
		// block that is not local has severity Critica and onedrive.sblocca, so it reaches the
		// fourth branch.
		diagnosi.Spiegazione = f.BloccatoDaCriterio && !inOrganizzazione && f.BloccoNeiCriteriLocali
			? BraleTra.Helpers.Loc.T("OneDrive è spento da un criterio impostato con l'Editor Criteri di gruppo locali: i file non si sincronizzano. Si toglie da lì.", "OneDrive is turned off by a policy set with the Local Group Policy Editor: files don't sync. It's removed from there.")
			: f.BloccatoDaCriterio && inOrganizzazione
				? BraleTra.Helpers.Loc.T("OneDrive è spento da un criterio di chi gestisce il computer: i file non si sincronizzano. Lo decide l'organizzazione, BraleTra non lo tocca.", "OneDrive is turned off by a policy of whoever manages the computer: files don't sync. The organization decides, BraleTra doesn't touch it.")
				: diagnosi.Gravita == GravitaGuaio.Nessuna
			? BraleTra.Helpers.Loc.T("OneDrive è acceso e sincronizza.", "OneDrive is on and syncing.")
			: diagnosi.CuraConsigliata == "onedrive.sblocca"
				? BraleTra.Helpers.Loc.T("OneDrive non parte perché un'impostazione lo blocca: la riparazione la toglie, con l'annullo.", "OneDrive doesn't start because a setting blocks it: the repair removes it, with undo.")
				: diagnosi.CuraConsigliata == "onedrive.avvia"
					? BraleTra.Helpers.Loc.T("OneDrive è chiuso: la riparazione lo avvia e controlla che giri.", "OneDrive is closed: the repair starts it and checks it runs.")
					: BraleTra.Helpers.Loc.T("OneDrive funziona; qui sotto dove stanno i tuoi file e cosa controllare.", "OneDrive works; below, where your files are and what to check.");
		return diagnosi;
	}

	/// <summary>
	/// When Avvia reports a start, this checks up to ten times, one second apart, whether the
	/// process is running. Success needs both the start and a running process. When the start
	/// fails, there is no waiting.
	/// </summary>
	public EsitoRiparazioneGuaio Avvia(System.Action<string>? avanzamento = null)
	{
		var e = new EsitoRiparazioneGuaio();
		// Any exception thrown by the progress callback is ignored, so the repair still goes on.
		try { avanzamento?.Invoke(BraleTra.Helpers.Loc.T("Avvio di OneDrive…", "Starting OneDrive…")); } catch { }
		var avviato = _mondo.Avvia();
		for (var i = 0; i < 10 && avviato && !_mondo.InEsecuzione(); i++)
			_mondo.Aspetta(1000);
		e.Riuscita = avviato && _mondo.InEsecuzione();
		e.Testo = e.Riuscita
			? BraleTra.Helpers.Loc.T("Riletto: OneDrive è acceso e riprende a sincronizzare. Si chiude dall'icona vicino all'orologio, se serve.", "Checked again: OneDrive is on and resumes syncing. It can be closed from the icon near the clock, if needed.")
			: BraleTra.Helpers.Loc.T("OneDrive non è partito.", "OneDrive didn't start.");
		return Finisci(e);
	}

	public EsitoRiparazioneGuaio TogliBlocco(System.Action<string>? avanzamento = null)
	{
		var e = new EsitoRiparazioneGuaio();
		// The facts are read again instead of trusting an earlier diagnosis. An organization's
		// machine, or one whose membership is unknown, stops here with NonAvviata.
		if (Rileva().Fatti.InDominio != false)
		{
			e.NonAvviata = true;
			e.Testo = BraleTra.Helpers.Loc.T("Riparazione non avviata: questo computer è di un'organizzazione (o non si è potuto leggere), e il blocco lo decide chi lo gestisce.", "Repair not started: this computer belongs to an organization (or it couldn't be read), and the block is decided by whoever manages it.");
			return Finisci(e);
		}

		var prima = _mondo.LeggiCriterio();
		// Only the value 1 is removed, which matches how BloccatoDaCriterio is set. A null value
		// or any other value reports success with nothing changed.
		if (prima != 1)
		{
			e.Riuscita = true;
			e.Testo = BraleTra.Helpers.Loc.T("OneDrive non è bloccato: niente da togliere.", "OneDrive isn't blocked: nothing to remove.");
			return Finisci(e);
		}

		try { avanzamento?.Invoke(BraleTra.Helpers.Loc.T("Il blocco di OneDrive viene tolto…", "Removing the OneDrive block…")); } catch { }
		// Removal counts only when the delete succeeds and a second read finds no value.
		var tolto = _mondo.ScriviCriterio(null) && _mondo.LeggiCriterio() == null;
		if (tolto)
			try
			{
				// With no registry available, Voce stays null and no undo entry exists. A failure
				// while recording is only logged, and the removal still stands.
				e.Voce = _registro?.Registra(new VoceCura
				{
					Chiave = "onedrive.sblocca",
					Ripristino = RipristinoCriterio,
					Cosa = BraleTra.Helpers.Loc.T("OneDrive: tolto il criterio che lo bloccava", "OneDrive: removed the policy that blocked it"),
					Dati = new System.Collections.Generic.Dictionary<string, string> { ["prima"] = prima!.Value.ToString() },
					Riuscita = true
				});
			}
			catch (System.Exception eccezione) { Log.Warn("dottore-onedrive", eccezione.Message); }

		// OneDrive is started only after a confirmed removal, with the same polling as Avvia.
		var avviato = tolto && _mondo.Avvia();
		for (var i = 0; i < 10 && avviato && !_mondo.InEsecuzione(); i++)
			_mondo.Aspetta(1000);
		// If the block was removed but the process never appeared, the result is Riuscita false.
		// The recorded entry still keeps Riuscita true.
		e.Riuscita = tolto && _mondo.InEsecuzione();
		e.Testo = !tolto
			? BraleTra.Helpers.Loc.T("Il blocco di OneDrive non si è potuto togliere: niente è cambiato.", "The OneDrive block couldn't be removed: nothing changed.")
			: e.Riuscita
				? BraleTra.Helpers.Loc.T("Riletto: il blocco è tolto e OneDrive è acceso. Da “Cosa è cambiato” si rimette com'era.", "Checked again: the block is removed and OneDrive is on. It can be put back from “What changed”.")
				: BraleTra.Helpers.Loc.T("Il blocco è tolto, ma OneDrive non è partito: prova ad aprirlo dal menu Start. Da “Cosa è cambiato” si rimette com'era.", "The block is removed, but OneDrive didn't start: try opening it from the Start menu. It can be put back from “What changed”.");
		// The final text is copied into the entry after it is recorded, so the entry also
		// describes whether OneDrive started.
		if (e.Voce != null)
			e.Voce.Esito = e.Testo;
		return Finisci(e);
	}

	public EsitoCura Annulla(VoceCura voce)
	{
		// An entry is refused when it is null, comes from another handler, has no "prima" value,
		// or has a "prima" value that is not an integer.
		if (voce == null || voce.Ripristino != RipristinoCriterio || !voce.Dati.TryGetValue("prima", out var prima) || !int.TryParse(prima, out var valore))
			return new EsitoCura { Rifiutata = true, Riuscita = false, Testo = BraleTra.Helpers.Loc.T("Niente da annullare.", "Nothing to undo.") };

		// The saved value is written back and read again to confirm. A running OneDrive process is
		// left as it is.
		var fatto = _mondo.ScriviCriterio(valore) && _mondo.LeggiCriterio() == valore;
		return new EsitoCura
		{
			Riuscita = fatto,
			Testo = fatto
				? BraleTra.Helpers.Loc.T("Criterio di OneDrive rimesso com'era (riletto): OneDrive resta bloccato.", "OneDrive policy put back as it was (checked again): OneDrive stays blocked.")
				: BraleTra.Helpers.Loc.T("Il criterio di OneDrive non si è potuto rimettere.", "The OneDrive policy couldn't be put back.")
		};
	}

	/// <summary>
	/// Every path of Avvia and TogliBlocco ends here. Any result with Riuscita false has its text
	/// written to the log.
	/// </summary>
	private EsitoRiparazioneGuaio Finisci(EsitoRiparazioneGuaio e)
	{
		UltimaRiparazione = e;
		if (!e.Riuscita)
			Log.Warn("dottore-onedrive", e.Testo);
		return e;
	}
}

/// <summary>Per i test: senza OneDrive.</summary>
public sealed class MondoOneDriveVuoto : IMondoOneDrive
{
	/// <summary>
	/// Installato and Account are both false and InDominio is null. Valuta therefore reports
	/// NonPresente, and TogliBlocco stops with NonAvviata.
	/// </summary>
	public FattiOneDrive Leggi() => new() { Installato = false };

	public bool Avvia() => false;

	public bool InEsecuzione() => false;

	public int? LeggiCriterio() => null;

	public bool ScriviCriterio(int? valore) => false;

	public void Aspetta(int millisecondi) { }
}

/// <summary>OneDrive su questo computer: eseguibile, Registro, cartelle e processi veri.</summary>
public sealed class MondoOneDriveVero : IMondoOneDrive
{
	/// <summary>
	/// The machine-wide policy key under HKLM. A DWORD value of 1 under Criterio is what the doctor
	/// reads as blocked.
	/// </summary>
	private const string ChiaveCriterio = "SOFTWARE\\Policies\\Microsoft\\Windows\\OneDrive";
	private const string Criterio = "DisableFileSyncNGSC";
	/// <summary>
	/// The file scan stops after this many files. Conflitti and SoloOnline then cover only the
	/// files enumerated up to that point.
	/// </summary>
	private const int TettoFile = 20000;

	/// <summary>FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS: il file si scarica quando lo si apre.</summary>
	private const System.IO.FileAttributes AttributoSoloOnline = (System.IO.FileAttributes)0x400000;

	/// <summary>
	/// Returns the first candidate path that exists, trying the per-user install first. It returns
	/// "" when none exists, which Installato and Avvia detect by checking Length.
	/// </summary>
	public static string Eseguibile()
	{
		var candidati = new[]
		{
			BraleTra.Helpers.UtenteDellaSessione.Espandi("%LOCALAPPDATA%\\Microsoft\\OneDrive\\OneDrive.exe"),
			System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles), "Microsoft OneDrive", "OneDrive.exe"),
			System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86), "Microsoft OneDrive", "OneDrive.exe")
		};
		foreach (var candidato in candidati)
			if (System.IO.File.Exists(candidato))
				return candidato;
		return "";
	}

	public FattiOneDrive Leggi()
	{
		var fatti = new FattiOneDrive
		{
			Installato = Eseguibile().Length > 0,
			InEsecuzione = InEsecuzione(),
			BloccatoDaCriterio = LeggiCriterio() == 1
		};
		// Whether the block is among the local group policies is read separately from the registry
		// value.
		fatti.BloccoNeiCriteriLocali = CriteriLocali.Contiene(CriteriLocali.DelComputer(), ChiaveCriterio, Criterio);
		// InDominio stays null if this read throws.
		try { fatti.InDominio = DottoreWindowsUpdate.LeggiInDominio(); } catch { }

		var cartelleOneDrive = new System.Collections.Generic.List<string>();
		try
		{
			// Account folders are read from the hive returned by RamoUtente. An exception keeps
			// whatever folders were collected before it.
			using var account = BraleTra.Helpers.UtenteDellaSessione.RamoUtente().OpenSubKey("Software\\Microsoft\\OneDrive\\Accounts");
			foreach (var nome in account?.GetSubKeyNames() ?? System.Array.Empty<string>())
			{
				using var chiave = account!.OpenSubKey(nome);
				var cartella = chiave?.GetValue("UserFolder") as string ?? "";
				if (cartella.Length > 0)
					cartelleOneDrive.Add(cartella);
			}
		}
		catch { }

		fatti.Account = cartelleOneDrive.Count > 0;
		// With several accounts, only the first folder becomes Cartella and is scanned.
		fatti.Cartella = System.Linq.Enumerable.FirstOrDefault(cartelleOneDrive) ?? "";

		var variabili = BraleTra.Helpers.UtenteDellaSessione.VariabiliDellaSessione();
		// If the profile path still contains '%' after expansion, the local path falls back to
		// Percorso itself.
		var profilo = BraleTra.Helpers.UtenteDellaSessione.EspandiCon("%USERPROFILE%", variabili);
		try
		{
			using var shell = BraleTra.Helpers.UtenteDellaSessione.RamoUtente().OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\User Shell Folders");
			var voci = new[]
			{
				("Desktop", "Desktop", "Desktop"),
				("Personal", BraleTra.Helpers.Loc.T("Documenti", "Documents"), "Documents"),
				("My Pictures", BraleTra.Helpers.Loc.T("Immagini", "Pictures"), "Pictures")
			};
			foreach (var (valore, nome, sottocartella) in voci)
			{
				// The raw value is read with DoNotExpandEnvironmentNames so that EspandiCon
				// expands it with the session variables, not the variables of this process.
				var percorso = BraleTra.Helpers.UtenteDellaSessione.EspandiCon(shell?.GetValue(valore, "", Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames) as string ?? "", variabili);
				if (percorso.Length == 0)
					continue;

				var locale = profilo.Length > 0 && !profilo.Contains('%') ? System.IO.Path.Combine(profilo, sottocartella) : percorso;
				fatti.Cartelle.Add(new CartellaUtente
				{
					Nome = nome,
					Percorso = percorso,
					InOneDrive = System.Linq.Enumerable.Any(cartelleOneDrive, od => percorso.StartsWith(od.TrimEnd('\\') + "\\", System.StringComparison.OrdinalIgnoreCase)),
					Elementi = Conta(percorso),
					PercorsoLocale = locale,
					ElementiLocale = string.Equals(locale, percorso, System.StringComparison.OrdinalIgnoreCase) ? 0 : Conta(locale)
				});
			}
		}
		catch (System.Exception eccezione)
		{
			Log.Warn("dottore-onedrive", "cartelle: " + eccezione.Message);
		}

		// SoloOnline stays -1 if the folder is missing or the enumeration throws. Conflicts found
		// before an exception are kept.
		if (fatti.Cartella.Length > 0 && System.IO.Directory.Exists(fatti.Cartella))
		{
			var visti = 0;
			var soloOnline = 0;
			try
			{
				var opzioni = new System.IO.EnumerationOptions
				{
					RecurseSubdirectories = true,
					IgnoreInaccessible = true,
					AttributesToSkip = System.IO.FileAttributes.System
				};
				// Files with the System attribute are skipped, and inaccessible entries are
				// ignored during the recursive walk.
				foreach (var file in System.IO.Directory.EnumerateFiles(fatti.Cartella, "*", opzioni))
				{
					if (++visti > TettoFile)
						break;
					// The test uses the name of the machine this process runs on.
					if (DottoreOneDrive.EConflitto(System.IO.Path.GetFileName(file), System.Environment.MachineName))
						fatti.Conflitti.Add(file);
					try
					{
						// An error reading one file's attributes skips only that file.
						if ((System.IO.File.GetAttributes(file) & AttributoSoloOnline) != 0)
							soloOnline++;
					}
					catch { }
				}
				fatti.SoloOnline = soloOnline;
			}
			catch (System.Exception eccezione)
			{
				Log.Warn("dottore-onedrive", "file: " + eccezione.Message);
			}
		}

		return fatti;
	}

	/// <summary>
	/// Counts only the top-level entries, not the contents of subfolders, and leaves out hidden or
	/// system items. It returns 0 for a missing folder and -1 when the folder can't be read.
	/// </summary>
	private static int Conta(string cartella)
	{
		try
		{
			if (!System.IO.Directory.Exists(cartella))
				return 0;
			return System.Linq.Enumerable.Count(new System.IO.DirectoryInfo(cartella).EnumerateFileSystemInfos(), x => (x.Attributes & (System.IO.FileAttributes.Hidden | System.IO.FileAttributes.System)) == 0);
		}
		catch
		{
			return -1;
		}
	}

	public bool Avvia()
	{
		var eseguibile = Eseguibile();
		if (eseguibile.Length == 0)
			return false;
		// The client is launched with "/background" through ComeUtente.Avvia. This returns false
		// when no executable is found.
		return BraleTra.Helpers.ComeUtente.Avvia(eseguibile, "/background", "", "open");
	}

	public bool InEsecuzione()
	{
		try
		{
			// Any process named OneDrive counts as running, and an error counts as not running.
			return System.Diagnostics.Process.GetProcessesByName("OneDrive").Length != 0;
		}
		catch
		{
			return false;
		}
	}

	public int? LeggiCriterio()
	{
		try
		{
			using var chiave = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(ChiaveCriterio);
			// Only a value read as an int counts. A missing key, a missing value, another value
			// type or an error all give null.
			return chiave?.GetValue(Criterio) is int valore ? valore : null;
		}
		catch
		{
			return null;
		}
	}

	public bool ScriviCriterio(int? valore)
	{
		try
		{
			// The key is created if it is missing. Passing null deletes the value without failing
			// when it is already absent, and the key itself stays.
			using var chiave = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(ChiaveCriterio, true);
			if (valore.HasValue)
				chiave.SetValue(Criterio, valore.Value, Microsoft.Win32.RegistryValueKind.DWord);
			else
				chiave.DeleteValue(Criterio, false);
			return true;
		}
		catch (System.Exception eccezione)
		{
			// Any exception, such as lacking write access to HKLM, is logged and reported as
			// false.
			Log.Warn("dottore-onedrive", eccezione.Message);
			return false;
		}
	}

	/// <summary>
	/// This really blocks the thread, so the polling in Avvia and TogliBlocco can hold the caller
	/// for about ten seconds.
	/// </summary>
	public void Aspetta(int millisecondi) => System.Threading.Thread.Sleep(millisecondi);
}
