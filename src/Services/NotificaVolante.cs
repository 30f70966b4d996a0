using System;
using System.Diagnostics;
using Forms = System.Windows.Forms;

namespace BraleTra.Services;

/// <summary>
/// La notifica della sentinella: prima quella moderna del centro notifiche, e se Windows non la offre
/// il fumetto dell'icona nell'area di notifica. Se l'utente ha spento le notifiche dell'app non si
/// mostra nulla.
/// </summary>
public sealed class NotificaVolante : INotificatoreAvvisi, IDisposable
{
    private readonly Forms.NotifyIcon _icona;
    private readonly bool _propria;   // false quando l'icona è quella del vassoio: non la si nasconde né la si chiude
    private Action? _alClic;   // il clic sul fumetto è un solo gesto: chi lo invoca non torna più

    public bool HaMostrato { get; private set; }

    public NotificaVolante(Forms.NotifyIcon? vassoio = null)
    {
        _propria = vassoio == null;
        _icona = vassoio ?? new Forms.NotifyIcon
        {
            Icon = CaricaIcona(),
            Text = "BraleTra",
            Visible = true,
        };
        // The action is cleared before it is invoked, so a second click does nothing and the
        // closure is not kept.
        _icona.BalloonTipClicked += (_, _) =>
        {
            var azione = _alClic;
            _alClic = null;
            try { azione?.Invoke(); }
            catch (Exception ex) { Log.Warn("sentinella", "clic sulla notifica: " + ex.Message); }
        };
    }

    /// <summary>Se è stata cliccata la notifica (e quindi BraleTra è stato riaperto).</summary>
    public bool Cliccata { get; private set; }
    /// <summary>Se la notifica è quella del centro notifiche.</summary>
    public bool Moderna { get; private set; }

    /// <inheritdoc/>
    public bool Mostra(AvvisoDaMostrare avviso, Action quandoCliccato)
    {
        if (avviso == null) return false;

        // La pagina e la risoluzione viaggiano come argomenti della riapertura; la risoluzione solo se
        // si è scelto "Sistemalo ora".
        string pagina = avviso.Pagina ?? "";
        string cura = avviso.Risoluzione ?? "";
        // The "Sistemalo ora" button appears only when the warning has a repair. The callback runs
        // on a WinRT thread.
        var esito = NotificaDiWindows.Mostra(avviso.Titolo ?? "BraleTra", avviso.Testo ?? "", cura.Length > 0,
            cosa =>
            {
                Cliccata = true;
                // The repair is passed on only when the Fix button was chosen. The body or the
                // Open button reopens just the page.
                RiapriBraleTra(pagina, cosa == NotificaDiWindows.ArgomentoSistemalo ? cura : "");
            });
        if (esito == NotificaDiWindows.Esito.Mostrata)
        {
            HaMostrato = true;
            Moderna = true;
            // Sarebbero due avvisi per la stessa cosa: l'icona del fumetto non serve più.
            if (_propria) try { _icona.Visible = false; } catch { }
            return true;
        }
        // Le notifiche di BraleTra spente nelle impostazioni di Windows: il fumetto NON si mostra – sarebbe un modo
        // per aggirare quel rifiuto.
        if (esito == NotificaDiWindows.Esito.Spente) return false;
        // Altrimenti si scende al fumetto classico.

        try
        {
            _alClic = () =>
            {
                Cliccata = true;
                RiapriBraleTra(pagina, cura);
            };
            // The balloon has no buttons, so a click on it always passes the repair as well.
            _icona.ShowBalloonTip(10000, avviso.Titolo ?? "BraleTra", avviso.Testo ?? "", Forms.ToolTipIcon.Warning);
            HaMostrato = true;
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn("sentinella", "notifica non mostrata: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Riapre BraleTra dalla notifica. La pagina (e la risoluzione) viaggiano come argomenti
    /// <c>--apri</c> e <c>--sistemalo</c>.
    /// </summary>
    /// <returns>Vuoto se partita, altrimenti il perché.</returns>
    public static string RiapriBraleTra(string pagina, string risoluzione)
    {
        try
        {
            // An empty path is reported as a reason instead of starting a process with no file.
            string exe = Process.GetCurrentProcess().MainModule?.FileName ?? "";
            if (exe.Length == 0)
            {
                return "percorso di BraleTra non trovato";
            }
            var psi = new ProcessStartInfo(exe) { UseShellExecute = true };
            if (!string.IsNullOrWhiteSpace(pagina))
            {
                // ArgumentList quotes each item by itself, so a page or a repair containing spaces
                // stays one argument.
                psi.ArgumentList.Add("--" + "apri");
                psi.ArgumentList.Add(pagina);
            }
            if (!string.IsNullOrWhiteSpace(risoluzione))
            {
                psi.ArgumentList.Add("--" + "sistemalo");
                psi.ArgumentList.Add(risoluzione);
            }
            // Only the Process handle is released. The started app keeps running.
            using (Process.Start(psi))
            { }
            return "";
        }
        catch (Exception ex)
        {
            Log.Warn("sentinella", "BraleTra non riaperto dalla notifica: " + ex.Message);
            return ex.Message;
        }
    }

    /// <summary>L'icona del file in esecuzione, o quella generica delle applicazioni.</summary>
    private static System.Drawing.Icon CaricaIcona()
    {
        try
        {
            string? exe = Process.GetCurrentProcess().MainModule?.FileName;
            if (!string.IsNullOrEmpty(exe))
                return System.Drawing.Icon.ExtractAssociatedIcon(exe) ?? System.Drawing.SystemIcons.Application;
        }
        catch { }
        return System.Drawing.SystemIcons.Application;
    }

    /// <summary>
    /// The icon is hidden before it is disposed, so it does not linger in the notification area.
    /// </summary>
    public void Dispose()
    {
        try
        {
            if (_propria) { _icona.Visible = false; _icona.Dispose(); }
        }
        catch { }
        // Se la notifica mostrata era quella del centro notifiche, la si toglie anche da lì.
        if (Moderna)
            try { NotificaDiWindows.TogliDalCentroNotifiche(); } catch { }
    }
}
