using BraleTra.Services.Risoluzioni;

namespace BraleTra.ViewModels;

public partial class DiagnosticViewModel
{
    /// <summary>Un segnale di una scheda, come lo mostra la pagina: il suo testo, la voce di Avvio e processi
    /// a cui porta, e se da qui si può togliere il guaio dal conto.</summary>
    public sealed class SegnaleVista
    {
        public SegnaleVista(SegnaleGuaio segnale, string? chiaveDelGuaio, bool puoNonContare)
        {
            Segnale = segnale;
            ChiaveDelGuaio = chiaveDelGuaio ?? "";
            PuoNonContare = puoNonContare;
        }

        public SegnaleGuaio Segnale { get; }
        /// <summary>La chiave della scheda a cui il segnale appartiene.</summary>
        public string ChiaveDelGuaio { get; }
        /// <summary>Solo il primo segnale di una scheda che si può ignorare porta il tasto «non contare».</summary>
        public bool PuoNonContare { get; }

        public string Codice => Segnale.Codice ?? "";
        public GravitaGuaio Gravita => Segnale.Gravita;
        public string Titolo => Segnale.Titolo ?? "";
        public string Dettaglio => Segnale.Dettaglio ?? "";
        public string Quando => Segnale.Quando ?? "";
        public string VoceDaCercare => Segnale.VoceDaCercare ?? "";
        public bool HaVoce => VoceDaCercare.Length > 0;
    }
}
