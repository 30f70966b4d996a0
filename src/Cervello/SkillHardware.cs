/*
 * Answers questions about this computer's components. Leggi matches the user's sentence with
 * MappaHardware.Riconosci, and a null match lists the components that can be asked about. The
 * "riassunto" key builds one sentence from the cpu, ram and dischi readings. Any other key is read
 * through LeggiHardware as label/value pairs: Principale picks the value to state, and Frase wraps
 * it in a sentence for that component. Every outcome sets NienteDaFare because nothing is changed.
 */
using System;
using System.Collections.Generic;
using BraleTra.Helpers;

namespace BraleTra.Cervello
{
    /// <summary>
    /// Legge com'è fatto questo computer, pezzo per pezzo: scheda madre, processore, memoria,
    /// scheda video, dischi, rete.
    ///
    /// Legge i dati che Windows espone di questo computer (WMI) e dice solo quello che legge.
    /// Se un pezzo non si lascia leggere, lo dice.
    /// </summary>
    public sealed class SkillHardware : ISkill
    {
        public string Chiave => "hardware";
        public string Nome => Loc.T("Com'è fatto il PC", "What's in this PC");
        public string Descrizione => Loc.T("Leggo i dati veri dei componenti di questo computer.",
            "I read the real details of this computer's components.");
        public string Icona => "DeveloperBoard24";
        public string Schermata => "hardware";

        public string[] IntentiChiamanti { get; } = { "hardware" };

        public string Proposta(StatoPc stato)
        {
            return Loc.T("Posso leggere i dati dei componenti: dimmi quale ti serve.",
                "I can read the details of the components: tell me which one you need.");
        }

        public List<PassoSkill> Passi(ContestoSkill contesto)
        {
            return new List<PassoSkill>
            {
                new PassoSkill
                {
                    Chiave = "hardware.leggi",
                    Etichetta = Loc.T("Leggo i dati del computer", "Reading the computer's details"),
                    Avanzamento = Loc.T("Sto leggendo i dati del computer…", "Reading the computer's details…"),
                    Livello = LivelloPasso.Verde,
                    Esegui = Leggi,
                },
            };
        }

        private static EsitoPasso Leggi(ContestoSkill c)
        {
            var pezzo = MappaHardware.Riconosci(c.Frase);
            if (pezzo == null)
                return NonHoCapitoQuale();

            if (pezzo.Chiave == "riassunto")
                return Riassunto(c);

            // Unlike Riassunto, this call is not wrapped in try/catch, so an exception from
            // LeggiHardware leaves Leggi.
            var dati = c.Attrezzi.LeggiHardware(pezzo.Chiave);
            if (dati == null || dati.Count == 0)
                return new EsitoPasso
                {
                    Riuscita = true,
                    NienteDaFare = true,
                    Racconto = Loc.T("Non sono riuscito a leggere {0} di questo computer: su alcuni computer questi dati non vengono esposti da Windows.",
                        "I wasn't able to read this computer's {0}: on some computers Windows doesn't expose these details.", pezzo.NomeLoc),
                };

            // dati is known to be non-empty at this point, so the dati[0] access inside Principale
            // is in range.
            string valore = Principale(dati, pezzo);
            var dettagli = new List<string>();
            foreach (var (etichetta, val) in dati)
                dettagli.Add(etichetta.Length > 0 ? etichetta + ": " + val : val);

            return new EsitoPasso
            {
                Riuscita = true,
                NienteDaFare = true, // parliamo soltanto: non si cambia niente
                Racconto = Frase(pezzo, valore),
                Fatto = valore,
                // Se la risposta è una riga sola, non aggiungiamo un elenco di un rigo: la frase
                // c'è già.
                Dettagli = dettagli.Count > 1 ? dettagli : new List<string>(),
            };
        }

