using System;
using System.Collections.Generic;
using System.Text.Json;
using BraleTra.Helpers;

namespace BraleTra.Services
{
    /// <summary>
    /// Un avviso da mostrare a voce alta.
    /// </summary>
    public sealed class AvvisoDaMostrare
    {
        /// <summary>
        /// Tipo, Impronta and Livello together decide whether this alert repeats one already said;
        /// Titolo and Testo play no part in that match.
        /// </summary>
        public TipoAvviso Tipo;
        public bool DaSistemare;
        /// <summary>
        /// Quando più avvisi parlano della stessa cosa, qui ci sono tutti —
        /// <see cref="Titolo"/> e <see cref="Testo"/> sono già il discorso comune.
        /// Nulla quando l'avviso è da solo.
        /// </summary>
        public List<AvvisoDaMostrare> Insieme;
        public string Titolo = "";
        public string Testo = "";
        public string Pagina = "";
        public string Risoluzione = "";

        // ---- quello che serve per non dirlo due volte uguale ----
        /// <summary>
        /// Cosa c'è dietro a questo avviso, tenuto apposta fuori dal testo — così due
        /// avvisi si riconoscono uguali senza dover rifare il testo o rileggerlo.
        /// </summary>
        public string Impronta = "";
        /// <summary>
        /// Quanto è serio.
        /// </summary>
        public int Livello = 1;
        /// <summary>
        /// Si dice una volta sola.
        /// </summary>
        public bool UnaVoltaSola;
    }

    /// <summary>
    /// Un servizio fermo uscito dalla lettura, con quello che serve per raccontarlo.
    /// </summary>
    public sealed class ServizioFermoLetto
    {
        public string Chiave = "";
        public string Nome = "";
        public string CosaServe = "";
        public string Storia = "";
        public double OreFermo;
    }

    /// <summary>
    /// Quello che si ricorda di un tipo di avviso.
    /// </summary>
    public sealed class MemoriaAvviso
    {
        public string Tipo { get; set; } = "";
        public DateTime UltimoUtc { get; set; }
        /// <summary>
        /// Tells whether the condition was still true at the last check, so a condition that clears
        /// and comes back can be told apart from one that never went away.
        /// </summary>
        public bool CondizioneAttiva { get; set; }
        public string Impronta { get; set; } = "";
        /// <summary>
        /// Quanto era serio l'avviso l'ultima volta.
        /// </summary>
        public int    Livello { get; set; }
        /// <summary>
        /// Se l'avviso è già stato detto almeno una volta.
        /// </summary>
        public bool DettoAlmenoUnaVolta { get; set; }
    }

    /// <summary>
    /// Le letture pesanti — crash e periferiche — tenute da parte insieme all'ora in
    /// cui sono state fatte.
    /// </summary>
    public sealed class LetturePesanti
    {
        public DateTime QuandoUtc { get; set; }
        public bool CrashMisurato { get; set; }
        public string CrashProgramma { get; set; } = "";
        public string CrashPercorso { get; set; } = "";
        /// <summary>
        /// -1 means "not measured", so zero episodes stays distinguishable from no reading at all.
        /// </summary>
        public int CrashEpisodi { get; set; } = -1;
        public int CrashGiorni { get; set; } = -1;
        public int CrashUltimoGiorniFa { get; set; } = -1;
        public int PerifericheGuaste { get; set; } = -1;
        public string PerifericaNome { get; set; } = "";
        public string PerifericaCategoria { get; set; } = "";
        public string PerifericaSignificato { get; set; } = "";
        /// <summary>
        /// Come si chiamava la periferica l'ultima volta che l'abbiamo guardata.
        /// </summary>
        public string PerifericaPrecedente { get; set; } = "";
    }

    /// <summary>
    /// Quello che il sentinella ha mostrato l'ultima volta — sta da parte, così
    /// si ricorda anche il giorno dopo, e non ripete due volte la stessa storia.
    /// </summary>
    public sealed class StatoAvvisi
    {
        /// <summary>
        /// Una memoria per ogni tipo d'avviso.
        /// </summary>
        public List<MemoriaAvviso> Memorie { get; set; } = new List<MemoriaAvviso>();

        // Il default c'è apposta — un JSON che non lo scrive non lascia Pesanti nullo.
        public LetturePesanti Pesanti { get; set; } = new LetturePesanti();

        /// <summary>
        /// Quando il sentinella ha dato l'ultimo avviso.
        /// </summary>
        public DateTime UltimoAvvisoUtc { get; set; }

        /// <summary>
        /// Per ogni servizio, l'ultima volta che è stato visto fermo.
        /// </summary>
        public Dictionary<string, DateTime> ServiziVistiFermiUtc { get; set; }
            = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Una memoria per il tipo — la crea al volo, e l'aggiunge alla lista così la
        /// prossima volta c'è già.
        /// </summary>
        public MemoriaAvviso Ottieni(TipoAvviso tipo)
        {
            // The type is matched by its enum name, ignoring case, so renaming a TipoAvviso member
            // orphans the memory saved under the old name.
            string nome = tipo.ToString();
            // A JSON file with "Memorie": null deserializes to a null list, so it is rebuilt here
            // before searching.
            if (Memorie == null) Memorie = new List<MemoriaAvviso>();
            foreach (MemoriaAvviso m in Memorie)
                if (m != null && string.Equals(m.Tipo, nome, StringComparison.OrdinalIgnoreCase)) return m;
            MemoriaAvviso nuova = new MemoriaAvviso { Tipo = nome };
            // Adding the new memory here means the caller's changes to it are kept with the state,
            // with no separate save step.
            Memorie.Add(nuova);
            return nuova;
        }
    }
}
