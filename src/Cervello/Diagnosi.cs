/*
 * Decides how full the disk is from a StatoPc reading, and declares the plain holders for
 * services, logged errors, crashes, readings, daily records and trends. LivelloDelloSpazio.Di
 * turns the measured values into a level string. QuasiPieno and SiRiempie only compare that
 * string, so every threshold lives in Di and in Soglie.LivelloDisco. The other classes are field
 * bags with no behaviour, except Andamento.RiguardaQuestArea, which checks whether an intent is
 * one of its areas.
 */
using System;
using System.Collections.Generic;
using BraleTra.Helpers;
using BraleTra.Services;

namespace BraleTra.Cervello
{
    /// <summary>
    /// Quanto è pieno il disco: "ok", "da-guardare", "da-sistemare" o "sconosciuto".
    /// </summary>
    public static class LivelloDelloSpazio
    {
        /// <summary>Il livello dello spazio su disco: dai gigabyte liberi e totali se misurati, altrimenti dalla percentuale libera.</summary>
        public static string Di(StatoPc s)
        {
            // A missing snapshot counts as unmeasured, so callers get "sconosciuto" and never a
            // null reference.
            if (s == null) return "sconosciuto";
            // The gigabyte pair is preferred, but only when both values were measured and the
            // total is above zero. A zero or missing total falls through to the percentage instead
            // of reaching Soglie.LivelloDisco.
            if (s.Misurato("spazio.gb-liberi") && s.Misurato("spazio.gb-totali") && s.Valore("spazio.gb-totali", 0) > 0)
                return Soglie.LivelloDisco(s.Valore("spazio.gb-liberi", 0), s.Valore("spazio.gb-totali", 0));
            // Neither source was measured, so no level can be judged.
            if (!s.Misurato("spazio.percento-libero")) return "sconosciuto";
            // The zero default is never used here, because the line above returns when the value
            // was not measured.
            double Libero = s.Valore("spazio.percento-libero", 0);
            // The bounds are strict. For example, 9.9% free gives "da-sistemare", exactly 10%
            // gives "da-guardare", 15% gives "da-guardare", and exactly 20% gives "ok". These are
            // the same 10 and 20 that ValoriNormali quotes for the disk space entry.
            if (Libero < 10) return "da-sistemare";
            if (Libero < 20) return "da-guardare";
            return "ok";
        }

        /// <summary>Davvero pieno: lo spazio è da sistemare.</summary>
        public static bool QuasiPieno(StatoPc s) => Di(s) == "da-sistemare";

        /// <summary>Sotto la soglia di attenzione, non solo quella di emergenza.</summary>
        public static bool SiRiempie(StatoPc s)
        {
            // Di is evaluated once and its result compared twice. "sconosciuto" and "ok" both give
            // false.
            string Livello = Di(s);
            return Livello == "da-sistemare" || Livello == "da-guardare";
        }
    }

    /// <summary>
    /// Un servizio di Windows che dovrebbe girare, e non gira.
    /// </summary>
    public sealed class ServizioFermo
    {
        /// <summary>
        /// Only the Disattivato flag is not a string; it starts false.
        /// </summary>
        public bool Disattivato;
        public string Chiave = "";
        public string Nome = "";
        public string CosaServe = "";
    }

    /// <summary>Un errore raccolto dal registro degli eventi.</summary>
    public sealed class VoceErroreAdesso
    {
        public int Codice;
        /// <summary>Il servizio o il programma che lo ha scritto.</summary>
        public string Fonte = "";
        /// <summary>
        /// A collected error starts at one occurrence.
        /// </summary>
        public int Volte = 1;
        public string Quando = "";
        /// <summary>La spiegazione di quel codice, se è conosciuto.</summary>
        public string Significato = "";
        /// <summary>La risoluzione nota per quel codice.</summary>
        public string Risoluzione = "";
        public string Servizio = "";
        public string CosaFare = "";
    }

    /// <summary>Quanti crash ha avuto un programma nel periodo in esame.</summary>
    public sealed class VoceCrashAdesso
    {
        public int Episodi;
        public string Nome = "";
        public string Ultima = "";
        public string Versioni = "";
    }

