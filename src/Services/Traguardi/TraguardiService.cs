using System;
using System.Collections.Generic;
using BraleTra.Helpers;

namespace BraleTra.Services.Traguardi;

/// <summary>
/// Una famiglia di medaglie: il nome, le soglie dei livelli, l'unita, la regola e il campo
/// che la misura.
/// </summary>
public sealed class FamigliaTraguardo
{
    public string Id { get; init; } = "";
    public string NomeIt { get; init; } = "";
    public string NomeEn { get; init; } = "";
    /// <summary>
    /// The shown name follows the current language through Loc.T.
    /// </summary>
    public string Nome { get => Loc.T(NomeIt, NomeEn); }
    public double[] Soglie { get; init; } = Array.Empty<double>();
    /// <summary>
    /// The unit defaults to days when a family does not set one.
    /// </summary>
    public string Unita { get; init; } = "giorni";
    public string RegolaIt { get; init; } = "";
    public string RegolaEn { get; init; } = "";
    public string Regola { get => Loc.T(RegolaIt, RegolaEn); }
    public string Campo { get; init; } = "";
}

/// <summary>Un giorno di letture. I -1 dicono «dato mancante».</summary>
public sealed class GiornoTraguardi
{
    public string Data { get; set; } = "";
    /// <summary>
    /// Every reading starts at -1 so a day with no data is never mistaken for a zero reading.
    /// </summary>
    public int SaluteMin { get; set; } = -1;
    public int BackupOk { get; set; } = -1;
    public int ErroriGravi { get; set; } = -1;
    public int AggiornamentiInRitardo { get; set; } = -1;
    public double TempMax { get; set; } = -1;
}

/// <summary>
/// I dati salvati dei traguardi: i contatori, i giorni letti e le medaglie ottenute con le
/// loro date.
/// </summary>
public sealed class DatiTraguardi
{
    public string Inizio { get; set; } = "";
    public double GbLiberati { get; set; }
    public int PuntiCreati { get; set; }
    public int AzioniTelefono { get; set; }
    public List<GiornoTraguardi> Giorni { get; set; } = new();
    public int PuntiVisti { get; set; } = -1;
    public string UltimoPuntoVisto { get; set; } = "";
    /// <summary>
    /// Keyed by medal id, then by level word, with the date each level was earned.
    /// </summary>
    public Dictionary<string, Dictionary<string, string>> Ottenute { get; set; } = new();
    public string UltimoAvviso { get; set; } = "";

    /// <summary>
    /// Le medaglie appena vinte che aspettano di essere annunciate.
    /// </summary>
    public List<string> DaAnnunciare { get; set; } = new();
}

/// <summary>Una medaglia come sta adesso: il livello, il valore e le date dei livelli.</summary>
public sealed class Medaglia
{
    public string Id => Famiglia.Id;
    public string Nome => Famiglia.Nome;
    public int Livello { get; init; }
    public double Valore { get; init; }
    /// <summary>
    /// -1 means there is no higher level to reach.
    /// </summary>
    public double Prossima { get; init; } = -1;
    public double Avanzamento { get; init; }
    public Dictionary<string, string> Date { get; init; } = new();
    public string LivelloParola => RegoleTraguardi.ParolaDelLivello(Livello);
    public string LivelloNome => RegoleTraguardi.NomeDelLivello(Livello);
    public bool Ottenuta => Livello > 0;
    public string Immagine => RegoleTraguardi.Immagine(Id, Livello);
    public string ValoreTesto => RegoleTraguardi.Scrivi(Famiglia, Valore);
    public string Spiegazione => RegoleTraguardi.Spiegazione(Famiglia);
    public string ProssimaTesto
    {
        get
        {
            if (Prossima < 0) return Loc.T("Livello massimo raggiunto", "Top level reached");
            string valore = RegoleTraguardi.Scrivi(Famiglia, Valore);
            string soglia = RegoleTraguardi.Soglia(Famiglia, Prossima);
            // The switch binds before the addition, so the next level is in brackets: 1 bronze, 2
            // silver, anything higher gold.
            return (Livello + 1) switch
            {
                1 => Loc.T("{0} su {1} per il bronzo", "{0} of {1} for bronze", valore, soglia),
                2 => Loc.T("{0} su {1} per l'argento", "{0} of {1} for silver", valore, soglia),
                _ => Loc.T("{0} su {1} per l'oro", "{0} of {1} for gold", valore, soglia),
            };
        }
    }
    public string QuandoTesto
    {
        get
        {
            // Dates are kept under the level's word, so a level without its own stored date shows
            // nothing.
            if (Livello <= 0 || !Date.TryGetValue(LivelloParola, out string d)) return "";
            if (!DateTime.TryParseExact(d, "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out DateTime giorno)) return "";
            return Loc.T("ottenuta il {0}", "earned on {0}",
                giorno.ToString(Loc.FormatoData("d MMMM yyyy"), Loc.CulturaDelleDate));
        }
    }
    /// <summary>L'ultima data tra quelle dei livelli ottenuti.</summary>
    public DateTime UltimaData
    {
        get
        {
            DateTime max = DateTime.MinValue;
            foreach (string d in Date.Values)
            {
                // Dates that do not parse as yyyy-MM-dd are skipped; with none valid the result is
                // DateTime.MinValue.
                if (DateTime.TryParseExact(d, "yyyy-MM-dd",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out DateTime giorno) && giorno > max)
                    max = giorno;
            }
            return max;
        }
    }
    public FamigliaTraguardo Famiglia { get; init; } = new();
}
