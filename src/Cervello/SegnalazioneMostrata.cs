namespace BraleTra.Cervello;

/// <summary>
/// Una segnalazione mostrata nello Stato del computer: il nome, se è da sistemare
/// o solo da controllare, la frase, il motivo, l'azione, la schermata dove si
/// sistema e le parole con cui la si può nominare.
/// </summary>
public sealed record SegnalazioneMostrata(
    string Nome,
    bool DaSistemare,
    string Frase,
    string Perche = "",
    string Azione = "",
    string Schermata = "",
    System.Collections.Generic.IReadOnlyList<string>? Parole = null);