    /// <summary>
    /// A flat set of readings, without methods. Most numeric fields start at -1 and most text
    /// fields start empty, meaning "not read". The exceptions are the Lentezza day and severity
    /// counts, which start at 0, and ErroriGiorni, which starts at 7.
    /// </summary>
    public sealed class MisureAdesso
    {
        public bool BatteriaPresente;
        public bool CartelleTutteContate;
        public bool AccensioneChiNonSiTocca;
        public bool LentezzaLetta;
        public int LentezzaGiorni;
        public int LentezzaGravita;
        public bool LentezzaCerto;
        /// <summary>
        /// -1 marks a value that was not read, so a genuine zero reading stays distinguishable from
        /// a missing one.
        /// </summary>
        public double CpuTopPercento = -1;
        public string CpuTopNome = "";
        public double RamTopMb = -1;
        public string RamTopNome = "";
        /// <summary>La memoria libera, in Gb, se la foto l'ha portata; -1 se non è stata letta.</summary>
        public double RamLiberaGb = -1;
        public double RamTotaleGb = -1;
        public double DiscoTopKb = -1;
        public string DiscoTopNome = "";
        public List<(string, double)> CpuElenco = new List<(string, double)>();
        public List<(string, double)> RamElenco = new List<(string, double)>();
        /// <summary>La temperatura del processore che la foto ha portato, in gradi; -1 se la macchina non ha sensore leggibile.</summary>
        public double TemperaturaCpu = -1;
        public double TemperaturaGpu = -1;
        public double VentolaGiri = -1;
        public string TemperaturaSpiegazione = "";
        public string TemperaturaColpevole = "";
        public double BatteriaSalute = -1;
        public double BatteriaWatt = -1;
        public double BatteriaMinuti = -1;
        public string BatteriaSpiegazione = "";
        public double SpazioGbLiberi = -1;
        public double SpazioGbTotali = -1;
        public string CartellaPiuPesante = "";
        public double CartellaPiuPesanteGb = -1;
        public int SegnaliSospetti = -1;
        public int SitiConNotifiche = -1;
        public int AvvioSenzaFirma = -1;
        public string PrimoSegnale = "";
        public string SospettiSpiegazione = "";
        public List<string> ProgrammiAllAvvio = new List<string>();
        public string AvvioSospettoNome = "";
        public int PerifericheGuaste = -1;
        public int ServiziNonInEsecuzione = -1;
        public System.Collections.Generic.List<ServizioFermo> Servizi = new System.Collections.Generic.List<ServizioFermo>();
        public System.Collections.Generic.List<string> PerifericheElenco = new System.Collections.Generic.List<string>();
        public string PerifericaGuasta = "";
        public string PerifericaCategoria = "";
        public string PerifericaSignificato = "";
        public int WindowsAttivo = -1;
        public string AttivazioneSpiegazione = "";
        public int CrashTotali = -1;
        public int CrashGiorni = -1;
        public string CrashProgramma = "";
        public int CrashProgrammaEpisodi = -1;
        public string CrashProgrammaVersioni = "";
        public string CrashProgrammaUltima = "";
        public List<VoceCrashAdesso> CrashElenco = new List<VoceCrashAdesso>();
        public double AccensioneSecondi = -1;
        public string AccensioneChi = "";
        public double AccensioneChiSecondi = -1;
        public int AccensioneChiEpisodi = -1;
        public List<string> AccensioneAltri = new List<string>();
        public int ErroriQuanti = -1;
        public int ErroriNellElenco = -1;
        /// <summary>
        /// Unlike its neighbours this is not -1: the error window defaults to seven days even
        /// before anything is read.
        /// </summary>
        public int ErroriGiorni = 7;
        public int ErroriDaGuardare = -1;
        public int VolteDaGuardare = -1;
        public List<VoceErroreAdesso> ErroriElenco = new List<VoceErroreAdesso>();
        public double AccensioneTotale = -1;
        public string LentezzaRiassunto = "";
        public string LentezzaColpevole = "";
        public string LentezzaTipo = "";
        public double LentezzaSecondi = -1;
        public int LentezzaEpisodi = -1;
        public string LentezzaCura = "";
        public string LentezzaEtichettaCura = "";
    }

    /// <summary>
    /// One day's record of startup time, startup programs, disk space and new programs, with -1 for
    /// numbers that were not read.
    /// </summary>
    internal sealed class GiornoDiario
    {
        public string Data = "";
        public double AvvioSecondi = -1;
        public List<string> ProgrammiAvvio = new List<string>();
        public double SpazioLiberoGb = -1;
        public double SpazioTotaleGb = -1;
        public List<string> ProgrammiNuovi = new List<string>();
    }

    internal sealed class Andamento
    {
        /// <summary>
        /// True only when the intent equals one of Aree exactly.
        /// </summary>
        public bool RiguardaQuestArea(string intento)
        {
            // A null or empty intent never matches, even if Aree happened to contain an empty
            // string.
            if (string.IsNullOrEmpty(intento)) return false;
            // The comparison is ordinal, so case and accents must match exactly. An empty Aree,
            // which is the default, makes every call false.
            foreach (string Area in Aree)
                if (string.Equals(Area, intento, StringComparison.Ordinal)) return true;
            return false;
        }
        public int Giorni;
        public string Chiave = "";
        /// <summary>
        /// Starts as an empty array rather than null, so RiguardaQuestArea can loop without a null
        /// check.
        /// </summary>
        public string[] Aree = new string[0];
        public string Nome = "";
        public string Frase = "";
        public string Cura = "";
    }
}
