/*
 * Data shapes for a connection diagnosis. EsitoHttps holds an HTTPS check result with certificate
 * dates and root issuer. FattiConnessione groups it with the clock offset, the certificate error
 * count and a root-update flag. DiagnosiConnessione attaches those facts to a DiagnosiGuaio.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni
{
    public sealed class EsitoHttps
    {
        public bool Aperta { get; set; }
        public DateTime? ValidoDal { get; set; }
        public DateTime? ValidoFinoAl { get; set; }
        public string Errore { get; set; } = "";

        public string EmittenteRadice { get; set; } = "";
        public string Dettaglio { get; set; } = "";
    }

    /// <summary>Le letture del mondo vero.</summary>
    public sealed class FattiConnessione
    {
        public bool Letti { get; set; } = true;
        public EsitoHttps Https { get; set; } = new EsitoHttps();
        public double? ScartoOrologioSecondi { get; set; }
        public int ErroriCertificati { get; set; }

        public bool? AggiornamentoRadiciVietato { get; set; }
    }

    public sealed class DiagnosiConnessione : DiagnosiGuaio
    {
        public FattiConnessione Fatti { get; set; } = new FattiConnessione();
    }
}
