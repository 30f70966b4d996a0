using System;
using System.Collections.Generic;
using System.Linq;

namespace BraleTra.Helpers;

/// <summary>
/// Un file di testo di BraleTra, letto e cambiato attraverso una coda di cambi, così da
/// non dover pensare ogni volta a come va fatto a mano.
/// </summary>
/// <typeparam name="T">Una voce del file.</typeparam>
/// <remarks>
/// I cambi si accodano e si scrivono uno per volta: ogni giro rilegge il file, vi applica
/// i cambi in attesa per lo stesso percorso e lo riscrive. Se il file non si può
/// scrivere i cambi restano in coda e si ritenta. Una lettura restituisce il file
/// insieme ai cambi ancora in attesa.
/// </remarks>
public sealed class FileInCoda<T> where T : class
{
    private readonly Func<string> _percorso;
    private readonly Func<string, List<T>> _interpreta;
    private readonly Func<List<T>, string> _scrivi;
    private readonly string _cosa;
    private readonly bool _conRiserva;
    private readonly Action<StatoLettura>? _dopoLaLettura;
    /// <summary>
    /// The text being written right now; readers use it in place of a file that may be
    /// half-written.
    /// </summary>
    private string? _testoInScrittura;
    /// <summary>
    /// Goes up by one after every write attempt, so a reader can tell that a write ended while it
    /// was reading.
    /// </summary>
    private long _scritture;
    private readonly Action _scriviInAttesa;
    private readonly object _stato = new();
    /// <summary>
    /// Keeps disk rounds one at a time; _stato only guards the queue and is held briefly.
    /// </summary>
    private readonly object _disco = new();
    private readonly List<Cambio> _inAttesa = new();
    private string _percorsoInScrittura = "";

    private readonly record struct Cambio(string Percorso, Func<List<T>, List<T>> Applica);

    /// <summary><paramref name="cosa"/> è il nome del file nei messaggi del registro.</summary>
    public FileInCoda(Func<string> percorso, Func<string, List<T>> interpreta,
        Func<List<T>, string> scrivi, string cosa, bool conRiserva = true,
        Action<StatoLettura>? dopoLaLettura = null)
    {
        _percorso = percorso;
        _interpreta = interpreta;
        _scrivi = scrivi;
        _cosa = cosa;
        _conRiserva = conRiserva;
        _dopoLaLettura = dopoLaLettura;
        _scriviInAttesa = ScriviInAttesa;
    }

    /// <summary>
    /// Cambia il file. Il cambio si accoda; dal filo della grafica la scrittura passa alla
    /// coda del disco, altrimenti si fa subito.
    /// </summary>
    public void Cambia(Func<List<T>, List<T>> cambio)
    {
        // The path is taken when the change is queued, so a later change of path does not move
        // changes already in the queue.
        lock (_stato) _inAttesa.Add(new Cambio(_percorso(), cambio));
        if (FiloGrafico.SonoQui) CodaSuDisco.Accoda(_scriviInAttesa);
        else ScriviInAttesa();
    }

    /// <summary>Quel che c'è sul file insieme a quanto sta ancora in attesa.</summary>
    public EsitoLettura<List<T>> Leggi()
    {
        var percorso = _percorso();
        // A read that overlaps a write is repeated up to three times, then returned as it stands.
        for (var tag = 0; ; tag++)
        {
            string? inScrittura;
            Cambio[] inAttesa;
            long scritture;
            lock (_stato)
            {
                inScrittura = string.Equals(_percorsoInScrittura, percorso, StringComparison.OrdinalIgnoreCase)
                    ? _testoInScrittura : null;
                inAttesa = _inAttesa
                    .Where(c => string.Equals(c.Percorso, percorso, StringComparison.OrdinalIgnoreCase)).ToArray();
                scritture = _scritture;
            }

            // While a write is in progress its text is parsed rather than the file, and the
            // changes taken from the queue are no longer there, so nothing is missed or applied
            // twice.
            var esito = inScrittura is null
                ? LeggiDalFile(percorso)
                : new EsitoLettura<List<T>> { Stato = StatoLettura.Letto, Valore = _interpreta(inScrittura) };

            // Se intanto si è conclusa una scrittura, quel che si è letto può essere già
            // vecchio: si rilegge, al più tre volte.
            if (inScrittura is null && tag < 3)
            {
                bool appenaFinita;
                lock (_stato) appenaFinita = _scritture != scritture;
                if (appenaFinita) continue;
            }

            return inAttesa.Length == 0 ? esito : new EsitoLettura<List<T>>
            {
                Stato = esito.Stato,
                Valore = ConICambi(esito.Valore, inAttesa),
            };
        }
    }

