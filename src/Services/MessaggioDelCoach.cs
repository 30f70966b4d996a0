namespace BraleTra.Services;

/// <summary>
/// Quello che il coach dice per un passo, riga per riga: l'etichetta sopra (il motore la riscrive
/// con il numero del passo), il titolo, cosa fare, perché, cosa manca ancora e la parola per il
/// passo fatto.
/// </summary>
public sealed record MessaggioDelCoach
{
    public MessaggioDelCoach(string Riga1, string Riga2, string Riga3, string Riga4, string DaFareDopo, string TestoDiStato)
    {
        Etichetta = Riga1 ?? "";
        Titolo = Riga2 ?? "";
        CosaFare = Riga3 ?? "";
        Perche = Riga4 ?? "";
        CosaManca = DaFareDopo ?? "";
        Fatto = TestoDiStato ?? "";
    }

    public string Etichetta { get; init; }
    public string Titolo { get; init; }
    public string CosaFare { get; init; }
    public string Perche { get; init; }
    public string CosaManca { get; init; }
    public string Fatto { get; init; }
}
