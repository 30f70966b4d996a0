/*
 * Describes one card of things to fix or check, with its texts, target page type and optional
 * sub-entries, and builds its display strings through Loc.T. When the card has two or more
 * entries, the inline phrase is hidden, and the count text is dropped if the title already begins
 * with that number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BraleTra.Helpers;


namespace BraleTra.Services;


public sealed record SchedaDaFare(string Chiave, string Titolo, string Frase, string Azione, string Voce, Type Pagina, string Tessera, string Icona, bool DaSistemare, int Quante = 1, string Pezzo = null, string Manca = null)
{    
    public int Gradino { get; init; }
    public string Perche { get; init; } = "";
    public string StatoTesto => DaSistemare ? ParoleDegliStati.DaSistemare : ParoleDegliStati.DaControllare;

    public IReadOnlyList<VoceDiScheda> Voci { get; init; } = Array.Empty<VoceDiScheda>();

    public bool CeVoci => Voci.Count > 1;

    public string FraseInRiga => CeVoci ? "" : Frase;

    /// <summary>Mostra il numero di problemi della scheda (se più di uno).</summary>
    public string QuanteTesto =>
        Quante <= 1 || TitoloDiceIlNumero(Titolo, Quante) ? ""
        : Loc.T("{0} cose", "{0} things", Quante);

    internal static bool TitoloDiceIlNumero(string titolo, int quante)
    {
        // A null title becomes empty and leading spaces are dropped, so "  42 file" still matches
        // 42; invariant culture keeps the number free of group separators.
        string testa = (titolo ?? "").TrimStart();
        string numero = quante.ToString(CultureInfo.InvariantCulture);
        // Il titolo deve cominciare con il numero intero, staccato da ciò che segue con uno spazio: "42 file" sì, "420 file" no.
        return testa.Length > numero.Length &&
               testa.StartsWith(numero, StringComparison.Ordinal) &&
               char.IsWhiteSpace(testa[numero.Length]);
    }

    public string ComandoMettiDaParte => DaSistemare ? Loc.T("Rimanda di {0} giorni", "Postpone for {0} days", 30) : Loc.T("Ignora", "Ignore");

    public string NomeAltreAzioni => Loc.T("Altre azioni: {0}", "More actions: {0}", Titolo);

    /// <summary>
    /// The phrase is appended after ". " only when it holds non-whitespace text.
    /// </summary>
    public override string ToString() => string.IsNullOrWhiteSpace(Frase) ? Titolo : Titolo + ". " + Frase;
}


public sealed record VoceDiScheda(string Nome, bool DaSistemare)
{

    public string StatoTesto => DaSistemare ? Loc.T("da sistemare", "needs fixing") : Loc.T("da controllare", "needs checking");

    public override string ToString() => Nome + ": " + StatoTesto;
}
