using System;
using BraleTra.Cervello.Momento;

namespace BraleTra.Cervello;

// DOMANDE DI STATO
//
// Quando qualcuno chiede "il backup è configurato?" o "quand'ho fatto
// l'ultimo backup?" sta facendo una domanda sullo STATO del backup, non sta
// chiedendo di aprire qualcosa.
internal static class DomandeDiStato
{
    /// <summary>True se la frase, pulita, è una domanda sullo stato del backup.</summary>
    public static bool ChiedeStatoBackup(string fraseNormalizzata)
    {
        // Unlike the other recognizers, a whitespace-only string gets through here, but it matches
        // nothing and still gives false.
        if (string.IsNullOrEmpty(fraseNormalizzata)) return false;
        // Both conditions are needed: the word backup without a question form ("apri il backup")
        // is a request to open, not a question about state.
        if (!Contiene(fraseNormalizzata, ParoleBackup)) return false;
        return Contiene(fraseNormalizzata, FormuleDiDomanda);
    }

    /// <summary>
    /// No check for empty pieces: every entry in the lists here has to stay non-empty, or every
    /// phrase would match.
    /// </summary>
    private static bool Contiene(string frase, string[] pezzi)
    {
        foreach (string pezzo in pezzi)
        {
            if (frase.Contains(pezzo, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>Forme che fanno capire che qui si fa una DOMANDA, non si
    /// chiede di aprire niente.</summary>
    private static readonly string[] FormuleDiDomanda =
    {
        "e configurat", "e gia configurat", "e attivo", "e attiva", "e impostat", "e acceso", "e spento",
        "e pronto", "risulta", "e in funzione", "funziona", "ho un", "ho gia", "c e un", "c e gia", "esiste un",
        "ne ho un", "quando e stato", "quando l ho", "quando lo ho", "a quando risale", "da quanto",
        "quanto tempo fa", "ultima volta", "l ultimo", "com e messo", "come e messo", "com e messa",
        "come sta", "mi dici se", "dimmi se", "sai se", "verifica se", "controlla se", "ho fatto"
    };

    /// <summary>
    /// "backupp" covers a common typo; the match is on substrings, so "backup" also finds "backupp"
    /// and "backups".
    /// </summary>
    private static readonly string[] ParoleBackup =
    {
        "backup", "copia di sicurezza", "copie di sicurezza", "copia dei file", "salvataggio automatico",
        "backupp"
    };
}
