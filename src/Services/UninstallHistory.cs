using System.Text.Json;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>Il giornale delle disinstallazioni: cosa Hazel ha eliminato e quando.
///
/// Per due conti. In Programmi mostra i programmi appena tolti, dove si può
/// pulire quel che resta e, da lì, rimetterli. E Registro e Spazio, che restano
/// con i dati di quelli tolti nel frattempo, li riconoscono da qui invece di
/// prenderli per voci di programmi mai esistiti.
///
/// È un file che accoda, non una tabella: chi lo legge non ha database e il
/// doctor lo copierebbe senza sapere cos'è. Ogni scrittura rilegge e riscrive,
/// e va in almeno due luoghi insieme (qui e dove si pulisce, che possono essere
/// due avvii diversi del programma), per cui sta in FileInCoda.</summary>
public sealed class ProgrammaTolto
{
	public string Nome { get; set; } = "";

	public string Produttore { get; set; } = "";

	public string Cartella { get; set; } = "";

	public string Icona { get; set; } = "";

	public DateTime Quando { get; set; }
}

public static class StoricoDisinstallazioni
{
	// Tre mesi: più di così la voce in Programmi stonerebbe.
	public const int GiorniRicordati = 90;

	private const int Massimo = 300;

	private static readonly FileInCoda<ProgrammaTolto> _file = new(
		percorso: () => SondaFile(),
		interpreta: testo => JsonSerializer.Deserialize<List<ProgrammaTolto>>(testo),
		scrivi: l => JsonSerializer.Serialize(l),
		cosa: "programmi tolti");

	/// <summary>Dove si trova il file. Sostituibile per le prove.</summary>
	internal static Func<string> SondaFile { get; set; } = () => BraleTra.Services.Risoluzioni.CureDati.Percorso("programmi-tolti.json");

	/// <summary>Annota l'uscita di un programma.</summary>
	public static void Annota(InstalledProgram p)
		=> Annota(p, DateTime.Now);

	internal static void Annota(InstalledProgram p, DateTime quando)
	{
		// Web apps, Store apps and nameless entries are never logged.
		if (p is null || string.IsNullOrWhiteSpace(p.Name) || p.EWebApp || p.EAppStore) return;

		try
		{
			var tolto = new ProgrammaTolto
			{
				Nome = p.Name,
				Produttore = p.Publisher ?? "",
				Cartella = p.InstallLocation ?? "",
				Icona = p.DisplayIcon ?? "",
				Quando = quando,
			};

			_file.Cambia(l =>
			{
				// Il nome uguale non conta due volte: reinstallazione e tolta
				// lasciano una voce sola, col momento dell'ultima.
				l.RemoveAll(x => string.Equals(x.Nome, tolto.Nome, StringComparison.OrdinalIgnoreCase));
				l.Add(tolto);
				// Trims age before count: entries past 90 days are dropped first, then the newest
				// 300 are kept. Example: with 350 recent entries, the 50 oldest go.
				return Recenti(l, quando).OrderByDescending(x => x.Quando).Take(Massimo).ToList();
			});
		}
		catch (Exception ex)
		{
			// Il giornale è un ricordo, non il lavoro: non lascia il processo in
			// ginocchio per un file indisponibile in quel momento.
			Log.Warn("disinstalla", $"programma tolto non annotato: {ex.Message}");
		}
	}

	/// <summary>I programmi tolti di recente, dal più recente.</summary>
	public static List<ProgrammaTolto> Recenti()
		=> Recenti(Leggi(), DateTime.Now).OrderByDescending(x => x.Quando).ToList();

	/// <summary>I tolti di recente dall'insieme dato, col momento di adesso preso per
	/// argomento: la regola dei novanta giorni altrimenti non si prova se non aspettando.</summary>
	internal static List<ProgrammaTolto> Recenti(IEnumerable<ProgrammaTolto> tutti, DateTime adesso)
		=> tutti
			.Where(x => x.Quando <= adesso.AddMinutes(1) && (adesso - x.Quando).TotalDays <= GiorniRicordati)
			.ToList();

	private static List<ProgrammaTolto> Leggi()
	{
		// A missing, unreadable or null file gives an empty list, so the Programs screen never
		// fails because of the log.
		try { return _file.Leggi().Valore ?? new(); }
		catch { return new(); }
	}
}
