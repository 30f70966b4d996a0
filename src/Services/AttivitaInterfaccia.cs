using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;

namespace BraleTra.Services;

/// <summary>
/// Dentro a che operazione sta il blocco dell'interfaccia. Chi DICHIARA il passo racconta
/// l'operazione tutta, per quanto lunga sia:
/// "Avvio sicuro: carico l'elenco degli avvii (8 s fa)".
///
/// Importante: l'annuncio e' solo un'etichetta letta da fuori. Non attende nulla e non tocca
/// prenotazioni ne' code.</summary>
public static class AttivitaInterfaccia
{
    /// <summary>
    /// Operations still open, oldest first; entries may close in any order, not only last-in
    /// first-out.
    /// </summary>
    private static readonly List<Voce> _pila = new();
    private static readonly object _serratura = new();
    private static readonly DateTime _accensione = DateTime.UtcNow;

    /// <summary>Apre una voce; si chiude con Dispose, di solito con using.</summary>
    public static IDisposable Segna(string cosa) => Apri(cosa, false);

    /// <summary>La voce segna un'attesa DELLA PERSONA: il blocco in quei momenti e'
    /// il dialogo che chiede conferma, non un nostro programma fermo.</summary>
    public static IDisposable AspettaLaPersona(string cosa) => Apri(cosa, true);

    private static IDisposable Apri(string cosa, bool attesa)
    {
        var voce = new Voce { Cosa = string.IsNullOrWhiteSpace(cosa) ? "(senza nome)" : cosa.Trim(), Inizio = DateTime.UtcNow, Attesa = attesa };
        // Appending under the lock keeps a snapshot from seeing a half-changed list.
        try { lock (_serratura) { _pila.Add(voce); } } catch { }
        return new Chiusura(voce);
    }

    /// <summary>Tra le operazioni dichiarate attive ce n'e' una che aspetta la PERSONA:
    /// il blocco dell'interfaccia allora non e' il programma fermo ma il dialogo che
    /// chiede conferma.</summary>
    public static bool StaAspettandoLaPersona()
    {
        // Scans from the newest entry; any open waiting entry is enough, however deep it sits.
        try { lock (_serratura) { for (var i = _pila.Count - 1; i >= 0; i--) if (_pila[i].Attesa) return true; } return false; }
        catch { return false; }
    }

    /// <summary>Il racconto per le istantanee: ogni operazione ancora aperta, dalla piu'
    /// vecchia alla piu' nuova, con da quanto dura.</summary>
    public static string Racconto()
    {
        try
        {
            Voce[] copia;
            // Copies under the lock so the text is built without holding it.
            lock (_serratura) { copia = _pila.ToArray(); }

            var s = new StringBuilder();
            s.Append("--- cosa stava facendo l'interfaccia ---\n");
            s.Append("acceso da ").Append(Secondi(_accensione)).Append(" s\n");
            if (copia.Length == 0)
            {
                s.Append("nessuna operazione annunciata: il blocco non e' dentro un passo marcato.\n");
                return s.ToString();
            }
            foreach (var v in copia)
                s.Append(v.Attesa ? "aspetta la persona: " : "sta facendo: ").Append(v.Cosa).Append("  (da ").Append(Secondi(v.Inizio)).Append(" s)\n");
            return s.ToString();
        }
        catch { return ""; }
    }

    private static string Secondi(DateTime da)
    {
        try
        {
            var d = (DateTime.UtcNow - da).TotalSeconds;
            // A clock that goes back would give negative seconds; these are shown as 0.
            if (d < 0) d = 0;
            return d.ToString("F0", CultureInfo.InvariantCulture);
        }
        catch { return "?"; }
    }

    /// <summary>Solo per i test: svuota l'elenco delle operazioni aperte.</summary>
    internal static void Dimentica()
    {
        try { lock (_serratura) { _pila.Clear(); } } catch { /* si riparte vuoti, non serve di piu' */ }
    }

    private sealed class Voce
    {
        public string Cosa = "";
        public DateTime Inizio;
        public bool Attesa;
    }

    private sealed class Chiusura : IDisposable
    {
        private Voce _voce;
        public Chiusura(Voce v) => _voce = v;
        public void Dispose()
        {
            // Exchange makes a second Dispose do nothing, even when it comes from another thread.
            var v = Interlocked.Exchange(ref _voce, null);
            if (v is null) return;
            // Removes by reference, so two entries with the same text stay separate.
            try { lock (_serratura) { _pila.Remove(v); } } catch { /* morto non blocca nessuno */ }
        }
    }
}
