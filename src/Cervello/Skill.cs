/*
 * Keeps the known skills and runs the plan of one skill. RegistroSkill holds a list of ISkill
 * without nulls and returns the first one matching a key or a calling intent. SessioneSkill takes
 * the plan once at construction, and AvanzaAsync walks it from a cursor: green steps run on their
 * own, and each yellow step stops the round until a call with consent. Each round returns a
 * TappaSkill with the outcomes of the steps run and whether it waits, finished or failed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using BraleTra.Helpers;

namespace BraleTra.Cervello
{
    /// <summary>
    /// L'elenco delle Skill conosciute, da cercare per chiave o per intento.
    /// </summary>
    public sealed class RegistroSkill
    {
        /// <summary>
        /// Order matters: Trova and PerIntento return the first match in insertion order.
        /// </summary>
        private readonly List<ISkill> _skill = new List<ISkill>();

        public RegistroSkill(params ISkill[] skill)
        {
            // A null array gives an empty registry, and null entries are skipped.
            if (skill == null) return;
            foreach (var s in skill)
                if (s != null) _skill.Add(s);
        }

        public static RegistroSkill Standard() => new RegistroSkill(
            new SkillMomento(), new SkillPulizia(), new SkillGioco(), new SkillVelocizza(),
            new SkillAvvioLeggero(), new SkillEnergia(), new SkillRiparazioni(), new SkillAggiorna(),
            new SkillAggiornaWindows(), new SkillProcessi(), new SkillDisinstalla(), new SkillFileGrandi(),
            new SkillDoppioni(), new SkillRecuperoFile(), new SkillBackup(), new SkillBackupAutomatico(),
            new SkillRipristino(), new SkillReport(), new SkillMisure(), new SkillConfronto(),
            new SkillHardware(), new SkillDriver(), new SkillStatoImpostazioni(), new SkillImpostazioni(),
            new SkillResidui(), new SkillRegistro(), new SkillMandaRegistro(), new SkillRiavviaAdmin(),
            new SkillCura());

        public IEnumerable<ISkill> Tutte => _skill;

        public ISkill? Trova(string chiave)
        {
            if (string.IsNullOrEmpty(chiave)) return null;
            foreach (var s in _skill)
                if (s.Chiave == chiave) return s;
            return null;
        }

        /// <summary>La Skill che l'Assistente chiama per questo intento, se c'e'.</summary>
        public ISkill? PerIntento(string intento)
        {
            if (string.IsNullOrEmpty(intento)) return null;
            // If two skills list the same intent, the one earlier in the list wins.
            foreach (var s in _skill)
                foreach (var i in s.IntentiChiamanti)
                    if (i == intento) return s;
            return null;
        }
    }

    /// <summary>Dove si e' fermata una sessione dopo un giro di passi.</summary>
    public sealed class TappaSkill
    {
        public PassoSkill? InAttesaDi { get; set; }
        public bool Finita { get; set; }
        public bool Fallita { get; set; }
        public bool InAttesa => InAttesaDi != null;
        public List<EsitoPasso> Esiti { get; set; } = new List<EsitoPasso>();
    }

    /// <summary>
    /// Esegue il piano di una Skill un passo alla volta. I passi verdi vanno
    /// da soli; davanti a un passo giallo si ferma e aspetta il consenso, che
    /// vale per quel passo soltanto.
    /// </summary>
    public sealed class SessioneSkill
    {
        private readonly List<PassoSkill> _passi;
        /// <summary>
        /// _prossimo is the index of the next step to run. Setting it to the count ends the
        /// session.
        /// </summary>
        private int _prossimo;

        public ISkill Skill { get; }
        public ContestoSkill Contesto { get; }

        public SessioneSkill(ISkill skill, ContestoSkill contesto)
        {
            Skill = skill ?? throw new ArgumentNullException(nameof(skill));
            Contesto = contesto ?? throw new ArgumentNullException(nameof(contesto));
            // The plan is taken once. A null plan becomes empty, so the session is finished from
            // the start.
            _passi = skill.Passi(contesto) ?? new List<PassoSkill>();
        }

        public IReadOnlyList<PassoSkill> Piano => _passi;

        public bool ContieneUnPassoGiallo
        {
            get
            {
                foreach (var p in _passi)
                    if (p.Livello == LivelloPasso.Giallo) return true;
                return false;
            }
        }

        public bool Finita => _prossimo >= _passi.Count;

        public async Task<TappaSkill> AvanzaAsync(bool consenso = false)
        {
            var tappa = new TappaSkill();
            while (_prossimo < _passi.Count)
            {
                var passo = _passi[_prossimo];
                if (passo.Livello == LivelloPasso.Giallo)
                {
                    // Without consent the round stops before the yellow step and _prossimo is not
                    // advanced, so the next call meets the same step.
                    if (!consenso)
                    {
                        tappa.InAttesaDi = passo;
                        return tappa;
                    }
                    // Il consenso copre un solo passo giallo.
                    consenso = false;
                }

                EsitoPasso? esito;
                try
                {
                    var contesto = Contesto;
                    var lavoro = passo.Esegui;
                    // A step without work counts as a success with nothing to do.
                    esito = lavoro == null
                        ? new EsitoPasso { Riuscita = true, NienteDaFare = true }
                        : await Task.Run(() => lavoro(contesto), contesto.Annulla).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // On cancellation the round reports finished, but _prossimo is not advanced,
                    // so the session's own Finita stays false.
                    tappa.Finita = true;
                    return tappa;
                }
                catch (Exception ex)
                {
                    // Any other exception becomes a failed outcome carrying its message.
                    esito = EsitoPasso.Fallito(ex.Message,
                        Loc.T("Qualcosa non ha funzionato mentre lo facevo, e per sicurezza mi fermo qui.", "Something went wrong while I was doing it, and I'm stopping here to be safe."));
                }

                // A null outcome counts as success.
                esito ??= new EsitoPasso { Riuscita = true };
                tappa.Esiti.Add(esito);
                _prossimo++;

                if (!esito.Riuscita)
                {
                    tappa.Fallita = true;
                    tappa.Finita = true;
                    // A failure skips every remaining step.
                    _prossimo = _passi.Count;
                    return tappa;
                }
                // FermaQui ends the session successfully and skips the remaining steps.
                if (esito.FermaQui)
                {
                    tappa.Finita = true;
                    _prossimo = _passi.Count;
                    return tappa;
                }
            }
            tappa.Finita = true;
            return tappa;
        }
    }
}
