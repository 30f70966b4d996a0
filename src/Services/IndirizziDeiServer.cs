using System;

namespace BraleTra.Services;

/// <summary>
/// Gli indirizzi dei server di BraleTra (statistiche, recensioni, contatore delle installazioni,
/// codice del PC, aggiornamenti, misura della velocità, rapporti d'errore) e dei DNS pubblici che si
/// misurano. Ognuno si sposta con la sua impostazione,
/// una variabile d'ambiente, per esempio su un server di prova in http://127.0.0.1:PORTA/;
/// senza impostazione resta quello di serie.
/// </summary>
public static class IndirizziDeiServer
{
    public const string Statistiche = "BRALETRA_STATISTICHE";
    public const string Recensioni = "BRALETRA_RECENSIONI";
    public const string Contatore = "BRALETRA_CONTATORE";
    public const string Portale = "BRALETRA_PORTALE";
    public const string Aggiornamenti = "BRALETRA_AGGIORNAMENTI";
    public const string Velocita = "BRALETRA_VELOCITA";
    public const string Rapporti = "BRALETRA_RAPPORTI";
    public const string Dns = "BRALETRA_DNS";

    /// <summary>L'indirizzo base (con la barra in fondo): quello dell'impostazione se c'è, altrimenti quello di serie.</summary>
    public static string Base(string impostazione, string diSerie)
    {
        var v = Indirizzo(impostazione, diSerie);
        return v.EndsWith('/') ? v : v + "/";
    }

    /// <summary>L'indirizzo così com'è (per esempio un IP): quello dell'impostazione se c'è, altrimenti quello di serie.</summary>
    public static string Indirizzo(string impostazione, string diSerie)
    {
        var v = (Environment.GetEnvironmentVariable(impostazione) ?? "").Trim();
        return v.Length == 0 ? diSerie : v;
    }
}
