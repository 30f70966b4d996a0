using System;
using BraleTra.Helpers;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.ViewModels
{
    /// <summary>Voce di diario già predisposta per la UI: date e stato in forma di testo pronto, così nel template niente converter.</summary>
    public sealed class VoceCuraVista : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        bool _inLavorazione;

        public VoceCura Voce { get; }

        public VoceCuraVista(VoceCura voce) => Voce = voce;

        /// <summary>
        /// The date is formatted with the culture chosen for dates, not the current UI culture.
        /// </summary>
        public string QuandoText =>
            Voce.Quando.ToString(Loc.FormatoData("dd/MM HH:mm"), Loc.CulturaDelleDate);

        // La voce del diario è pensata per registrarla: frasi intere, "Bloccato dal criterio \"Silenzioso\"...".
        // A vederla sulla riga dello stato, invece, basta dire ciò che è stato fatto, cioè Voce.Cosa: il verbo lo dà lo stato.
        public string Cosa => CosaDellaVoce(Voce);

        internal static string CosaDellaVoce(VoceCura v)
        {
            // A null entry shows as empty text instead of throwing.
            if (v == null) return "";
            // Only a quarantined leftover that has already been deleted gets its own wording.
            // Every other entry, including a leftover still in quarantine, shows Voce.Cosa
            // unchanged.
            if (v.Ripristino != "residuo-quarantena" || !v.Cancellata) return v.Cosa;
            // Cancellata dalla quarantena: la cura era tirare via il residuo, si mostra il file originale.
            var originale = v.Dati is not null && v.Dati.TryGetValue("originale", out var o) && !string.IsNullOrWhiteSpace(o) ? o : "";
            return originale.Length > 0 ? Loc.T("Residuo tolto: {0}", "Leftover removed: {0}", originale)
                                        : Loc.T("Residuo tolto", "Leftover removed");
        }

        // Titolo e percorso separati: il percorso va nella riga piccola sotto l'intestazione.
        public string Titolo => PercorsoNelTitolo.Separa(Cosa).Item1;
        public string Percorso => PercorsoNelTitolo.Separa(Cosa).Item2;

        /// <summary>
        /// The undo label uses the full diary sentence, not the shortened Cosa.
        /// </summary>
        public string NomeAnnulla => Loc.T("Annulla: {0}", "Undo: {0}", Voce.Cosa);

        public string Esito
        {
            get
            {
                // Se l'esito ripete Cosa, non lo si mostra due volte.
                var esito = string.Equals(Voce.Esito, Voce.Cosa, StringComparison.Ordinal) ? "" : Voce.Esito;
                // A recorded post-restart outcome takes precedence. Without one, the restart
                // notice appears only while a restart step is pending and the entry has not been
                // undone.
                var secondo = !string.IsNullOrEmpty(Voce.EsitoDopoIlRiavvio) ? Voce.EsitoDopoIlRiavvio
                            : (!string.IsNullOrEmpty(Voce.DopoIlRiavvio) && !Voce.Annullata
                               ? Loc.T("Si completa al riavvio: al primo avvio dopo, BraleTra dice com'è andata.",
                                       "It completes at the restart: at the first start afterwards BraleTra tells you how it went.")
                               : "");
                // Trim removes the joining space when either part is empty, so two empty parts
                // give "".
                return (esito + " " + secondo).Trim();
            }
        }

        public bool Riuscita => Voce.Riuscita;
        /// <summary>
        /// Undo is offered only while no undo is running for this entry, so it cannot be pressed
        /// twice.
        /// </summary>
        public bool Annullabile => Voce.Annullabile && !InLavorazione;

        /// <summary>Stato della voce in quarantena: il residuo si toglie da solo dopo alcuni giorni,
        /// e fino a quel giorno si può ancora tornare indietro.</summary>
        public string Quarantena
        {
            get
            {
                if (Voce.Ripristino != "residuo-quarantena") return "";
                // Residuo già cancellato: se si conosce la data, la si mostra.
                if (Voce.Cancellata)
                    return Voce.CancellataIl is { } quando
                        ? Loc.T("Cancellato dalla quarantena il {0}: non si può più rimettere.", "Deleted from the quarantine on {0}: it can no longer be put back.",
                                       quando.ToString(Loc.FormatoData("dd/MM"), Loc.CulturaDelleDate))
                        : Loc.T("Cancellato dalla quarantena: non si può più rimettere.", "Deleted from the quarantine: it can no longer be put back.");
                // Rimessa in quarantena: lo dice già l'esito. Per le altre curate il pulsante di tornare indietro c'è ancora:
                // i giorni contano dal momento in cui il residuo è finito in quarantena, non da quando la cura l'ha annullata.
                if (Voce.Annullata) return "";
                // The days count from Voce.Quando, when the leftover entered quarantine, not from
                // any later undo. A result of zero means the file is due at the next cleanup
                // rather than in a counted number of days.
                var dopo = QuarantenaResidui.GiorniRimasti(Voce.Quando, DateTime.Now);
                return dopo != 0 ? Loc.N(dopo, "In quarantena: si cancella da solo fra un giorno.", "In quarantena: si cancella da solo fra {0} giorni.",
                                          "In quarantine: it deletes itself in one day.", "In quarantine: it deletes itself in {0} days.")
                                  : Loc.T("In quarantena: si cancella alla prossima pulizia.", "In quarantine: it's deleted at the next cleanup.");
            }
        }

        // La data in cui la voce è stata annullata.
        public string AnnullataText => Voce.Annullata && Voce.AnnullataIl is { } quando
            ? Loc.T("Annullata il {0}", "Undone on {0}", quando.ToString(Loc.FormatoData("dd/MM HH:mm"), Loc.CulturaDelleDate))
            : "";
        public bool Annullata => Voce.Annullata;

        public bool InLavorazione
        {
            get => _inLavorazione;
            // Annullabile reads InLavorazione, so it is notified whenever the flag actually
            // changes.
            set { if (SetProperty(ref _inLavorazione, value)) OnPropertyChanged(nameof(Annullabile)); }
        }

        string _esitoAnnulla = "";
        /// <summary>Cosa è successo a premere Annulla.</summary>
        public string EsitoAnnulla { get => _esitoAnnulla; set => SetProperty(ref _esitoAnnulla, value); }

        /// <summary>
        /// Call this after Voce changes underneath the view model, for example after an undo. These
        /// four properties read Voce directly and have no setter that would raise the notification.
        /// </summary>
        public void Aggiorna()
        {
            OnPropertyChanged(nameof(Annullabile));
            OnPropertyChanged(nameof(AnnullataText));
            OnPropertyChanged(nameof(Annullata));
            OnPropertyChanged(nameof(Quarantena));
        }
    }
}
