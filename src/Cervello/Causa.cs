using System.Collections.Generic;
using BraleTra.Helpers;
using BraleTra.Services;

namespace BraleTra.Cervello
{
    /// <summary>
    /// Startup-program count judged against HealthScoreService limits.
    /// </summary>
    public static class AvvioDelPc
    {
        /// <summary>Quanti programmi all'avvio contano per il giudizio: quelli da alleggerire se misurati, altrimenti tutti; -1 se non misurato.</summary>
        public static double DaGiudicare(StatoPc s)
        {
            // -1 for every unmeasured case keeps both Tanti and Troppi false, as long as the
            // limits they compare with are not negative.
            if (s == null) return -1;
            // The narrower count of programs to trim wins over the full count when both are
            // measured, so harmless startup entries do not inflate the judgement.
            if (s.Misurato("avvio.da-alleggerire")) return s.Valore("avvio.da-alleggerire", 0);
            if (!s.Misurato("avvio.programmi")) return -1;
            return s.Valore("avvio.programmi", 0);
        }

        /// <summary>
        /// Strictly above AvvioTanti; Troppi below uses at-or-above AvvioTroppi, so the two limits
        /// are not compared the same way.
        /// </summary>
        public static bool Tanti(StatoPc s) => DaGiudicare(s) > HealthScoreService.AvvioTanti;

        public static bool Troppi(StatoPc s) => DaGiudicare(s) >= HealthScoreService.AvvioTroppi;
    }

    /// <summary>
    /// Una causa che il motore ha riconosciuto, con le prove che le regole hanno portato dalla foto.
    /// </summary>
    public sealed class Causa
    {
        public string Regola { get; set; } = "";
        public string Titolo { get; set; } = "";
        public string Perche { get; set; } = "";
        public string CosaFare { get; set; } = "";
        public string Fatto { get; set; } = "";
        public string Skill { get; set; } = "";
        public string Schermata { get; set; } = "";
        public string Severita { get; set; } = "osserva";
        public string Icona { get; set; } = "Info24";
        public List<string> Prove { get; set; } = new List<string>();
        public List<string> Rinforzata { get; set; } = new List<string>();
        public double Fiducia { get; set; }
        public int Impatto { get; set; }
        /// <summary>
        /// Ranking weight: an impact of 8 held with 0.5 confidence weighs 4, the same as an impact
        /// of 4 held with full confidence.
        /// </summary>
        public double Peso => Impatto * Fiducia;
    }

    /// <summary>
    /// Il risultato di guardare il computer, pronto da consegnare — a una persona, alla intelligenza artificiale, o a entrambe. Non decide niente: riferisce.
    /// </summary>
    public sealed class Diagnosi
    {
        public List<Causa> Cause { get; set; } = new List<Causa>();
        public List<string> NonHoPotutoGuardare { get; set; } = new List<string>();
        public List<string> HoGuardato { get; set; } = new List<string>();
        public int SegnaliLetti { get; set; }

        /// <summary>
        /// True also when nothing could be looked at; check NonHoPotutoGuardare before telling the
        /// user all is well.
        /// </summary>
        public bool TuttoRegolare => Cause.Count == 0;

        /// <summary>
        /// Null when there are no causes, so callers must check before reading its fields.
        /// </summary>
        public Causa Prima => Cause.Count > 0 ? Cause[0] : null;

        /// <summary>Le cause con uno skill, una sola per ogni skill, nell'ordine delle cause.</summary>
        public List<Causa> Piano
        {
            // Rebuilt on every read; a cause keeps its place in Cause order and later causes with
            // the same skill are dropped.
            get
            {
                List<Causa> P = new List<Causa>();
                HashSet<string> Viste = new HashSet<string>();
                foreach (Causa C in Cause)
                    if (C.Skill.Length > 0 && Viste.Add(C.Skill)) P.Add(C);
                return P;
            }
        }
    }
}