    private EsitoLettura<List<T>> LeggiDalFile(string percorso)
    {
        var esito = LetturaSicura.Leggi(percorso, _interpreta, _cosa);
        _dopoLaLettura?.Invoke(esito.Stato);
        return esito;
    }

    /// <summary>Una lista null vale come lista vuota; i cambi si applicano in ordine.</summary>
    private static List<T> ConICambi(List<T>? lista, IEnumerable<Cambio> cambi)
    {
        lista ??= new List<T>();
        foreach (var cambio in cambi) lista = cambio.Applica(lista);
        return lista;
    }

    private void ScriviInAttesa()
    {
        lock (_disco)
        {
            Cambio[] giro;
            do
            {
                // I primi cambi in coda per lo stesso file si scrivono insieme.
                lock (_stato)
                {
                    // Returning here skips Riprova: an empty queue needs no retry.
                    if (_inAttesa.Count == 0) return;
                    var percorso = _inAttesa[0].Percorso;
                    giro = _inAttesa.TakeWhile(c => string.Equals(c.Percorso, percorso,
                        StringComparison.OrdinalIgnoreCase)).ToArray();
                }
            }
            while (ScriviIlGiro(giro));

            // Reached only when a round fails; the remaining changes stay queued for a retry.
            CodaSuDisco.Riprova(_scriviInAttesa);
        }
    }

    /// <summary>Legge il file, vi applica i cambi del giro e lo riscrive. True se il giro
    /// è andato a termine.</summary>
    private bool ScriviIlGiro(Cambio[] giro)
    {
        var percorso = giro[0].Percorso;
        string testo;
        bool scritto;
        try
        {
            var esito = LeggiDalFile(percorso);
            // A file that could not be read properly is never overwritten, or its contents would
            // be replaced by the changes alone.
            if (!esito.SiPuoScrivere) return false;        // non si tocca disco che non si sa cosa tenga
            testo = _scrivi(ConICambi(esito.Valore, giro));
        }
        catch (Exception ex)
        {
            // Un cambio che non si applica si scarta, perché ritentarlo fallirebbe ancora.
            Services.Log.Warn("disco", _cosa + ": cambio scartato: " + ex.Message);
            // Removes from the front of the queue; this assumes the front is still this round,
            // since only rounds under _disco take items out.
            lock (_stato) _inAttesa.RemoveRange(0, giro.Length);
            return true;
        }

        lock (_stato)
        {
            // Taken out before writing so that readers do not apply them on top of
            // _testoInScrittura twice.
            _inAttesa.RemoveRange(0, giro.Length);
            _percorsoInScrittura = percorso;
            _testoInScrittura = testo;
        }

        scritto = false;
        try
        {
            scritto = AtomicFile.WriteAllText(percorso, testo, _conRiserva);
        }
        finally
        {
            lock (_stato)
            {
                _testoInScrittura = null;
                _scritture++;
                // On failure or an exception the round goes back to the front, keeping the order
                // of the changes.
                if (!scritto) _inAttesa.InsertRange(0, giro);
            }
        }
        if (!scritto) Services.Log.Warn("disco", _cosa + ": file non scritto, si ritenta.");
        return scritto;
    }
}
