using System;
using System.Collections.Generic;
using System.Management;
using System.Windows;
using BraleTra.Models;
using BraleTra.Helpers;
using Wpf.Ui.Controls;

namespace BraleTra.Services.Risoluzioni
{
    /// <summary>
    /// Una caduta di un programma: quando è avvenuta, il modulo, il tipo, il codice e il percorso.
    /// </summary>
    public sealed class CrashDiProgramma
    {
        public string Programma { get; set; } = "";
        public DateTime Quando { get; set; }
        public string Modulo { get; set; } = "";
        /// <summary>
        /// The default kind is "crash"; entries that don't set a kind are counted as crashes.
        /// </summary>
        public string Tipo { get; set; } = "crash";
        public string Codice { get; set; } = "";
        public string Percorso { get; set; } = "";
    }

    /// <summary>Quello che si sa dei programmi che cadono.</summary>
    public sealed class FattiApp
    {
        /// <summary>Lo stato d'integrità del sistema; null se non si è potuto controllare.</summary>
        public StatoIntegrita? Integrita { get; set; }
        /// <summary>Quando è stata fatta l'ultima riparazione, se c'è stata.</summary>
        public DateTime? DopoLaRiparazione { get; set; }
        /// <summary>Quando è stata installata questa versione del programma; null se non si legge.</summary>
        public DateTime? NostraVersioneDal { get; set; }
        /// <summary>I pacchetti Microsoft Store in aggiornamento adesso.</summary>
        public IReadOnlyList<UpdateItem>? Aggiornabili { get; set; }
        /// <summary>Le cadute recenti degli applicativi.</summary>
        public List<CrashDiProgramma> Crash { get; set; } = new();
        /// <summary>False se non si è letto nulla: resta la diagnosi generica.</summary>
        public bool Letti { get; set; } = true;
        /// <summary>Il momento di riferimento per dire "di recente".</summary>
        public DateTime Oggi { get; set; } = DateTime.Now;
    }

    /// <summary>Il programma dei cui blocchi c'è evidenza.</summary>
    public sealed class ProgrammaCheCade
    {
        /// <summary>Il nome del file eseguibile.</summary>
        public string Programma { get; set; } = "";
        /// <summary>
        /// Volte and Blocchi are counted separately, so one program can have both crashes and
        /// hangs.
        /// </summary>
        public int Volte { get; set; }
        public int Blocchi { get; set; }
        public DateTime Ultimo { get; set; }
        public int GiorniDiversi { get; set; }
        /// <summary>
        /// GiorniRecenti is measured from FattiApp.Oggi, not from the system clock, so a diagnosis
        /// can be repeated against a fixed moment.
        /// </summary>
        public int GiorniRecenti { get; set; }
        public string ModuloPiuFrequente { get; set; } = "";
        public string CodicePiuFrequente { get; set; } = "";
        public string Causa { get; set; } = "";
        public string Prodotto { get; set; } = "";
        public string Produttore { get; set; } = "";
        public string Percorso { get; set; } = "";

        /// <summary>Il nome da dire all'utente, ricavato dal file, dal prodotto e dal produttore.</summary>
        public string NomeInChiaro => IdentitaProgramma.InChiaro(Programma, new IdentitaProgramma.Identita { Prodotto = Prodotto, Produttore = Produttore });
    }

    public sealed class DiagnosiApp : DiagnosiGuaio
    {
        public bool QualcunoInsiste { get; set; }
        public bool SoloStrumentiDiSviluppo { get; set; }
        /// <summary>Le cadute avvengono nel driver video.</summary>
        public bool CadeNelDriverVideo { get; set; }
        /// <summary>
        /// Both lists start out empty instead of null, so code that reads a diagnosis can go
        /// through them without checking.
        /// </summary>
        public FattiApp Fatti { get; set; } = new();
        public List<ProgrammaCheCade> Programmi { get; set; } = new();
    }

    /// <summary>
    /// Da dove vengono le cadute dei programmi e lo stato d'integrità del sistema.
    /// </summary>
    public interface IMondoApp
    {
        /// <summary>
        /// The number of days limits how far back crashes are collected.
        /// </summary>
        List<CrashDiProgramma> Crash(int giorni);
        StatoIntegrita? Integrita();

        /// <summary>I pacchetti dello Store in aggiornamento adesso; null se non si può chiedere, lista vuota se sono fermi.</summary>
        IReadOnlyList<UpdateItem>? Aggiornamenti() => null;
    }
}
