using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using BraleTra.Helpers;

namespace BraleTra.Services
{
    /// Un avvio nella barretta dei tempi: la data, la durata e il solito a fianco.
    public sealed class PuntoBoot
    {
        public string Date { get; set; } = "";
        public double Secondi { get; set; }
        public bool Misurato { get; set; } = true;
        /// <summary>
        /// Height is set from outside this class and is never derived here.
        /// </summary>
        public double Height { get; set; }

        public string Etichetta => AvvioStorico.DataBreve(Date);
        public string DurataText => AvvioStorico.FormattaDurata(Secondi);
        public string Tooltip => Misurato
            ? $"{Etichetta} - {AvvioStorico.FormattaDurata(Secondi)}"
            : $"{Etichetta} - {Loc.T("nessuna misura: computer spento", "no measurement: computer off")}";
        public bool EOggi { get; set; }
        /// "oggi" per l'avvio di oggi, la data per gli altri.
        public string EtichettaGiorno => EOggi ? Loc.T("oggi", "today") : Etichetta;

        public double Percento { get; set; }
        /// <summary>
        /// Clamped at zero, so a Percento over 100 cannot produce a negative remainder.
        /// </summary>
        public double PercentoResto => Math.Max(0, 100 - Percento);

        public double SolitoPercento { get; set; }
        public double SolitoResto => Math.Max(0, 100 - SolitoPercento);
        /// <summary>
        /// A SolitoPercento of 0 or less means there is no usual value to draw.
        /// </summary>
        public bool HaSolito => SolitoPercento > 0;

        /// "oggi" per l'avvio di oggi, se no il giorno breve ("ven 23/05"), o la data com'e' se non si legge.
        public string EtichettaRiga => EOggi
            ? Loc.T("oggi", "today")
            : (System.DateTime.TryParseExact(Date, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                   DateTimeStyles.None, out var giorno)
                ? giorno.ToString(Loc.FormatoData("ddd dd/MM"), Loc.CulturaDelleDate) : Date);

        /// <summary>
        /// Off days with no measurement show nothing above the bar.
        /// </summary>
        public string ValoreSopra => Misurato ? DurataText : "";
    }

    /// Una riga dei cambiamenti: la data e il testo.
    public sealed class CambioAvvio
    {
        public string Date { get; set; } = "";
        public string Testo { get; set; } = "";

        public string DataBreve => AvvioStorico.DataBreve(Date);
    }

    /// Il quadro della pagina: l'ultimo avvio, il suo solito, il verso rispetto al solito e le righe.
    public sealed class QuadroAccensione
    {
        public PuntoBoot Ultima { get; set; }
        /// <summary>
        /// Null when there is no usual value to compare against.
        /// </summary>
        public double? Solito { get; set; }
        public AvvioStorico.VersoDelSolito Verso { get; set; }
        public List<PuntoBoot> Righe { get; set; } = new List<PuntoBoot>();
    }
}
