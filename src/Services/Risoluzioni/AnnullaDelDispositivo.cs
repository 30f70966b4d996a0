using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Il pezzo dell'annullamento che rispegne un dispositivo: legge lo stato, spegne se serve,
/// rilegge e trasforma il risultato in esito.
/// </summary>
public static class AnnullaDelDispositivo
{
    /// <summary>L'acceso, il già spento e il mancante classificati.</summary>
    public static StatoPrimaDellAnnulla Classifica(int? codice)
    {
        // Null, meaning unreadable, is treated like a device that is no longer there: refused with
        // nothing touched.
        if (codice is not { } c || DispositiviAssenti.Assente(c)) return StatoPrimaDellAnnulla.NonCePiu;
        return DispositiviAssenti.Spento(c) ? StatoPrimaDellAnnulla.GiaSpento : StatoPrimaDellAnnulla.Acceso;
    }

    /// <param name="leggi">Il codice di stato del dispositivo, o null se non si sa.</param>
    /// <param name="spegni">Lo spegnimento.</param>
    /// <param name="aspetta">Una pausa prima di rileggere, in millisecondi.</param>
    /// <param name="segnaAnnullata">Segna che l'annullamento è stato fatto.</param>
    public static EsitoCura Rispegni(string nome, System.Func<int?> leggi, System.Func<EsitoComando> spegni,
        System.Action<int> aspetta, System.Action segnaAnnullata, string fatto,
        System.Func<EsitoComando, string> nonFatto)
    {
        int? prima;
        try { prima = leggi(); }
        catch (System.Exception ex)
        {
            Log.Warn("annulla-dispositivo", nome + ": lettura non riuscita: " + ex.Message);
            return new EsitoCura
            {
                Rifiutata = true,
                Riuscita = false,
                Testo = Loc.T("{0}: lo stato non si è potuto leggere, niente è stato toccato.", "{0}: the state couldn't be read, nothing was touched.", nome),
            };
        }

        switch (Classifica(prima))
        {
            case StatoPrimaDellAnnulla.NonCePiu:
                return new EsitoCura
                {
                    Rifiutata = true,
                    Riuscita = false,
                    Testo = Loc.T("{0}: il dispositivo non c'è più, niente da rispegnere.", "{0}: the device is no longer there, nothing to turn off again.", nome),
                };
            case StatoPrimaDellAnnulla.GiaSpento:
                // niente è stato toccato, e niente va detto toccato
                segnaAnnullata();
                return new EsitoCura
                {
                    Riuscita = true,
                    Testo = Loc.T("{0} è già disattivato, com'era prima: non è stato toccato niente.", "{0} is already disabled, as it was before: nothing was touched.", nome),
                };
        }

        var esito = spegni();
        if (!esito.Ok)
            return new EsitoCura { Riuscita = false, Testo = nonFatto(esito) };
        // Reboot-pending counts as success without rereading, because the device would still read
        // as on.
        if (esito.ServeRiavvio)
        {
            // prima del riavvio la rilettura direbbe ancora che è acceso
            segnaAnnullata();
            return new EsitoCura { Riuscita = true, Testo = fatto + " " + Loc.T("Si completa al riavvio del computer.", "It completes when the computer restarts.") };
        }

        // A 1500 ms pause gives the device time to change state before the reread.
        aspetta(1500);
        int? dopo = null;
        try { dopo = leggi(); } catch { /* rilettura mancata: l'esito resta negativo */ }
        // Only a reread showing it off counts as success; a failed reread leaves it null, which is
        // not GiaSpento.
        var giaSpento = Classifica(dopo) == StatoPrimaDellAnnulla.GiaSpento;
        if (giaSpento) segnaAnnullata();

        return new EsitoCura
        {
            Riuscita = giaSpento,
            Testo = giaSpento
                ? fatto
                : Loc.T("{0}: Windows ha accettato il comando, ma la rilettura non lo vede disattivato.", "{0}: Windows accepted the command, but checking again doesn't show it disabled.", nome),
        };
    }
}
