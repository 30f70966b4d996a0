using System.Collections.Concurrent;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.ViewModels;

public partial class DiagnosticViewModel
{
    public sealed class TesseraGuaio : INotifyPropertyChanged
    {
        public TesseraGuaio(string chiave, string titolo, GuaioVista vista)
        {
            Chiave = chiave;
            Titolo = titolo;
            Vista = vista;
            vista.Chiave = chiave;
            // Forwards changes of the row word so that screen readers hear the updated
            // NomeParlato.
            vista.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == "ParolaDellaRiga")
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NomeParlato)));
            };
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public string Chiave { get; }
        public string Titolo { get; }
        public GuaioVista Vista { get; }

        // Il nome che legge l'assistente vocale: titolo più la parola della riga.
        public string NomeParlato => Titolo + ", " + Vista.ParolaDellaRiga;

        public override string ToString() => NomeParlato;
    }

    public sealed record RiassuntoGuai(string Titolo, string Sotto, string Conto,
        int APosto, int DaGuardare, int DaSistemare, int NonRiguardano, string Livello,
        bool Letto, int DaSapere = 0)
    {
        /// <summary>
        /// Items that don't concern the user are left out, so a family of only those has no strip.
        /// </summary>
        public bool HaStriscia => Letto && APosto + DaSapere + DaGuardare + DaSistemare > 0;

        // Il di più è qui, a pezzi: ogni strato mette la propria parola senza
        // meno — «4 da sapere, 22 da controllare».
        public bool CeDaSapere => DaSapere > 0;
        public string ParolaDaSapere => Loc.T(" da sapere", " good to know");
        /// <summary>
        /// The Italian text is the same for one and many. Only English changes number.
        /// </summary>
        public string ParolaDaControllare =>
            DaGuardare == 1 ? Loc.T(" da controllare", " needs checking") : Loc.T(" da controllare", " need checking");
        public string ParolaDaSistemare =>
            DaSistemare == 1 ? Loc.T(" da sistemare", " needs fixing") : Loc.T(" da sistemare", " need fixing");
    }
    // Testo e livello ma di un pezzo solo: un passo del conto com’è stato messo
    // insieme il quadro, senza ricostruirlo a pezzi dalle voci.
    public sealed record ParteDelConto(string Testo, string Livello);

    public sealed partial class FamigliaVista : ObservableObject
    {
        public FamigliaVista(string nome, IReadOnlyList<TesseraGuaio> tessere, string chiave = "")
        {
            Nome = nome;
            Chiave = chiave;
            Tessere = tessere;
        }
        public string Nome { get; }

        // La stessa cappa delle tessere del verdetto: cosa sta bene si appallottola
        // nella cifra grande — a meno che non sia il centro di controllo.
        public IReadOnlyList<TesseraGuaio> Righe => Stabile(ref _righe, RigheDaCapo());

        public string Chiave { get; }

        /// <summary>
        /// Rows not present are dropped, unless the row is in the control center.
        /// </summary>
        private IReadOnlyList<TesseraGuaio> RigheDaCapo() => Tessere
            .Where(t => !t.Vista.NonPresente || t.Vista.InControllo).ToList();

        // Se le righe non sono cambiate si ridà la stessa lista, così chi è
        // legato non ricompone niente.
        private static IReadOnlyList<T> Stabile<T>(ref IReadOnlyList<T>? prima, IReadOnlyList<T> nuovo)
        {
            // TesseraGuaio does not override Equals, so this compares the same instances in the
            // same order. Rebuilt tiles count as changed.
            if (prima is not null && prima.SequenceEqual(nuovo))
                return prima;
            prima = nuovo;
            return nuovo;
        }
        private IReadOnlyList<TesseraGuaio>? _righe;
        private IReadOnlyList<ParteDelConto>? _parti;
        private IReadOnlyList<(double, string)>? _partiDellAnello;
    }
}
