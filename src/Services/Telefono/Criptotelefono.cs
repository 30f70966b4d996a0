using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace BraleTra.Services.Telefono
{
    /// <summary>Esito del vaglio di un comando.</summary>
    public sealed class Decisione
    {
        public CosaFare Cosa { get; set; }
        /// <summary>Perché non si fa.</summary>
        public string Motivo { get; set; } = "";
        /// <summary>Il telefono che ha mandato il comando.</summary>
        public TelefonoAbbinato? Telefono { get; set; }
        /// <summary>La sua chiave, se la busta s'è aperta.</summary>
        public byte[]? Kp { get; set; }
        /// <summary>Se la busta s'è aperta.</summary>
        public bool BustaAperta { get; set; }
        public string Cid { get; set; } = "";
        public string Tipo { get; set; } = "";
        public string Id { get; set; } = "";
        public string Rif { get; set; } = "";
        public string Area { get; set; } = "";
    }

    /// <summary>
    /// Il vaglio di un comando arrivato dal telefono.
    /// Qui solo il ragionamento, tutto in memoria, con l'orologio e le chiavi portati
    /// da fuori.
    /// </summary>
    public static class ControlloComandi
    {
        /// <summary>Quanto avanti può stare l'orologio del telefono.</summary>
        public const long FuturoMassimoS = 5 * 60;
        /// <summary>Una busta vive al massimo un'ora.</summary>
        public const long DurataMassimaS = 3600;
        /// <summary>Quanto si tiene la memoria dei comandi visti, così un comando ripetuto non gira due volte.</summary>
        public const long MemoriaCidS = 2 * 24 * 3600;

        /// <summary>
        /// L'azione che porta con sé un'area: ricontrolla solo quella.
        /// </summary>
        public const string AreaDaRicontrollare = "ricontrolla.area";
        /// <summary>Che aspetto ha una chiave di area.</summary>
        private static readonly System.Text.RegularExpressions.Regex ChiaveAreaValida = new(@"^[a-z0-9-]{1,40}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>La forma di cid, tel e riferimento di cura.</summary>
        private static readonly System.Text.RegularExpressions.Regex IdValido = new(@"^[A-Za-z0-9_-]{16,64}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>La forma del nome di un'azione del PC.</summary>
        private static readonly System.Text.RegularExpressions.Regex IdAzioneValido = new(@"^[A-Za-z0-9_.:-]{1,80}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <param name="comando">Il comando così come è arrivato.</param>
        /// <param name="pc">Chi siamo: è legato al comando, perché la busta non passi su un altro computer.</param>
        /// <param name="telefoni">I telefoni abbinati; kpDi ne dà la singola chiave.</param>
        /// <param name="cidVisti">I cid già presi: un comando ripetuto non gira due volte.</param>
        /// <param name="ammesse">Le azioni che oggi questo computer sa fare davvero (<see cref="IAzioniDelPc.Elenco"/>).</param>
        /// <param name="cureAnnullabili">I riferimenti di cura ancora da annullare.</param>
        /// <param name="adesso">L'orologio di questo momento.</param>
        public static Decisione Valuta(
            JsonObject comando, string pc,
            IReadOnlyList<TelefonoAbbinato> telefoni, Func<TelefonoAbbinato, byte[]?> kpDi,
            ISet<string> cidVisti, IReadOnlyList<AzioneTelefono> ammesse, ICollection<string> cureAnnullabili, long adesso)
        {
            // Unknown or malformed senders are ignored without a reply; once the phone is known,
            // the default becomes an explicit refusal.
            var d = new Decisione { Cosa = CosaFare.Ignora };
            var cid = Testo(comando, "cid");
            var tel = Testo(comando, "tel");
            d.Cid = cid;
            if (!IdValido.IsMatch(cid) || !IdValido.IsMatch(tel)) { d.Motivo = "comando malformato"; return d; }
            var t = telefoni?.FirstOrDefault(x => x.Tel == tel);
            if (t == null) { d.Motivo = "telefono sconosciuto"; return d; }
            d.Telefono = t;
            d.Cosa = CosaFare.Rifiuta;

            var kp = kpDi(t);
            var busta = Busta.DaJson(comando["busta"]);
            // The authenticated data ties the envelope to this PC, this phone and this cid, so it
            // cannot be replayed elsewhere or with a different cid.
            var corpo = kp == null || busta == null ? null : CriptoTelefono.ApriJson(kp, busta, CriptoTelefono.Aad.Comando(pc, tel, cid));
            if (corpo == null)
            {
                d.Motivo = Loc("firma non valida: la busta non si apre", "invalid signature: the envelope does not open");
                return d;
            }
            // The key is recorded after the envelope opens, so even a refusal can be answered in
            // encrypted form.
            d.Kp = kp;
            d.BustaAperta = true;
            d.Tipo = Testo(corpo, "tipo");
            d.Id = Testo(corpo, "id");
            d.Rif = Testo(corpo, "rif");
            d.Area = Testo(corpo, "area");

            // The replay check comes after the envelope opens, so a forged cid cannot be used to
            // test which cids were already seen.
            if (cidVisti != null && cidVisti.Contains(cid))
            {
                d.Motivo = Loc("comando già ricevuto (ripetuto)", "command already received (replayed)");
                return d;
            }

            var creato = Numero(corpo, "creato");
            var scade = Numero(corpo, "scade");
            // Numero returns 0 when a field is missing or invalid, so that case is treated as
            // having no expiry.
            if (creato <= 0 || scade <= 0) { d.Motivo = Loc("comando senza scadenza", "command without expiry"); return d; }
            if (scade <= adesso) { d.Motivo = Loc("comando scaduto", "command expired"); return d; }
            // The phone's clock may be up to 300 seconds ahead; a lifetime over 3600 seconds is
            // refused.
            if (creato > adesso + FuturoMassimoS) { d.Motivo = Loc("comando datato nel futuro", "command dated in the future"); return d; }
            if (scade <= creato || scade - creato > DurataMassimaS)
            {
                d.Motivo = Loc("scadenza non valida", "invalid expiry");
                return d;
            }
            // Anche la scadenza fuori dalla busta: se è già passata il comando è scaduto.
            var scadeEsterna = Numero(comando, "scade");
            // The outer expiry can only make a command expire sooner; a missing or zero value is
            // ignored.
            if (scadeEsterna > 0 && scadeEsterna <= adesso) { d.Motivo = Loc("comando scaduto", "command expired"); return d; }
            switch (d.Tipo)
            {
                case "aggiorna":
                    d.Cosa = CosaFare.Esegui; d.Motivo = "";
                    break;
                case "azione":
                    // Solo le azioni che questo computer oggi ammette; "pulizia" vale anche per "pulizia.temp".
                    if (d.Id == AreaDaRicontrollare && !ChiaveAreaValida.IsMatch(d.Area)) { d.Motivo = Loc("area non valida", "invalid area"); }
                    else if (!IdAzioneValido.IsMatch(d.Id) || ammesse == null
                        || !ammesse.Any(a => a.Id == d.Id || (d.Id == "pulizia" && a.Id == "pulizia.temp")))
                    { d.Motivo = Loc("il computer non la permette", "the computer does not allow it"); }
                    else { d.Cosa = CosaFare.Esegui; d.Motivo = ""; }
                    break;
                case "annulla":
                    var rif = Testo(corpo, "rif");
                    // Only cure references still on the undo list are accepted, so a cure cannot
                    // be undone twice.
                    if (!IdValido.IsMatch(rif) || cureAnnullabili == null || !cureAnnullabili.Contains(rif))
                    { d.Motivo = Loc("il computer non la permette", "the computer does not allow it"); }
                    else { d.Cosa = CosaFare.Esegui; d.Motivo = ""; }
                    break;
                default:
                    d.Motivo = Loc("comando sconosciuto", "unknown command");
                    break;
            }
            return d;
        }

        /// <summary>
        /// Il testo nella lingua dell'interfaccia.
        /// </summary>
        private static string Loc(string it, string en) => Helpers.Loc.T(it, en);

        private static string Testo(JsonObject? o, string k)
        { try { return o?[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s ?? "" : ""; } catch { return ""; } }

        /// <summary>
        /// Un numero intero della busta; 0 se manca, non è un numero o è fuori misura.
        /// </summary>
        public static long Numero(JsonObject? o, string k)
        {
            try
            {
                if (o?[k] is not JsonValue v || v.GetValueKind() != System.Text.Json.JsonValueKind.Number) return 0;
                var crudo = v.ToJsonString();
                // An integer is parsed exactly; a decimal such as 1.7e9 is truncated, and values
                // at or beyond 1e15 give 0.
                if (long.TryParse(crudo, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) return i;
                if (double.TryParse(crudo, NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                    && x > -1e15 && x < 1e15) return (long)x;
                return 0;
            }
            catch { return 0; }
        }
    }
}
