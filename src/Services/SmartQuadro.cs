/*
 * Turns a history of per-day SMART snapshots into display-ready summaries, one per drive. PerDisco
 * groups the points by disk and sorts each group by its date string, then Costruisci builds a
 * QuadroDisco. Costruisci takes its headline values from the newest point and derives average
 * hours per day from the first and last plausible power-on readings. It then hands off to
 * CostruisciRighe for the counter rows and to SerieTemperatura for the bar chart. Every ordering
 * relies on ordinal order of the date strings, which is chronological for the yyyy-MM-dd form that
 * GiorniFra parses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraleTra.Helpers;

namespace BraleTra.Services;

public static class SmartQuadro
{
	/// <summary>
	/// How many of the most recent temperature readings the bar series keeps. It counts readings,
	/// not calendar days.
	/// </summary>
	public const int GiorniTemperatura = 14;
	/// <summary>
	/// Height given to the hottest bar; every other bar is scaled against it.
	/// </summary>
	public const double AltezzaMassima = 56;

	public static List<QuadroDisco> PerDisco(IEnumerable<SmartPoint> punti)
	{
		var risultato = new List<QuadroDisco>();
		if (punti == null) return risultato;

		// Points with no date are dropped because every later sort and day count depends on Date.
		// Disk keys that differ only in case fall into one group.
		var gruppi = punti
			.Where(p => p != null && !string.IsNullOrEmpty(p.Date))
			.GroupBy(p => p.Disk, StringComparer.OrdinalIgnoreCase);

		foreach (var gruppo in gruppi)
		{
			// Costruisci treats the last element as today's reading, so each group must be passed
			// in chronological order.
			var quadro = Costruisci(gruppo.OrderBy(p => p.Date, StringComparer.Ordinal).ToList());
			if (quadro != null) risultato.Add(quadro);
		}

		// Drives are listed by model name ignoring case, not by disk key.
		return risultato.OrderBy(q => q.Modello, StringComparer.OrdinalIgnoreCase).ToList();
	}

	public static QuadroDisco? Costruisci(List<SmartPoint> puntiDisco)
	{
		// A null result here is skipped by PerDisco.
		if (puntiDisco == null || puntiDisco.Count == 0) return null;

		var ultimo = puntiDisco[puntiDisco.Count - 1];
		// Counts distinct dates, so three readings on two dates give 2, and the text says "2 days
		// of history".
		var giorni = puntiDisco.Select(p => p.Date).Distinct().Count();

		var quadro = new QuadroDisco
		{
			Disk = ultimo.Disk,
			Modello = string.IsNullOrWhiteSpace(ultimo.Model) ? Loc.T("Disco", "Drive") : ultimo.Model,
			Lettere = puntiDisco.Select(p => p.Drives).LastOrDefault(s => !string.IsNullOrWhiteSpace(s)) ?? "",
			GiorniStoricoText = giorni == 1
				? Loc.T("1 giorno di storico", "1 day of history")
				: Loc.T("{0} giorni di storico", "{0} days of history", giorni),
		};

		// Zero, negative or implausibly large hours (30 years or more) leave OreTotaliText unset
		// and skip the daily rate.
		var oreOggi = SmartReadService.OrePlausibili(ultimo.PowerOnHours);
		if (oreOggi.HasValue)
		{
			// The value is clamped to int only to choose singular or plural; the shown number uses
			// the full long.
			quadro.OreTotaliText = Loc.N((int)Math.Min(oreOggi.Value, int.MaxValue),
				"1 ora di funzionamento totale", "{1} ore di funzionamento totali",
				"1 total power-on hour", "{1} total power-on hours",
				oreOggi.Value.ToString("N0"));

			// Quanto lavora davvero: le ore viste oggi meno quelle viste allora, per i
			// giorni che separano le due letture.
			var primo = puntiDisco.FirstOrDefault(p => SmartReadService.OrePlausibili(p.PowerOnHours).HasValue);
			// A rate needs an earlier, different snapshot; if the only plausible reading is the
			// newest one, no rate is shown.
			if (primo != null && !ReferenceEquals(primo, ultimo))
			{
				var tra = GiorniFra(primo.Date, ultimo.Date);
				// Skips the rate when either date fails to parse or both readings fall on the same
				// day.
				if (tra is > 0)
				{
					// Example: 1200 hours in the first plausible reading and 1340 ten days later
					// give delta 140 and media 14, shown as "about 14 hours a day over the last 10
					// days".
					double delta = oreOggi.Value - primo.PowerOnHours!.Value;
					double media = delta / tra.Value;
					// A negative delta or more than 24 hours per day cannot be real running time,
					// so no rate text is set.
					if (delta >= 0 && media <= 24)
					{
						// Math.Round uses banker's rounding, so 0.5 gives 0 and 1.5 gives 2.
						var suGiorno = Math.Round(media) == 1
							? Loc.T("circa 1 ora al giorno", "about 1 hour a day")
							: Loc.T("circa {0} ore al giorno", "about {0} hours a day", Math.Round(media).ToString());
						quadro.OreAlGiornoText = Loc.N(tra.Value, "{1} nell'ultimo giorno", "{1} negli ultimi {0} giorni", "{1} over the last day", "{1} over the last {0} days", suGiorno);
					}
				}
			}
		}

		quadro.Righe = CostruisciRighe(puntiDisco, ultimo, giorni);
		quadro.TemperaturaBarre = SerieTemperatura(puntiDisco);
		return quadro;
	}

	/// <summary>Le ultime letture della temperatura, in barre proporzionali.</summary>
	public static List<BarraTemperatura> SerieTemperatura(List<SmartPoint> puntiDisco)
	{
		// Zero and negative temperatures are left out, and a null list is treated as empty.
		var conTemperatura = (puntiDisco ?? new List<SmartPoint>())
			.Where(p => p.TemperatureC.HasValue && p.TemperatureC.Value > 0)
			.OrderBy(p => p.Date, StringComparer.Ordinal)
			.Select(p => new BarraTemperatura { Date = p.Date, Gradi = p.TemperatureC!.Value })
			.ToList();

		if (conTemperatura.Count > GiorniTemperatura)
			conTemperatura = conTemperatura.Skip(conTemperatura.Count - GiorniTemperatura).ToList();

		// Example: with a maximum of 50 °C, a 40 °C bar gets 40/50*56 = 44.8, and a 2 °C bar gets
		// 2.24, raised to the floor of 3.
		int massimo = conTemperatura.Count > 0 ? conTemperatura.Max(b => b.Gradi) : 0;
		foreach (var barra in conTemperatura)
		{
			barra.Height = massimo <= 0
				? 3
				: Math.Max(3, barra.Gradi * 1.0 / massimo * AltezzaMassima);
		}
		return conTemperatura;
	}

	/// <summary>
	/// Always returns the same eight rows in a fixed order: hours, cycles, remaining life, four
	/// error counters, then temperature.
	/// </summary>
	private static List<RigaContatore> CostruisciRighe(List<SmartPoint> punti, SmartPoint ultimo, int giorni)
	{
		var righe = new List<RigaContatore>();

		righe.Add(ContatoreDiVita(
			SmartReadService.OrePlausibili(ultimo.PowerOnHours), giorni,
			9, Loc.T("Ore di accensione", "Power-on hours"),
			Loc.T("quante ore il disco ha lavorato in tutta la sua vita", "how many hours the drive has worked in its whole life"),
			v => v == 1 ? Loc.T("1 ora", "1 hour") : Loc.T("{0} ore", "{0} hours", v.ToString("N0"))));

		righe.Add(ContatoreDiVita(
			ultimo.PowerCycles, giorni,
			12, Loc.T("Accensioni", "Power cycles"),
			Loc.T("cicli di accensione contati dal disco in tutta la sua vita", "power-on cycles counted over the drive's whole life"),
			v => v.ToString("N0")));

		// La vita residua arriva già espressa in percentuale dall'SSD e non si accumula
		// giorno dopo giorno: nessuna barra di storico, ma il suo valore e basta.
		var vita = new RigaContatore
		{
			Nome = Loc.T("Vita residua", "Remaining life"),
			Codice = Codice(177),
			Significato = Loc.T("vita residua dichiarata dall'SSD", "remaining life declared by the SSD"),
		};
		if (ultimo.Wear.HasValue)
		{
			vita.ValoreText = Loc.T("{0} su 100", "{0} of 100", ultimo.Wear.Value);
			// Earliest known wear value in the history, used as the baseline for the trend.
			int? prima = punti.Select(p => p.Wear).FirstOrDefault(w => w.HasValue);
			vita.AndamentoText = giorni <= 1
				? Loc.T("prima lettura", "first reading")
				: prima is null || prima == ultimo.Wear.Value
					? Loc.T("stabile", "stable")
					: Loc.T("{0} in {1} giorni", "{0} over {1} days", FormattaDeltaIntero(ultimo.Wear.Value - prima.Value), giorni);
			vita.Stato = GiudizioContatori.StatoVita(ultimo.Wear.Value);
		}
		else
		{
			vita.ValoreText = Loc.T("non letto", "not read");
			vita.Significato = Loc.T("questo disco non fornisce il contatore", "this drive doesn't report this counter");
		}
		righe.Add(vita);

		righe.Add(Contatore(punti, giorni, p => p.Reallocated, ultimo.Reallocated, 5,
			Loc.T("Settori riallocati", "Reallocated sectors"),
			Loc.T("settori danneggiati sostituiti con quelli di riserva: sopra lo 0 conviene tenere controllato il disco", "damaged sectors replaced with spare ones: above 0 the drive should be checked regularly"),
			zeroEBuono: true));

		righe.Add(Contatore(punti, giorni, p => p.Pending, ultimo.Pending, 197,
			Loc.T("Settori instabili", "Pending sectors"),
			Loc.T("settori in attesa di verifica: precedono spesso i riallocati", "sectors awaiting verification: they often precede reallocations"),
			zeroEBuono: true));

		righe.Add(Contatore(punti, giorni, p => p.Uncorrectable, ultimo.Uncorrectable, 187,
			Loc.T("Errori di lettura non correggibili", "Uncorrectable read errors"),
			Loc.T("letture fallite segnalate dal disco", "failed reads reported by the drive"),
			zeroEBuono: true));

		righe.Add(Contatore(punti, giorni, p => p.Crc, ultimo.Crc, 199,
			Loc.T("Errori di trasferimento", "Transfer errors"),
			Loc.T("problemi sul cavo o sul controller, non sul disco", "cable or controller problems, not the drive itself"),
			zeroEBuono: true));

		righe.Add(ContatoreDiVita(
			ultimo.TemperatureC, giorni,
			194, Loc.T("Temperatura", "Temperature"),
			Loc.T("letta dal disco stesso", "read by the drive itself"),
			v => v.ToString() + " °C"));

		return righe;
	}

	/// <summary>
	/// Formats the id as two hex digits: 9 becomes "SMART 09" and 177 becomes "SMART B1".
	/// </summary>
	public static string Codice(int id) => "SMART " + id.ToString("X2");

	/// <summary>Un contatore che descrive la vita del disco: le ore di accensione, i
	/// cicli, la temperatura. Non conta tra i problemi, ma mostra lo stesso il proprio
	/// valore.</summary>
	private static RigaContatore ContatoreDiVita<T>(T? valore, int giorni, int id, string nome, string significato, Func<T, string> testo) where T : struct
	{
		// An empty Stato leaves life counters out of the problem verdict; "nd" marks a counter the
		// drive does not report.
		var riga = new RigaContatore
		{
			Nome = nome,
			Codice = Codice(id),
			Significato = significato,
			Stato = "",
		};
		if (valore is null)
		{
			riga.ValoreText = Loc.T("non letto", "not read");
			riga.Significato = Loc.T("questo disco non fornisce il contatore", "this drive doesn't report this counter");
			riga.Stato = "nd";
		}
		else
		{
			riga.ValoreText = testo(valore.Value);
			// After the first day, life counters show no trend text.
			riga.AndamentoText = giorni <= 1 ? Loc.T("prima lettura", "first reading") : "";
		}
		return riga;
	}

	private static RigaContatore Contatore(List<SmartPoint> punti, int giorni,
		Func<SmartPoint, long?> campo, long? valoreOggi, int id, string nome, string significato, bool zeroEBuono)
	{
		var riga = new RigaContatore { Nome = nome, Codice = Codice(id), Significato = significato };

		if (valoreOggi is null)
		{
			riga.ValoreText = Loc.T("non letto", "not read");
			riga.Significato = Loc.T("questo disco non fornisce il contatore", "this drive doesn't report this counter");
			return riga;
		}

		var oggi = valoreOggi.Value;
		riga.ValoreText = oggi.ToString("N0");

		// Baseline is the first non-null value of this field in the chronological history, which
		// may be later than the first snapshot.
		var primo = punti.Select(campo).FirstOrDefault(v => v.HasValue);
		if (giorni <= 1 || primo is null)
		{
			riga.AndamentoText = Loc.T("prima lettura", "first reading");
		}
		else if (primo.Value == oggi)
		{
			// A counter that stayed at zero reads "never changed"; any other unchanged value
			// reports the count of distinct days.
			riga.AndamentoText = oggi == 0
				? Loc.T("mai variato", "never changed")
				: Loc.N(giorni, "invariato da 1 giorno", "invariato da {0} giorni", "unchanged for 1 day", "unchanged for {0} days");
		}
		else if (!GiudizioContatori.InAumento(punti, campo))
		{
			// When GiudizioContatori.InAumento reports no rise, the text names a fixed 30-day
			// window alongside the total change since the baseline.
			riga.AndamentoText = Loc.T("fermo negli ultimi {0} giorni ({1} in {2} giorni)", "unchanged over the last {0} days ({1} over {2} days)", 30, FormattaDeltaIntero(oggi - primo.Value), giorni);
		}
		else
		{
			riga.AndamentoText = Loc.T("{0} in {1} giorni", "{0} over {1} days", FormattaDeltaIntero(oggi - primo.Value), giorni);
		}

		// Stato is judged from the id, today's value and whether the counter is rising; InAumento
		// is evaluated a second time here.
		riga.Stato = zeroEBuono
			? GiudizioContatori.Stato(id, oggi, GiudizioContatori.InAumento(punti, campo))
			: "ok";

		return riga;
	}
	/// <summary>
	/// Zero and positive deltas get an explicit "+"; negatives carry their own sign from N0. So 3
	/// gives "+3", 0 gives "+0" and -2 gives "-2".
	/// </summary>
	private static string FormattaDeltaIntero(long delta) => (delta >= 0 ? "+" : "") + delta.ToString("N0");

	/// <summary>Giorni interi tra due date in formato yyyy-MM-dd.</summary>
	internal static int? GiorniFra(string da, string a)
	{
		// Returns null unless both strings match yyyy-MM-dd exactly. The result is negative when
		// the second date comes before the first.
		if (!DateTime.TryParseExact(da, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dataDa)) return null;
		if (!DateTime.TryParseExact(a, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dataA)) return null;
		return (int)(dataA.Date - dataDa.Date).TotalDays;
	}
}
