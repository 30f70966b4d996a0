using System.Collections.Generic;

namespace BraleTra.Services.Risoluzioni
{
    /// <summary>Esito della verifica di integrità: lo stato e il motivo.</summary>
    public sealed class EsitoIntegrita
    {
        /// <summary>
        /// Its default is the first member of StatoIntegrita until it is set.
        /// </summary>
        public StatoIntegrita Stato { get; set; }
        public string Motivo { get; set; } = "";
    }

    /// <summary>Esito della manutenzione di integrità: il testo da mostrare e che la riparazione è riuscita (o no).</summary>
    public sealed class EsitoRiparazioneIntegrita
    {
        // Il testo da mostrare, seguito dalle righe dei passi.
        public string TestoConPassi => Righe.Count == 0
            ? Testo
            : (Testo + " " + string.Join(" ", Righe)).Trim();
        /// <summary>
        /// Riuscita and EsitoNonLeggibile are separate flags: an unreadable outcome is not the same
        /// as a failure, as SfcRimandato shows by setting only EsitoNonLeggibile.
        /// </summary>
        public bool Riuscita { get; set; }
        public bool EsitoNonLeggibile { get; set; }
        public bool ServeRiavvio { get; set; }
        public bool AncoraAlLavoro { get; set; }
        public string Testo { get; set; } = "";
        /// <summary>
        /// These are the step lines that TestoConPassi appends after Testo, joined by spaces; when
        /// the list is empty, Testo is returned untrimmed.
        /// </summary>
        public List<string> Righe { get; } = new();

        /// <summary>
        /// L'esito per un SFC non avviato perché DISM è ancora al lavoro:
        /// non leggibile, con la spiegazione per l'utente.
        /// </summary>
        internal static EsitoRiparazioneIntegrita SfcRimandato() => new EsitoRiparazioneIntegrita
        {
            EsitoNonLeggibile = true,
            Testo = Helpers.Loc.T(
                "SFC non è stato avviato: DISM sta ancora lavorando e due riparazioni " +
                "di Windows insieme non si fanno. Quando DISM ha finito, avvia di nuovo " +
                "il controllo dei file.",
                "SFC wasn't started: DISM is still working and two Windows repairs " +
                "aren't run together. When DISM has finished, start the file check again.")
        };
    }
}
