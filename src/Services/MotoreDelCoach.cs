/*
 * Runs a step-by-step guide over an ordered list of steps, each able to report whether it is done,
 * and keeps the current position in Indice. PrimoCheManca is the core: it finds the first
 * unfinished step, with milestone steps (Traguardo) counting as done only if they were seen
 * unfinished since the last Inizia. Inizia must be called first; the caller then polls Osserva,
 * which only reports what changed, and calls Avanza to actually move forward. Messaggio returns
 * the current step's message, or the closing message once every step is past, with a step label
 * attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraleTra.Helpers;

namespace BraleTra.Services
{
    public sealed class MotoreDelCoach
    {
        private readonly List<PassoDiGuida> _passi;
        private readonly Func<MessaggioDelCoach> _fine;
        private readonly Action? _allInizio;
        /// <summary>
        /// One flag per step, matched to _passi by index: set when a milestone step reported not
        /// done, and cleared by Inizia.
        /// </summary>
        private readonly bool[] _vistoDaFare;

        public MotoreDelCoach(IEnumerable<PassoDiGuida> passi, Func<MessaggioDelCoach> fine, Action? allInizio = null)
        {
            _allInizio = allInizio;
            // Null steps are dropped here so that every index into _passi and _vistoDaFare refers
            // to a real step.
            _passi = (passi ?? Enumerable.Empty<PassoDiGuida>()).Where(p => p != null).ToList();
            _fine = fine ?? throw new ArgumentNullException(nameof(fine));
            _vistoDaFare = new bool[_passi.Count];
        }

        public int Passi => _passi.Count;

        public IReadOnlyList<string> Chiavi => _passi.Select(p => p.Chiave).ToList();

        public bool Attivo { get; private set; }

        
        public int Indice { get; private set; }

        public bool Finita => Indice >= _passi.Count;

        public string Chiave => Finita ? "" : _passi[Indice].Chiave;

        
        public bool StaPerAvanzare { get; private set; }

        /// <summary>
        /// Returns the index of the first missing step after the last passed milestone, or Passi
        /// when none is missing. Example with steps A, B (milestone), C: if B was once seen not
        /// done and is now done, the search starts at 2, so A becoming undone again is ignored and
        /// C decides the result.
        /// </summary>
        public int PrimoCheManca()
        {
            var manca = new bool[_passi.Count];
            int prossimoTraguardo = 0;
            for (int i = 0; i < _passi.Count; i++)
            {
                bool fatto = _passi[i].Fatto();

                
                if (_passi[i].Traguardo)
                {
                    if (!fatto) _vistoDaFare[i] = true;             
                    // A milestone that is done now but was never seen undone since Inizia still
                    // counts as missing.
                    fatto = fatto && _vistoDaFare[i];               
                    // Later milestones overwrite this, so the search starts after the last passed
                    // one.
                    if (fatto) prossimoTraguardo = i + 1;            
                }

                manca[i] = !fatto;
            }
            for (int i = prossimoTraguardo; i < _passi.Count; i++)
                if (manca[i]) return i;
            return _passi.Count;                                     
        }

        public void Inizia()
        {
            Attivo = true;
            StaPerAvanzare = false;
            // Flags are cleared before the first check, so a milestone already satisfied when the
            // guide starts stays blocking until it is seen undone.
            Array.Clear(_vistoDaFare, 0, _vistoDaFare.Length);
            // The start callback runs after the reset but before Indice is computed, so anything
            // it changes is already seen by that first check.
            _allInizio?.Invoke();                                    
            Indice = PrimoCheManca();
        }

        public void Esci()
        {
            Attivo = false;
            StaPerAvanzare = false;
        }

        
        public EsitoDelCoach Osserva()
        {
            if (!Attivo || Finita)
            {
                StaPerAvanzare = false;
                return EsitoDelCoach.Resta;
            }

            int primoCheManca = PrimoCheManca();

            
            // An earlier step became unfinished, so the guide moves back to it at once, unlike
            // forward moves.
            if (primoCheManca < Indice)
            {
                Indice = primoCheManca;
                StaPerAvanzare = false;
                return EsitoDelCoach.TornatoIndietro;
            }

            // Moving forward is only reported here: Indice stays put until Avanza is called.
            StaPerAvanzare = primoCheManca > Indice;
            if (!StaPerAvanzare) return EsitoDelCoach.Resta;

            
            return EsitoDelCoach.Completato;
        }

        
        public bool Avanza()
        {
            if (!Attivo) return false;
            StaPerAvanzare = false;
            int primoCheManca = PrimoCheManca();
            // Avanza sets Indice to whatever PrimoCheManca returns, so it can also move back; it
            // returns false only when nothing changed.
            if (primoCheManca == Indice) return false;               
            Indice = primoCheManca;
            return true;
        }

        /// <summary>
        /// True once the guide is finished or any step from the current one onward is complete
        /// enough to move past it.
        /// </summary>
        public bool PassoFatto() => Finita || PrimoCheManca() > Indice;

        
        public MessaggioDelCoach Messaggio()
        {
            if (Finita)
            {
                var f = _fine();
                return f with { Etichetta = Loc.T("Guida finita", "Guide finished") };
            }
            var m = _passi[Indice].Messaggio();
            // The step's message is copied with a new label; for example Indice 0 of 3 steps gives
            // the arguments 1 and 3.
            return m with
            {
                Etichetta = Loc.T("Guida · passo {0} di {1}", "Guide · step {0} of {1}", Indice + 1, _passi.Count)
            };
        }
    }
}
