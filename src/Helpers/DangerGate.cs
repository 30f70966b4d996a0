using System.Globalization;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui.Controls;

namespace BraleTra.Helpers;

/// <summary>
/// Cancello unico per le operazioni pericolose/irreversibili.
/// Apre <see cref="ConfirmDialog"/> al posto di <c>System.Windows.MessageBox</c>,
/// e prepara il punto di ripristino prima delle operazioni rischiose.
/// </summary>
public static class DangerGate
{
    /// <summary>Per quanti minuti un punto di ripristino appena creato vale anche per le operazioni successive.</summary>
    public const int MinutiDiRiuso = 30;

    private static DateTime? _ultimoPuntoCreato;

    /// <summary>
    /// Mostra una finestra modale, centrata sulla finestra dell'app visibile.
    /// È la <b>porta d'ingresso</b> di ogni mia finestra: niente <c>ShowDialog()</c> nudi.
    /// </summary>
    internal static bool? MostraFinestra(Window dialog) => Mostra(dialog);

    private static bool? Mostra(Window dialog)
    {
        Window? owner = null;
        if (System.Windows.Application.Current is { } app)
        {
            // The main window is preferred, otherwise the first loaded, visible and active window;
            // with none, the dialog opens without an owner.
            if (app.MainWindow is { IsLoaded: true, IsVisible: true }) owner = app.MainWindow;
            if (owner is null)
                foreach (Window w in app.Windows)
                    if (w.IsLoaded && w.IsVisible && w.IsActive) { owner = w; break; }
        }
        if (owner is not null) dialog.Owner = owner;
        dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The waiting marker stays open until ShowDialog returns, because it is disposed at the
        // end of the method.
        using var attesa = BraleTra.Services.AttivitaInterfaccia.AspettaLaPersona("una domanda di conferma");
        return dialog.ShowDialog();
    }

    public static bool Confirm(string title, string message, bool annullabile,
        string testoSi = "", string testoNo = "", bool nienteAllarme = false, bool pericolo = false,
        string sottotitolo = "", string avvertenza = "", string nota = "",
        SymbolRegular icona = SymbolRegular.Empty)
        => Mostra(new ConfirmDialog(title, message, annullabile, false, testoSi, testoNo, "",
            nienteAllarme, pericolo, sottotitolo, avvertenza, nota, icona)) == true;

    /// <summary>
    /// L'errore che dice cosa è successo e <b>quale sia il passo successivo</b>.
    /// Torna <c>true</c> solo se è stato premuto il bottone di riprova.
    /// <para>
    /// <paramref name="cosaFare"/> è una frase piena, non la etichetta del bottone.
    /// </para>
    /// </summary>
    public static bool Errore(string titolo, string cosaESuccesso, string cosaFare,
        string dettagli = "", string testoRiprova = "", string sottotitolo = "")
    {
        var dialog = new FinestraDiErrore(titolo, sottotitolo, cosaESuccesso, cosaFare, dettagli, testoRiprova);
        Mostra(dialog);
        return dialog.Riprova;
    }

    /// <summary>
    /// L'errore che <b>porta con sé l'eccezione</b>: la traduco in parole e cosa fare,
    /// e metto il dettaglio tecnico sotto «Dettagli».
    /// </summary>
    public static bool Errore(string titolo, Exception errore,
        string testoRiprova = "", string sottotitolo = "")
    {
        var (cosa, dove) = MessaggioDiErrore.Spiega(errore);
        return Errore(titolo, cosa,
            dove.Length > 0 ? dove : Loc.T("Chiudi questa finestra: non c'è altro da fare.", "Close this window: there's nothing else to do."),
            MessaggioDiErrore.Dettaglio(errore), testoRiprova, sottotitolo);
    }

    /// <summary>
    /// Avviso semplice, solo informativo: nulla da chiedere né da sapere.
    /// </summary>
    public static void Avviso(string title, string message)
        => Mostra(new ConfirmDialog(title, message, true, true));

