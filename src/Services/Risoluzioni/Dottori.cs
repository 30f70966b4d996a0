using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using BraleTra.Helpers;
using BraleTra.Services.Dettaglio;

namespace BraleTra.Services.Risoluzioni
{
    /// <summary>
    /// Una schermata blu trovata su questo computer.
    /// </summary>
    public sealed class SchermataBlu
    {
        public DateTime   Quando { get; set; }
        public string     Codice { get; set; } = "";
        public string     Fonte { get; set; } = "bugcheck";
        public string     File { get; set; } = "";
        /// <summary>Null se non si sa.</summary>
        public bool?      TastoPremuto { get; set; }
        public string     Driver { get; set; } = "";
    }

    public sealed class FattiSchermataBlu
    {
        public bool                 Letti { get; set; } = true;
        /// <summary>
        /// Each found blue screen.
        /// </summary>
        public List<SchermataBlu>   Schermate { get; set; } = new List<SchermataBlu>();

        /// <summary>Errori hardware trovati. -1 se non si è potuti guardare.</summary>
        public int ErroriHardware { get; set; } = -1;
        /// <summary>
        /// The reference date for ages; it can be set so the result doesn't depend on the clock.
        /// </summary>
        public DateTime Oggi { get; set; } = DateTime.Now;

        /// <summary>Se il controllo della memoria ha trovato errori; null se non si sa.</summary>
        public bool? MemoriaConErrori { get; set; }
        public DateTime? RitornoFattoIl { get; set; }

        /// <summary>I dispositivi legati al driver sospettato.</summary>
        public List<DispositivoDelDriver> Dispositivi { get; set; } = new List<DispositivoDelDriver>();

        /// <summary>I driver di Microsoft, senza badare a maiuscole e minuscole. Di serie vuoto.</summary>
        public HashSet<string> DriverDiMicrosoft { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class DiagnosiSchermataBlu : DiagnosiGuaio
    {
        public FattiSchermataBlu Fatti { get; set; } = new FattiSchermataBlu();
        /// <summary>Null se non c'è.</summary>
        public RitornoDriver Ritorno { get; set; }

        /// <summary>La causa più probabile in una frase.</summary>
        public string CausaProbabile { get; set; } = "";
        public string DriverColpevole { get; set; } = "";
    }

    public interface IMondoSchermataBlu
    {
        List<SchermataBlu> Schermate(int giorni);
        int ErroriHardware(int giorni);
        bool? MemoriaConErrori();

        /// <summary>I dispositivi legati al driver. Di serie null.</summary>
        List<DispositivoDelDriver> Dispositivi(string driver) => null;

        /// <summary>Se il driver è di Microsoft. Di serie null.</summary>
        bool? DiMicrosoft(string driver) => null;
    }
}
