using System;
using System.IO;
using BraleTra.Helpers;

namespace BraleTra.Services.Protezione;

/// <summary>
/// L'esito dell'ultimo controllo di integrità, raccolto in un punto solo, e il
/// segno "avvertimento già mostrato" perché non ricompaia a ogni avvio.
/// </summary>
/// <remarks>
/// <list type="bullet">
///   <item><description><see cref="ManomissioneCerta"/> dice se l'ultimo controllo
///   ha trovato file non corrispondenti.</description></item>
///   <item><description><see cref="AvvisoGiaMostrato"/> /
///   <see cref="SegnaAvvisoMostrato"/> fanno comparire il popup di avviso <b>una
///   sola volta per versione</b>, non a ogni avvio.</description></item>
/// </list>
/// </remarks>
public static class StatoProtezione
{
    /// <summary>
    /// Guards both _ultimo and _quandoUtc together, so a reader never sees an outcome paired with
    /// the time of a different check.
    /// </summary>
    private static readonly object Serratura = new();

    /// <summary>
    /// Starts as a fresh EsitoIntegrita rather than null, so Ultimo and ManomissioneCerta can be
    /// read before any check has run.
    /// </summary>
    private static EsitoIntegrita _ultimo = new();
    private static DateTime _quandoUtc = DateTime.MinValue;

    /// <summary>
    /// L'esito dell'ultimo controllo. Se nessuno è stato ancora fatto, uno
    /// nuovo, con i valori di partenza.
    /// </summary>
    public static EsitoIntegrita Ultimo
    {
        get
        {
            // The lock only makes the reference read consistent with Registra; the returned object
            // itself is shared, not copied here.
            lock (Serratura) return _ultimo;
        }
    }

    /// <summary>Quando è stato fatto l'ultimo controllo (UTC), o
    /// <see cref="DateTime.MinValue"/> se mai.</summary>
    public static DateTime QuandoUtc
    {
        get
        {
            lock (Serratura) return _quandoUtc;
        }
    }

    /// <summary>
    /// Registra l'esito. Un esito con manomissione già registrato non viene
    /// sostituito da uno senza.
    /// </summary>
    public static void Registra(EsitoIntegrita esito)
    {
        // A null outcome is ignored and leaves both the outcome and its time unchanged.
        if (esito == null) return;
        lock (Serratura)
        {
            // Un esito migliore non sostituisce uno già registrato, per nessun
            // motivo: la sola via per tornare a "corretto" sono i collaudi, che
            // non passano da qui.
            if (_ultimo != null && _ultimo.ManomissioneCerta && !esito.ManomissioneCerta) return;
            // The time is updated only when the outcome is accepted, so a rejected clean result
            // leaves QuandoUtc at the earlier tampered check.
            _ultimo = esito;
            _quandoUtc = DateTime.UtcNow;
        }
    }

    /// <summary>Solo per i collaudi: riporta tutto allo stato iniziale per ripartire da
    /// un caso noto. Il codice vero non deve mai usarlo.</summary>
    internal static void Azzera()
    {
        lock (Serratura)
        {
            // Back to the same starting state as the field initialisers, including the MinValue
            // time.
            _ultimo = new();
            _quandoUtc = DateTime.MinValue;
        }
    }

    /// <summary>Se l'ultimo controllo ha trovato una manomissione certa. Vedi
    /// <see cref="EsitoIntegrita.ManomissioneCerta"/>.</summary>
    public static bool ManomissioneCerta => Ultimo.ManomissioneCerta;

    /// <summary>
    /// I segnali di analisi, letti <b>adesso</b> (non l'ultimo memorizzato).
    /// </summary>
    public static RilevamentoAnalisi Analisi() => SegnaliDiAnalisi.Guarda();

    // ------------------------------------------------------------ le delicate

    /// <summary>
    /// Dice se le operazioni delicate vanno sospese: quando l'installazione è
    /// manomessa o quando un debugger è agganciato.
    /// </summary>
    /// <remarks>
    /// <b>In caso di errore</b> risponde <b>false</b>.
    /// </remarks>
    public static bool DelicateSospese(out string motivo)
    {
        motivo = "";
        try
        {
            // Tampering is checked before the debugger so its message wins when both hold.
            if (ManomissioneCerta)
            {
                motivo = Loc.T(
                    "Alcuni file di BraleTra non corrispondono alla versione ufficiale, quindi questa operazione è sospesa. Reinstalla BraleTra da sito-ufficiale.example e riprova.",
                    "Some BraleTra files don't match the official version, so this operation is on hold. Reinstall BraleTra from sito-ufficiale.example and try again.");
                return true;
            }
            // Analisi reads the signals now on every call, so attaching or detaching a debugger
            // takes effect at once.
            if (Analisi().DebuggerAgganciato)
            {
                motivo = Loc.T(
                    "Questa operazione è sospesa finché un debugger (uno strumento per sviluppatori) resta agganciato a BraleTra.",
                    "This operation is on hold while a debugger (a developer tool) is attached to BraleTra.");
                return true;
            }
        }
        catch (Exception)
        {
            // Any failure while checking, including inside Loc.T, lets the operation go ahead
            // rather than blocking it.
            return false;
        }
        return false;
    }

    /// <summary>La metà di serie: chi non usa il motivo non deve leggere una variabile.</summary>
    public static bool DelicateSospese() => DelicateSospese(out _);

    /// <summary>
    /// La nota che il report tecnico porta con sé quando l'installazione non
    /// torna, o stringa vuota se tutto è in ordine.
    /// </summary>
    public static string NotaPerIlReport()
    {
        try
        {
            if (!ManomissioneCerta) return "";
            return Loc.T(
                "installazione non verificata",
                "unverified installation");
        }
        catch (Exception)
        {
            // A failure leaves the report without the note instead of failing the report.
            return "";
        }
    }

    // ------------------------------------------------------- l'avviso una volta

    /// <summary>Il segno dell'avviso già mostrato: <b>un file di testo con la versione
    /// dentro</b>, nella cartella dei dati. Stringa vuota se la cartella non si può
    /// creare.</summary>
    private static string PercorsoSegno()
    {
        try
        {
            // CreateDirectory on every lookup means both reading and writing the mark make the
            // folder if needed; a failure yields "" for callers to check.
            var dir = Path.Combine(PortablePaths.DataDir, "protezione");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "avviso-mostrato.txt");
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// Se l'avviso è stato già mostrato per questa versione.
    /// </summary>
    public static bool AvvisoGiaMostrato(string versione)
    {
        try
        {
            var f = PercorsoSegno();
            // No path or no file reads as "not yet shown", so the warning appears again.
            if (string.IsNullOrEmpty(f) || !File.Exists(f)) return false;
            // Both sides are trimmed and compared ignoring case, matching what SegnaAvvisoMostrato
            // writes; a null version compares as "".
            return string.Equals(File.ReadAllText(f).Trim(), (versione ?? "").Trim(),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Segna l'avviso come mostrato per la versione in corso. Se non
    /// riesce a scrivere il file, pazienza: al prossimo avvio ricompare, e non
    /// è tanto male — meglio un popup in più che dimenticarne uno importante.</summary>
    public static void SegnaAvvisoMostrato(string versione)
    {
        try
        {
            var f = PercorsoSegno();
            if (string.IsNullOrEmpty(f)) return;
            // Only the current version is kept, so any newer version shows the warning again once.
            File.WriteAllText(f, (versione ?? "").Trim());
        }
        catch (Exception)
        {
            // Si riprova all'avvio dopo: finché non ci riesce l'avviso ricompare.
        }
    }
} // class StatoProtezione