    /// <summary>
    /// Crea un punto di ripristino prima di un'operazione rischiosa. Se è spento per scelta
    /// nelle impostazioni lo salta; se ne è stato creato uno da poco, riusa quello.
    /// </summary>
    public static bool TryCreateRestorePoint(string description)
    {
        // The outcome properties are cleared at the start, so after each call they describe only
        // that call.
        UltimoMotivoPuntoNonCreato = "";
        UltimaNotaPunto = "";
        UltimoSaltatoPerScelta = false;
        if (PuntoSpentoPerScelta)
        {
            Services.Log.Info("DangerGate", "Punto di ripristino saltato (disattivato nelle impostazioni, per scelta): " + description);
            UltimaNotaPunto = SenzaPuntoPerScelta;
            UltimoSaltatoPerScelta = true;
            // A point turned off in settings counts as success, so the risky operation continues
            // without asking.
            return true;
        }

        DateTime adesso = DateTime.Now;
        // With 30 minutes of reuse, a point created at 10:00 still covers an operation at 10:29
        // but not one at 10:30.
        if (SiRiusa(_ultimoPuntoCreato, adesso))
        {
            UltimaNotaPunto = Loc.T("Vale il punto di ripristino creato alle {0}.", "The restore point created at {0} applies.",
                _ultimoPuntoCreato!.Value.ToString(Loc.FormatoData("HH:mm"), Loc.CulturaDelleDate));
            Services.Log.Info("DangerGate", "Punto di ripristino recente riusato (" + _ultimoPuntoCreato.Value.ToString("HH:mm:ss") + "): " + description);
            return true;
        }

        try
        {
            var servizio = App.Services.GetRequiredService<Services.RestorePointService>();
            var esito = servizio.CreaPunto("BraleTra - " + description);
            bool creato = esito == Services.RestorePointService.EsitoCreazione.Creato;
            UltimaNotaPunto = servizio.UltimaPreparazione ?? "";
            if (creato)
            {
                // The time is taken after creation ends, so the reuse window starts when the point
                // exists, not when it was asked for.
                _ultimoPuntoCreato = DateTime.Now;
                Services.Log.Info("DangerGate", "Punto di ripristino creato e ritrovato: " + description);
            }
            else
            {
                UltimoMotivoPuntoNonCreato = esito == Services.RestorePointService.EsitoCreazione.SenzaPermessi
                    ? Loc.T("servono i permessi di amministratore", "administrator rights are needed")
                    : servizio.UltimaDiagnosiCreazione;
                Services.Log.Warn("DangerGate", "Punto di ripristino NON creato (" + esito.ToString() + "): " + description);
            }
            return creato;
        }
        catch (Exception ex)
        {
            Services.Log.Error("DangerGate", ex);
            UltimoMotivoPuntoNonCreato = MessaggioDiErrore.PerLUtente("DangerGate", description, ex);
            return false;
        }
    }

    /// <summary>Un punto creato meno di <see cref="MinutiDiRiuso"/> minuti fa vale ancora.</summary>
    public static bool SiRiusa(DateTime? ultimo, DateTime adesso)
    {
        // A last time in the future, for example after the clock was turned back, is never reused.
        if (ultimo.HasValue && adesso >= ultimo.Value)
            return (adesso - ultimo.Value).TotalMinutes < MinutiDiRiuso;
        return false;
    }

    /// <summary>La domanda da fare quando il punto di ripristino non è stato creato, col suo motivo.</summary>
    public static string TestoSenzaPunto(string motivo)
    {
        string frase = (motivo ?? "").Trim().TrimEnd('.');
        // The reason becomes its own sentence: "servono i permessi." becomes " Servono i
        // permessi."; an empty reason adds nothing.
        if (frase.Length > 0)
            frase = " " + char.ToUpper(frase[0], CultureInfo.CurrentCulture) + frase.Substring(1) + ".";
        return Loc.T("Il punto di ripristino non è stato creato.{0} Senza, non c'è una fotografia del sistema a cui tornare se qualcosa andasse storto.\n\nProcedere lo stesso?",
            "The restore point wasn't created.{0} Without it, there's no system snapshot to go back to if something goes wrong.\n\nContinue anyway?",
            frase);
    }

    /// <summary>L'ultimo punto è stato saltato perché spento nelle impostazioni.</summary>
    public static bool UltimoSaltatoPerScelta { get; private set; }

    /// <summary>Il punto di ripristino prima delle operazioni rischiose è spento nelle impostazioni.</summary>
    public static bool PuntoSpentoPerScelta => !AppSettings.Current.RestorePointBeforeRiskyOps;

    public static string SenzaPuntoPerScelta =>
        Loc.T("Senza punto di ripristino, come da tua scelta (Impostazioni → Cosa fa da solo → Protezioni).",
            "Without a restore point, as you chose (Settings → What it does on its own → Safeguards).");

    /// <summary>La frase che annuncia il punto, o quella che dice che è spento per scelta.</summary>
    public static string FraseDelPuntoPrima(string conPunto) =>
        PuntoSpentoPerScelta ? SenzaPuntoPerScelta : conPunto;

    /// <summary>Toglie dall'inizio del testo la frase che promette il punto di ripristino.</summary>
    public static string SenzaLaPromessaDelPunto(string testo)
    {
        if (string.IsNullOrEmpty(testo)) return testo ?? "";
        foreach (string promessa in new[] { "Prima viene creato un punto di ripristino. ", "First a restore point is created. " })
            if (testo.StartsWith(promessa, StringComparison.Ordinal))
                return testo.Substring(promessa.Length);
        return testo;
    }

    public static string AvvertenzaProtezione =>
        Loc.T("Se la Protezione sistema è spenta, viene riaccesa per crearlo, e così il servizio delle copie shadow se è disattivato; l'esito lo indica.",
            "If System Protection is off, BraleTra turns it back on to create it, and the shadow copy service too if it's disabled; the result will say so.");

    /// <summary>Perché l'ultimo punto non è stato creato (vuoto se è andato bene).</summary>
    public static string UltimoMotivoPuntoNonCreato { get; private set; } = "";

    /// <summary>Nota sull'ultimo punto: riusato, saltato o preparato.</summary>
    public static string UltimaNotaPunto { get; private set; } = "";
}