        private static EsitoPasso Riassunto(ContestoSkill c)
        {
            var dettagli = new List<string>();
            var pezzi = new List<string>();
            // The fixed order here also sets the order of the sentence. With the connecting words
            // from EtichettaCorta it reads "a CPU, with RAM, and as its drive DISK".
            foreach (string chiave in new[] { "cpu", "ram", "dischi" })
            {
                var voce = MappaHardware.Trova(chiave);
                if (voce == null) continue;

                List<(string, string)> dati = null;
                // Any exception is swallowed, so a component that cannot be read is left out and
                // the other two still appear.
                try { dati = c.Attrezzi.LeggiHardware(chiave); } catch { }
                if (dati == null || dati.Count == 0) continue;

                string valore = Principale(dati, voce);
                // A blank main value drops the whole component, including its detail lines, so the
                // summary has no empty parts.
                if (string.IsNullOrWhiteSpace(valore)) continue;
                pezzi.Add(EtichettaCorta(chiave) + " " + valore);
                foreach (var (etichetta, val) in dati)
                    dettagli.Add(etichetta.Length > 0 ? etichetta + ": " + val : val);
            }
            // The summary falls back to a no-op message only when none of the three components
            // produced a value.
            if (pezzi.Count == 0)
                return new EsitoPasso
                {
                    Riuscita = true,
                    NienteDaFare = true,
                    Racconto = Loc.T("Non sono riuscito a leggere i dati di questo computer: su alcuni computer Windows non li espone.",
                        "I wasn't able to read this computer's details: on some computers Windows doesn't expose them."),
                };
            return new EsitoPasso
            {
                Riuscita = true,
                NienteDaFare = true,
                Racconto = Loc.T("Questo computer è {0}.", "This computer is {0}.", string.Join(", ", pezzi)),
                Dettagli = dettagli,
            };
        }

        private static string EtichettaCorta(string chiave)
        {
            // Returns the connecting word that comes before each value in the summary. An unknown
            // key gets an empty string, which leaves only a leading space.
            switch (chiave)
            {
                case "cpu": return Loc.T("un", "a");
                case "ram": return Loc.T("con", "with");
                case "dischi": return Loc.T("e come disco", "and as its drive");
                default: return "";
            }
        }

        private static string Frase(VoceHardware pezzo, string valore)
        {
            switch (pezzo.Chiave)
            {
                case "scheda-madre": return Loc.T("La scheda madre di questo computer è una {0}.", "This computer's motherboard is a {0}.", valore);
                case "scheda-video": return Loc.T("La scheda video è una {0}.", "The graphics card is a {0}.", valore);
                case "cpu": return Loc.T("Il processore è un {0}.", "The processor is a {0}.", valore);
                case "ram": return Loc.T("La memoria RAM di questo computer: {0}.", "This computer's RAM: {0}.", valore);
                case "dischi": return Loc.T("Il disco di questo computer: {0}.", "This computer's drive: {0}.", valore);
                case "rete": return Loc.T("La scheda di rete: {0}.", "The network card: {0}.", valore);
                case "windows": return Loc.T("Il sistema operativo è {0}.", "The operating system is {0}.", valore);
                // A key without its own wording falls back to "Name: value." built from NomeLoc.
                default: return pezzo.NomeLoc + ": " + valore + ".";
            }
        }

        /// <summary>
        /// Il valore da dire subito: il primo dato se il pezzo ne indica uno principale,
        /// altrimenti il campo il cui nome finisce per "Modello", altrimenti il primo.
        /// </summary>
        private static string Principale(List<(string, string)> dati, VoceHardware pezzo)
        {
            // Callers must pass a non-empty list, since both fallbacks read dati[0]. For example,
            // the pairs ("Produttore", A) and ("Modello", B) on a component with no Principale
            // give B.
            if (pezzo != null && pezzo.Principale.Length > 0)
                return dati[0].Item2;
            foreach (var (etichetta, val) in dati)
                if (etichetta.EndsWith("Modello", StringComparison.OrdinalIgnoreCase))
                    return val;
            return dati[0].Item2;
        }

        private static EsitoPasso NonHoCapitoQuale()
        {
            var scelte = new List<string>();
            // Every component known to MappaHardware.Pezzi is offered as a choice in Dettagli,
            // next to the example questions in the report.
            foreach (var v in MappaHardware.Pezzi)
                scelte.Add(v.NomeLoc);
            return new EsitoPasso
            {
                Riuscita = true,
                NienteDaFare = true,
                FermaQui = true,
                Racconto = Loc.T("Scrivi quale componente ti interessa: \"che scheda madre ho?\", \"quanta RAM ho?\", \"che processore?\".",
                    "Type which part you're interested in: \"what motherboard do I have?\", \"how much RAM have I got?\", \"which processor?\"."),
                Dettagli = scelte,
            };
        }
    }
}
