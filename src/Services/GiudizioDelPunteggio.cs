using System.Collections.Generic;
using System.Linq;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Il giudizio sul punteggio di salute, una sola volta in tutto il programma:
/// il livello, il titolo, la frase del verdetto e il livello di un'area.
/// </summary>
public static class GiudizioDelPunteggio
{
	/// <summary>Il semaforo di una cifra, lo stesso <see cref="SemaforoStato.LivelloDelPunteggio"/>.</summary>
	public static string Livello(int punteggio) => SemaforoStato.LivelloDelPunteggio(punteggio);

	/// <summary>Un punteggio da 75 in su è "bene".</summary>
	public static bool Bene(int punteggio) => punteggio >= 75;

	/// <summary>Da 90 in su il computer è in ottima forma.</summary>
	public static bool Ottimo(int punteggio) => punteggio >= 90;

	/// <summary>
	/// Negative scores are never "Male", so they fall through to the "da ottimizzare" wording.
	/// </summary>
	public static bool Male(int punteggio) => punteggio >= 0 && punteggio < 50;

	public static string Parola(int punteggio) => HealthScoreService.Giudizio(punteggio);

	/// <summary>Il titolo secondo il punteggio, senza contare le cose da guardare.</summary>
	public static string Titolo(int punteggio) => Titolo(punteggio, -1);

	/// <summary>Il titolo secondo il punteggio: "in ottima forma" solo se non c'è niente da guardare.</summary>
	public static string Titolo(int punteggio, int daGuardare)
	{
		// The -1 overload never satisfies daGuardare == 0, so without a count even 90 or more
		// reads "va bene".
		if (Ottimo(punteggio) && daGuardare == 0)
			return Loc.T("Il computer è in ottima forma", "Your computer is in great shape");
		if (Ottimo(punteggio))
			return Loc.T("Il computer va bene", "Your computer is doing well");
		if (Bene(punteggio))
			return Loc.T("Il computer va bene", "Your computer is doing well");
		return Male(punteggio)
			? Loc.T("Il computer è da controllare", "Your computer needs checking")
			: Loc.T("Il computer è da ottimizzare", "Your computer could use some tuning");
	}

	/// <summary>
	/// La frase del verdetto secondo il punteggio e il numero di avvisi gravi.
	/// Se <paramref name="contoDelloStato"/> non è negativo prende il posto del
	/// conto degli avvisi.
	/// </summary>
	public static string FraseDelVerdetto(int punteggio, IEnumerable<HealthTip> avvisi, bool corta = false, int contoDelloStato = -1)
	{
		// Counts only tips whose Severity is exactly "critical" or "warning"; null tips are
		// skipped.
		int fra = 0;
		foreach (var a in avvisi ?? System.Linq.Enumerable.Empty<HealthTip>())
			if (a != null)
				if (a.Severity == "critical" || a.Severity == "warning")
					fra++;
		// A non-negative contoDelloStato replaces the count from the tips, even when it is 0.
		if (contoDelloStato >= 0)
			fra = contoDelloStato;
		if (fra == 0)
			return corta
				? Loc.T("Fra le cose misurate non c'è niente da sistemare.", "Among the things measured there is nothing to fix.")
				: Loc.T("Niente da sistemare fra le cose misurate.", "Nothing to fix among the things measured.");
		if (Bene(punteggio))
			return corta
				? Loc.T("C'è qualcosa da controllare, ma niente di urgente.", "There are a few things to check, nothing urgent.")
				: Loc.T("Il computer sta bene: c'è qualcosa da controllare, ma niente di urgente.", "The computer is doing well: there are a few things to check, nothing urgent.");
		if (!Male(punteggio))
			return corta
				? Loc.T("Qualcosa lo sta rallentando: qui sotto c'è cosa fare.", "Something is slowing it down: below is what to do.")
				: Loc.T("Il computer funziona, ma qualcosa lo sta rallentando: qui sotto c'è cosa fare.", "The computer works, but something is slowing it down: below is what to do.");
		// The low-score sentence has no short form; corta is ignored here.
		return Loc.T("Ci sono cose da sistemare, e si sentono nell'uso di tutti i giorni.", "There are things to fix, and they are felt in everyday use.");
	}

	/// <summary>Il livello di una voce di salute.</summary>
	public static string LivelloArea(VoceSalute v)
	{
		// Missing, unmeasured or informational entries are always "sconosciuto", whatever points
		// they lost.
		if (v == null || !v.Misurata || v.Informazione)
			return "sconosciuto";
		if (v.PuntiTolti <= 0)
			return "ok";
		if (v.Gravita == "critical")
			return "da-sistemare";
		if (v.Gravita == "warning")
			return "da-guardare";
		// With no explicit severity, losing at least half of the maximum counts as "da-sistemare".
		// Example: 5 of 10 gives "da-sistemare", 4 of 10 gives "da-guardare".
		return v.PuntiTolti * 2 >= v.PuntiMax ? "da-sistemare" : "da-guardare";
	}

	/// <summary>Il livello della voce del report per l'area data.</summary>
	public static string LivelloArea(HealthReport report, string area)
		=> LivelloArea(report?.Voci?.FirstOrDefault(x => x != null && x.Area == area));
}
