namespace BraleTra.Cervello;

/// <summary>
/// I due modi del backup: l'assistente fa tre domande e salva col sì dell'utente,
/// oppure guida l'utente sulla pagina Backup.
/// </summary>
public static class ModiDelBackup
{
    public const string IntentoModi  = "backup.modi";
    public const string IntentoGuida = "backup.guida";

    /// <summary>
    /// Must match the "BackupPage" type paired with "backup" in GuideDellePagine.
    /// </summary>
    public static bool SullaPaginaBackup(string pagina)
        => string.Equals(pagina, "BackupPage", StringComparison.Ordinal);

    public static string FraseFalloTu => BraleTra.Helpers.Loc.T("fallo tu per me", "do it for me");
    public static string FraseGuidami => BraleTra.Helpers.Loc.T("portami lì e guidami", "take me there and guide me");

    public static Reazione Proponi() => Proponi(false);

    /// <summary>
    /// <paramref name="giaSullaPagina"/> regola il titolo e il testo della guida.
    /// </summary>
    public static Reazione Proponi(bool giaSullaPagina) => new()
    {
        Intento = IntentoModi,
        Fiducia = 0.9,
        Icona   = "CloudArrowUp24",
        Testo   = BraleTra.Helpers.Loc.T("Servono tre scelte: cosa salvare, dove e quando. Come preferisci farlo?", "Three choices are needed: what to back up, where and when. How would you like to do it?"),
        Modi    =
        {
            new ModoProposto
            {
                // The highlighted first mode is what "il primo" or "the first" selects in Scelta.
                Titolo = BraleTra.Helpers.Loc.T("Fallo tu per me", "Do it for me"),
                Testo  = BraleTra.Helpers.Loc.T("Resto qui e ti faccio tre domande: dove, cosa e quando. Poi ti mostro il riepilogo e, col tuo sì, salvo io.", "I stay here and ask three questions: where, what and when. Then I show the summary and, with your yes, I save it."),
                Piede  = BraleTra.Helpers.Loc.T("Circa un minuto · niente si salva senza il tuo sì", "About a minute · nothing is saved without your yes"),
                Frase  = FraseFalloTu,
                Icona  = "Chat24",
                InEvidenza = true,
                Esegue = true,
            },
            new ModoProposto
            {
                Titolo = GuideDellePagine.TitoloDellaGuida(giaSullaPagina),
                Testo  = GuideDellePagine.TestoDellaGuida("Backup", giaSullaPagina),
                Piede  = BraleTra.Helpers.Loc.T("Quattro passi · si esce quando si vuole", "Four steps · leave whenever you want"),
                Frase  = FraseGuidami,
                Icona  = "ArrowRight24",
            },
        },
    };

    /// <summary>
    /// Quale dei due modi sceglie la frase; le formule si confrontano con la frase normalizzata.
    /// </summary>
    public static SceltaDelModo Scelta(string frase) => Scelta(frase, true);

    /// <summary>
    /// <paramref name="ancheLaPosizione"/> fa valere anche «il primo» e «il secondo».
    /// </summary>
    public static SceltaDelModo Scelta(string frase, bool ancheLaPosizione)
    {
        // Normalized the same way as the formulas, so accents and case do not matter.
        string f = Testo.Normalizza(frase);
        // An empty or null phrase chooses nothing.
        if (f.Length == 0) return SceltaDelModo.Nessuno;

        // Prima l'intento esplicito. Se la frase, tolte le formule, nomina una pagina,
        // non è una scelta del modo del backup.
        foreach (string g in new[] { "guidami", "portami", "guida", "guide me", "take me" })
            if (f.Contains(g))
                return MappaApp.Riconosci(GuideDellePagine.SenzaLeFormule(f)) != null
                    ? SceltaDelModo.Nessuno
                    : SceltaDelModo.Guidami;

        // «non… fallo tu», «don't… do it for me»: non è un sì.
        bool tristezza = (" " + f + " ").Contains(" non ")
                         || f.StartsWith("no ", StringComparison.Ordinal)
                         || (" " + f + " ").Contains(" don t ");

        // Negation is checked only here. Guide words were already handled above, so "no, guidami"
        // still picks the guide, while "non fallo tu" picks nothing.
        foreach (string t in new[] { "fallo tu", "fai tu", "pensaci tu", "fallo te",
                                     "do it for me", "you do it" })
            if (f.Contains(t))
                return tristezza ? SceltaDelModo.Nessuno : SceltaDelModo.FalloTu;

        // With positions disabled, "il primo" or "the second" alone chooses nothing.
        if (!ancheLaPosizione) return SceltaDelModo.Nessuno;

        // Positions follow the order of Modi in Proponi: the first is do-it-for-me and the second
        // is the guide.
        foreach (string p in new[] { "il secondo", "la seconda", "the second" })
            if (f.Contains(p)) return SceltaDelModo.Guidami;
        foreach (string p in new[] { "il primo", "la prima", "the first" })
            if (f.Contains(p)) return SceltaDelModo.FalloTu;

        return SceltaDelModo.Nessuno;
    }

    /// <summary>
    /// La reazione che avvia la guida sulla pagina Backup.
    /// </summary>
    public static Reazione Guida(bool giaSullaPagina) => new()
    {
        Intento = IntentoGuida,
        Fiducia = 0.9,
        Icona   = "ArrowRight24",
        Testo   = giaSullaPagina
            ? BraleTra.Helpers.Loc.T("Ti guido qui nella pagina: il riquadro giusto ha l'alone blu. Quando un passo è fatto vado avanti da solo.", "I'll guide you here on the page: the right box has the blue glow. When a step is done I move on by myself.")
            : BraleTra.Helpers.Loc.T("Ti porto sulla pagina Backup e ti guido lì: il riquadro giusto ha l'alone blu. Quando un passo è fatto vado avanti da solo.", "I'm taking you to the Backup page and guiding you there: the right box has the blue glow. When a step is done I move on by myself."),
        Schermata = giaSullaPagina ? "" : "backup",
        ApriSubito = !giaSullaPagina,
        GuidaNellaPagina = "backup",
    };
}
