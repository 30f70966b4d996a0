/*
 * Builds the Home screen's status indicators from one IngressiDelleSpie snapshot, each with a
 * level string that later picks its colour and word. Componi fixes the order: cleanup, last
 * startup, updates, backup, restore points, Windows errors. An input that has a value goes through
 * Spia, which splits figure from unit and takes the word from the level. An input without one goes
 * through Manca. A value counts as absent when it is an empty string, a negative count, or a false
 * BackupLetto flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using BraleTra.Cervello.Momento;
using BraleTra.Helpers;
using BraleTra.ViewModels;

namespace BraleTra.Services;

/// <summary>
/// Alle spie della Home il livello — "ok", "informazione", "da-guardare", "da-sistemare",
/// "sconosciuto" — e quindi il colore e la parola.
/// </summary>
public static class SpieDelloStato
{
    /* Il backup da sistemare resta «da sistemare»; invecchiato, o sullo stesso disco, è «da
       guardare». */
    public static string LivelloDelBackup(StatoDelBackup s, DateTime adesso, bool stessoDisco = false)
    {
        // The third value from PezzoDelBackup is not used. "da-sistemare" outranks both staleness
        // and the same-disk flag, so an aged backup that also needs fixing still reports
        // "da-sistemare".
        var (invecchiato, daSistemare, _) = ContoDelleCose.PezzoDelBackup(s, adesso);
        if (daSistemare) return "da-sistemare";
        return invecchiato || stessoDisco ? "da-guardare" : "ok";
    }

    /// <summary>
    /// The null-conditional makes a null verdict and a verdict with a null Livello both give
    /// "sconosciuto". Any level other than "ok" or "verifica" falls to "informazione".
    /// </summary>
    public static string LivelloDelRipristino(VerdettoRipristino v) => v?.Livello switch {
        "ok" => "ok",
        "verifica" => "da-guardare",
        null => "sconosciuto",
        _ => "informazione"
    };

    /// <summary>
    /// Counts are formatted with the user's current culture, the same culture the rest of the
    /// indicator text is shown in.
    /// </summary>
    private static string Numero(int n) => n.ToString(CultureInfo.CurrentCulture);

    /// <summary>
    /// Costruisce una spia dal testo: la cifra e l'unità separate, e la parola del livello se
    /// non ne viene data una.
    /// </summary>
    private static SpiaDelloStato Spia(string chiave, string nome, string testo, string nota,
                                       string livello, string icona, string? parola = null)
    {
        // The unit is stored with its own spacing. A unit beginning with '%' is attached straight
        // to the figure. Any other non-empty unit gets a leading space, so figure "12" with unit
        // "GB" reads "12 GB".
        var (cifra, unita) = TestiVitali.CifraEUnita(testo);
        return new SpiaDelloStato(chiave, nome, cifra,
                                  unita.Length == 0 || unita.StartsWith('%') ? unita : " " + unita,
                                  nota, livello, parola ?? ParoleDegliStati.Parola(livello), icona, false);
    }

    /* La spia che non ha ancora un valore: «In lettura» se la si sta leggendo, altrimenti
       «sconosciuto». */
    private static SpiaDelloStato Manca(IngressiDelleSpie i, string chiave, string nome, string icona)
    {
        // The key is matched ordinally against the keys currently being read. While the global
        // reading phase is on, every missing indicator shows "In lettura" and carries the true
        // reading flag instead of the unknown word.
        bool inLettura = i.FaseDiLettura || i.LettureInCorso.Contains(chiave, StringComparer.Ordinal);
        return inLettura
            ? new SpiaDelloStato(chiave, nome, "", "", "", "sconosciuto", Loc.T("In lettura", "Reading"), icona, true)
            : new SpiaDelloStato(chiave, nome, "", "", "", "sconosciuto", ParoleDegliStati.Parola("sconosciuto"), icona, false);
    }

    private static SpiaDelloStato Accensione(IngressiDelleSpie i)
    {
        string nome = Loc.T("Ultimo avvio", "Last startup");
        // An empty text from ParoleDellAccensione means no startup time is known yet. An empty
        // level defaults to "informazione". An empty word is passed as null, so Spia derives the
        // word from the level.
        var (testo, parola, livello, _) = StartupViewModel.ParoleDellAccensione(i.Accensione, i.Adesso);
        // The last startup indicator appears only when a startup time is known.
        if (testo.Length == 0) return Manca(i, "accensione", nome, "Timer20");
        return Spia("accensione", nome, testo, Loc.T("tempo di accensione", "time to start"),
                    livello.Length > 0 ? livello : "informazione", "Timer20", parola.Length > 0 ? parola : null);
    }

    /// <summary>Le spie della Home, nel loro ordine e con il loro livello.</summary>
    public static IReadOnlyList<SpiaDelloStato> Componi(IngressiDelleSpie i) => new[]
    {
        string.IsNullOrEmpty(i.Pulizia)
            ? Manca(i, "pulizia", Loc.T("Pulizia disponibile", "Cleanup available"), "Broom20")
            : Spia("pulizia", Loc.T("Pulizia disponibile", "Cleanup available"),
                   i.Pulizia, Loc.T("da togliere", "to remove"), "informazione", "Broom20"),

        Accensione(i),

        i.Aggiornamenti < 0
            ? Manca(i, "aggiornamenti", Loc.T("Aggiornamenti", "Updates"), "ArrowDownload20")
            : Spia("aggiornamenti", Loc.T("Aggiornamenti", "Updates"),
                   Numero(i.Aggiornamenti), Loc.T("di Windows, in attesa", "from Windows, waiting"),
                   i.AggiornamentiAPosto ? "ok" : "da-guardare", "ArrowDownload20"),

        !i.BackupLetto
            ? Manca(i, "backup", Loc.T("Backup", "Backup"), "CloudArrowUp20")
            : Spia("backup", Loc.T("Backup", "Backup"), i.BackupTesto, i.BackupNota,
                   LivelloDelBackup(i.Backup, i.Adesso), "CloudArrowUp20"),

        i.Punti < 0
            ? Manca(i, "ripristino", Loc.T("Punti di ripristino", "Restore points"), "History20")
            : Spia("ripristino", Loc.T("Punti di ripristino", "Restore points"),
                   Numero(i.Punti), Loc.T("per tornare indietro", "to go back"),
                   LivelloDelRipristino(i.Ripristino), "History20"),

        i.Errori < 0
            ? Manca(i, "errori", Loc.T("Errori di Windows", "Windows errors"), "Warning20")
            : Spia("errori", Loc.T("Errori di Windows", "Windows errors"),
                   Numero(i.Errori), i.ErroriDaControllare ? Loc.T("da controllare, 7 giorni", "to check, 7 days") : Loc.T("registrati in 7 giorni", "logged in 7 days"),
                   i.LivelloErrori, "Warning20")
    };
}
