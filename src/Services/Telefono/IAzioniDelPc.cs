using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace BraleTra.Services.Telefono
{
    /// <summary>
    /// Una "cosa da fare" che il PC sa elencare e il telefono sa chiedere.
    /// Qui decide il titolare, non l'operatore.
    /// </summary>
    public sealed class AzioneTelefono
    {
        /// <summary>"backup", "riparazioni", "pulizia", "cestino.svuota", "aggiornamenti.installa"...</summary>
        public string Id { get; set; } = "";
        /// <summary>Il tipo di comando che la chiede.</summary>
        public string Tipo { get; set; } = "";
        /// <summary>La chiave dell'area, per l'azione che ricontrolla un'area sola.</summary>
        public string Area { get; set; } = "";
        /// <summary>Il titolo di bottone e conferma.</summary>
        public string Titolo { get; set; } = "";
        /// <summary>Il nome breve del pulsantone del telefono.</summary>
        public string Corto { get; set; } = "";
        public string Spiega { get; set; } = "";
        /// <summary>Quanto dura, in forma umana ("4 minuti") – se lo si sa.</summary>
        public string Durata { get; set; } = "";
        /// <summary>La domanda che apre la conferma.</summary>
        public string Domanda { get; set; } = "";
        /// <summary>Il testo della conferma.</summary>
        public string Conferma { get; set; } = "";
        /// <summary>Se prima che parta serve una seconda conferma.</summary>
        public bool Conferma2 { get; set; }
        /// <summary>La scritta del bottone di conferma.</summary>
        public string Bottone { get; set; } = "";
        /// <summary>Se si può annullare.</summary>
        public bool Annullabile { get; set; }
        /// <summary>Se l'azione non si può disfare.</summary>
        public bool Irreversibile { get; set; }

        /// <summary>Forma in cui va nella busta: senza corto si usa il titolo.</summary>
        public JsonObject InJson()
        {
            // An empty or blank Corto falls back to Titolo, so the phone's button is never
            // unlabelled.
            var o = new JsonObject { ["id"] = Id, ["tipo"] = Tipo, ["titolo"] = Titolo, ["corto"] = string.IsNullOrWhiteSpace(Corto) ? Titolo : Corto.Trim() };
            // Empty fields and false flags are left out so the envelope stays small.
            if (Area.Length > 0) o["area"] = Area;
            if (Spiega.Length > 0) o["spiega"] = Spiega;
            if (Durata.Length > 0) o["durata"] = Durata;
            if (Domanda.Length > 0) o["domanda"] = Domanda;
            if (Conferma.Length > 0) o["conferma"] = Conferma;
            if (Bottone.Length > 0) o["bottone"] = Bottone;
            if (Annullabile) o["annullabile"] = true;
            if (Irreversibile) o["irreversibile"] = true;
            if (Conferma2) o["conferma2"] = true;
            return o;
        }
    }

    /// <summary>
    /// Com'è andata un'azione chiesta dal telefono.
    /// </summary>
    public sealed class EsitoAzioneTelefono
    {
        public string Titolo { get; set; } = "";
        public string Testo { get; set; } = "";
        /// <summary>"ok" finisce, "avviso" chiede una scelta, "errore" finisce male.</summary>
        public string Stato { get; set; } = "ok";
        /// <summary>Riferimento per annullare.</summary>
        public string RifCura { get; set; } = "";
        public bool Annullabile { get; set; }

        /// <summary>Numeri da mostrare sul telefono: sotto 100 con un decimale, sopra interi.</summary>
        public Dictionary<string, double> Numeri { get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// Quanti byte al massimo può occupare l'esito nella busta.
        /// </summary>
        public const int MassimoBusta = 1024;

        /// <summary>La forma per la busta: testo e titolo si accorciano finché l'esito non ci sta.</summary>
        public JsonObject InJson()
        {
            var o = new JsonObject { ["titolo"] = Taglia(Titolo, 120), ["testo"] = Taglia(Testo, 500), ["stato"] = Stato, ["annullabile"] = Annullabile };
            if (Numeri.Count > 0)
            {
                var n = new JsonObject();
                // Numbers below 100 keep one decimal and larger ones are whole: 12.35 becomes 12.4
                // and 1234.5 becomes 1235.
                foreach (var kv in Numeri) n[kv.Key] = Math.Round(kv.Value, kv.Value < 100 ? 1 : 0, MidpointRounding.AwayFromZero);
                o["numeri"] = n;
            }
            // Trimming stops at 40 characters of text and 30 of title. If the result is still over
            // 1024 bytes it is sent as it is.
            int lt = ((string)o["testo"]!).Length, mt = ((string)o["titolo"]!).Length;
            while (CriptoTelefono.LunghezzaDati(o) > MassimoBusta && (lt > 40 || mt > 30))
            {
                // The text shrinks first, 40 characters at a time; the title shrinks only once the
                // text is down to 40, then 10 at a time.
                if (lt > 40) { lt = Math.Max(40, lt - 40); o["testo"] = Taglia(Testo, lt); }
                else { mt = Math.Max(30, mt - 10); o["titolo"] = Taglia(Titolo, mt); }
            }
            return o;
        }

        /// <summary>
        /// The limit counts the ellipsis, so Taglia("abcdef", 4) gives "abc…". A max below 1 with a
        /// non-empty string would throw.
        /// </summary>
        public static string Taglia(string s, int max) => string.IsNullOrEmpty(s) ? "" : s.Length <= max ? s : s[..(max - 1)] + "…";

        public bool Riuscita => Stato == "ok";
    }

    /// <summary>
    /// I permessi che il titolare ha dato alle azioni chieste dal telefono.
    /// </summary>
    public sealed class PermessiAzioni
    {
        public bool Backup { get; set; }
        public bool Riparazioni { get; set; }
        public bool Pulizia { get; set; }
        public bool Cestino { get; set; }
        public bool Ripristino { get; set; }
        public bool Aggiornamenti { get; set; }
        public bool Ricontrolla { get; set; }
        public bool Riavvio { get; set; }

        /// <summary>
        /// With no data every permission is false.
        /// </summary>
        public static PermessiAzioni Da(DatiTelefono? d) => d == null ? new() : new PermessiAzioni
        {
            Backup = d.Backup, Riparazioni = d.Riparazioni, Pulizia = d.Pulizia, Cestino = d.Cestino,
            Ripristino = d.Ripristino, Aggiornamenti = d.Aggiornamenti, Ricontrolla = d.Ricontrolla,
            Riavvio = d.Riavvio,
        };

    }

    /// <summary>
    /// Le azioni del PC chiamate dal titolare dal telefono.
    /// Qui sta solo il contratto.
    /// </summary>
    public interface IAzioniDelPc
    {
        /// <summary>Ciò che questo computer oggi sa fare davvero, con i permessi dati.</summary>
        IReadOnlyList<AzioneTelefono> Elenco(PermessiAzioni permessi);

        /// <summary>Porta avanti un'azione. <paramref name="avanzamento"/> dà percentuale e frase mentre si lavora.</summary>
        Task<EsitoAzioneTelefono> Esegui(string id, Action<int, string> avanzamento = null);
        /// <summary>Annulla un'azione con il suo riferimento di cura.</summary>
        Task<EsitoAzioneTelefono> Annulla(string id, string rifCura);
        /// <summary>Il conto alla rovescia prima del riavvio; il telefono lo può annullare.</summary>
        Task<bool> ContoAllaRovescia(int secondi, CancellationToken annullaDalTelefono);
        /// <summary>Riavvia il computer.</summary>
        string Riavvia();
        /// <summary>
        /// Il conto alla rovescia prima di riavvio o spegnimento; di serie è quello del riavvio.
        /// </summary>
        public Task<bool> ContoAllaRovescia(int secondi, CancellationToken annullaDalTelefono, bool spegni)
            => ContoAllaRovescia(secondi, annullaDalTelefono);
        /// <summary>
        /// By default shutdown is refused with a readable message; implementations that can shut
        /// down override it.
        /// </summary>
        string Spegni() => "[sconosciuto] " + Helpers.Loc.T("Lo spegnimento non è disponibile su questo computer.", "Shutdown is not available on this computer.");
    }
}
