using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Le carte in evidenza della pagina iniziale (il Voto e lo spazio del disco di Windows, ognuna con
/// i giorni del suo andamento) e la temperatura più alta dei giorni.
/// </summary>
public static class InEvidenza
{
    /// <summary>
    /// Le carte da quello che c'è: il Voto di adesso (-1 se non c'è, e vale l'ultimo dei giorni) e
    /// l'ultima lettura del disco di Windows. Una carta senza numero non esce.
    /// </summary>
    public static IReadOnlyList<CardInEvidenza> Componi(StoricoGrafici? storico, int voto, LetturaDisco? disco)
    {
        var carte = new List<CardInEvidenza>();
        var giorniVoto = storico?.Valori("voto") ?? Array.Empty<double?>();
        if (voto < 0 && giorniVoto.LastOrDefault(v => v.HasValue) is { } ultimo) voto = (int)Math.Round(ultimo);
        if (voto >= 0)
            carte.Add(Carta("voto", Loc.T("Voto", "Score"), "Heart24", ColoreDelPunteggioConverter.Chiave(voto),
                voto.ToString(Loc.CulturaDeiNumeri), "/100", "", "", GiudizioDelPunteggio.Parola(voto), giorniVoto, storico));
        if (disco is { TotaleByte: > 0 })
            carte.Add(Carta("spazio", Loc.T("Spazio libero", "Free space"), "HardDrive24", disco.Livello,
                TestiVitali.NumeroGb(disco.LiberiGb), "GB", TestiVitali.NumeroGb(disco.TotaleGb), "GB", disco.Testo,
                storico?.Valori("libero_gb") ?? Array.Empty<double?>(), storico));
        return carte;
    }

    private static CardInEvidenza Carta(string chiave, string nome, string icona, string colore, string numero1, string unita1,
        string numero2, string unita2, string contesto, double?[] giorni, StoricoGrafici? storico)
    {
        bool grafico = StoricoGrafici.ConDato(giorni) >= StoricoGrafici.MinimoPerIlGrafico;
        string valore = (numero1 + " " + unita1).Trim();
        return new CardInEvidenza
        {
            Chiave = chiave, Nome = nome, Icona = icona, Colore = colore, ColoreNome = colore,
            Numero1 = numero1, Unita1 = unita1, Numero2 = numero2, Unita2 = unita2,
            Valore = valore, Contesto = contesto,
            Periodo = Loc.T("ultimi {0} giorni", "last {0} days", storico?.Giorni ?? StoricoGrafici.GiorniDiSerie),
            HaGrafico = grafico, Minimo = 0, Giorni = giorni,
            SenzaGrafico = grafico ? "" : Loc.T("Il grafico arriva dopo qualche giorno di uso.", "The chart comes after a few days of use."),
            NomeLettore = nome + ": " + valore + ", " + contesto,
        };
    }

    /// <summary>Due elenchi con le stesse carte, che mostrano le stesse cose.</summary>
    public static bool Uguali(IReadOnlyList<CardInEvidenza>? a, IReadOnlyList<CardInEvidenza>? b)
    {
        if (ReferenceEquals(a, b)) return true;
        if (a is null || b is null || a.Count != b.Count) return false;
        return a.Zip(b).All(p => p.First.Chiave == p.Second.Chiave && p.First.Valore == p.Second.Valore
            && p.First.Numero2 == p.Second.Numero2 && p.First.Colore == p.Second.Colore
            && p.First.Contesto == p.Second.Contesto && p.First.Giorni.SequenceEqual(p.Second.Giorni));
    }

    /// <summary>
    /// La temperatura più alta dei giorni e il giorno in cui c'è stata (l'ultimo, a pari merito);
    /// null se nessun giorno ne ha una.
    /// </summary>
    public static (string InCima, string Quando)? Temperatura(StoricoGrafici storico)
    {
        var giorni = storico?.TempMax ?? Array.Empty<double?>();
        int cima = -1;
        for (int i = 0; i < giorni.Length; i++)
            if (giorni[i] is { } t && (cima < 0 || t >= giorni[cima]!.Value)) cima = i;
        if (cima < 0) return null;
        var giorno = storico!.Dal.AddDays(cima);
        return (Loc.T("{0} °C al massimo", "{0} °C at most", Math.Round(giorni[cima]!.Value)),
                Loc.T("il {0}", "on {0}", giorno.ToString(Loc.FormatoData("dd/MM"), Loc.CulturaDelleDate)));
    }
}
