using System.Threading;
using BraleTra.Helpers;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.Services;

/// <summary>
/// Il conto degli aggiornamenti di Windows in attesa, chiesto a Windows Update (via COM, su un filo
/// STA) entro un tetto di tempo. Un conto riuscito diventa la misura di oggi
/// (<see cref="MisureDelGiorno"/>); l'ultimo esito resta per dire perché un conto non c'è.
/// </summary>
public static class ConteggioWindowsUpdate
{
    /// <summary>Il tempo massimo di una ricerca: oltre, si risponde «non finita» e la ricerca continua da sola.</summary>
    public static readonly TimeSpan Tetto = TimeSpan.FromMinutes(3);

    private const string Criterio = "IsInstalled=0 and IsHidden=0";

    private static readonly object Serratura = new();
    private static EsitoRicercaWu? _ultimo;
    private static DateTime _quando;

    /// <summary>L'esito dell'ultimo conto; null se non se n'è fatto ancora uno.</summary>
    public static EsitoRicercaWu? UltimoEsito { get { lock (Serratura) return _ultimo; } }

    /// <summary>Quando è finito l'ultimo conto.</summary>
    public static DateTime UltimoQuando { get { lock (Serratura) return _quando; } }

    /// <summary>Un conto è finito (riuscito o no).</summary>
    public static event Action? Cambiato;

    /// <summary>Conta gli aggiornamenti in attesa; aspetta al più <paramref name="tetto"/>.</summary>
    public static EsitoRicercaWu Conta(TimeSpan tetto)
    {
        var esito = new EsitoRicercaWu { Finita = false };
        var filo = new Thread(() => esito = Cerca()) { IsBackground = true, Name = "conteggio-windows-update" };
        filo.SetApartmentState(ApartmentState.STA);
        filo.Start();
        if (!filo.Join(tetto)) esito = new EsitoRicercaWu { Finita = false };
        lock (Serratura) { _ultimo = esito; _quando = DateTime.Now; }
        if (esito.Finita && esito.Riuscita) MisureDelGiorno.PubblicaAggiornamenti(esito.Disponibili);
        try { Cambiato?.Invoke(); }
        catch (Exception ex) { Log.Warn("windows-update", "avviso del conteggio: " + ex.Message); }
        return esito;
    }

    private static EsitoRicercaWu Cerca()
    {
        try
        {
            var tipo = Type.GetTypeFromProgID("Microsoft.Update.Session")
                ?? throw new InvalidOperationException("Microsoft.Update.Session non c'è");
            dynamic sessione = Activator.CreateInstance(tipo)!;
            sessione.ClientApplicationID = "BraleTra";
            dynamic risultato = sessione.CreateUpdateSearcher().Search(Criterio);
            // ResultCode: 2 riuscita, 3 riuscita con errori; gli altri sono una ricerca non riuscita.
            int codice = (int)risultato.ResultCode;
            if (codice != 2 && codice != 3) return new EsitoRicercaWu { Finita = true, Riuscita = false };
            return new EsitoRicercaWu { Finita = true, Riuscita = true, Disponibili = (int)risultato.Updates.Count };
        }
        catch (Exception ex)
        {
            Log.Warn("windows-update", "conteggio non riuscito: " + ex.Message);
            int h = ex.HResult != 0 ? ex.HResult : ex.InnerException?.HResult ?? 0;
            return new EsitoRicercaWu { Finita = true, Riuscita = false,
                Codice = h == 0 ? "" : "0x" + h.ToString("X8", System.Globalization.CultureInfo.InvariantCulture) };
        }
    }

    /// <summary>Perché gli aggiornamenti non si sono contati, in una frase; vuota se il conto è riuscito o non c'è.</summary>
    public static string PercheNonContati(EsitoRicercaWu? esito)
    {
        if (esito == null || (esito.Finita && esito.Riuscita)) return "";
        if (!esito.Finita)
            return Loc.T("Windows Update non ha risposto in tempo, quindi gli aggiornamenti in attesa non si sono potuti contare.",
                "Windows Update didn't answer in time, so the pending updates couldn't be counted.");
        var codice = DottoreWindowsUpdate.FraseDelCodice(esito.Codice);
        return Loc.T("Windows Update non è riuscito a contare gli aggiornamenti in attesa.", "Windows Update couldn't count the pending updates.")
            + (codice.Length > 0 ? " " + codice : "");
    }
}
