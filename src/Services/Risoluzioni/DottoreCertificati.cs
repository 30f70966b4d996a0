/*
 * Judges the current user's personal certificates without writing to any store.
 * MondoCertificatiVero reads the CurrentUser My store into FattiCertificati, Rileva fetches those
 * facts through IMondoCertificati, and the static Valuta turns them into a DiagnosiCertificati.
 * Only certificates with a private key whose subject differs from the issuer count as identity
 * certificates. Among them, those expiring within 30 days or expired up to 30 days ago become
 * signals, unless a later, still valid certificate with the same subject and issuer replaces them.
 * At most three get their own signal, and any further ones are summed in one extra signal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni
{
    /// <summary>
    /// Plain snapshot of one certificate. Valuta and Superato work only on these values, never on
    /// an X509Certificate2.
    /// </summary>
    public sealed class CertificatoPersonale
    {
        public DateTime Da { get; set; }
        /// <summary>
        /// Expiry as read from NotAfter. Superato compares these to decide which of two matching
        /// certificates lasts longer.
        /// </summary>
        public DateTime A { get; set; }
        /// <summary>
        /// Whole days from today's date to the expiry date: positive before expiry, zero on the
        /// expiry day, negative afterwards.
        /// </summary>
        public int GiorniAllaScadenza { get; set; }
        /// <summary>
        /// Set from the subject and issuer names by MondoCertificatiVero.AutoFirmato.
        /// </summary>
        public bool AutoFirmato { get; set; }

        /// <summary>Un certificato con chiave privata e non firmato da sé: serve a provare un'identità.</summary>
        public bool DIdentita => HaChiavePrivata && !AutoFirmato;

        public string Intestatario { get; set; } = "";
        public string Emittente { get; set; } = "";
        /// <summary>
        /// Defaults to true, so an instance built by hand counts as an identity certificate unless
        /// set otherwise.
        /// </summary>
        public bool HaChiavePrivata { get; set; } = true;
        /// <summary>
        /// Full distinguished names. Superato prefers these over the CN-only Intestatario and
        /// Emittente when matching certificates.
        /// </summary>
        public string SoggettoCompleto { get; set; } = "";
        public string EmittenteCompleto { get; set; } = "";
    }

    public sealed class FattiCertificati
    {
        /// <summary>
        /// Defaults to true; each failure path in this file builds an instance with Letti set to
        /// false instead.
        /// </summary>
        public bool Letti { get; set; } = true;
        public List<CertificatoPersonale> Personali { get; set; } = new List<CertificatoPersonale>();
        /// <summary>
        /// When non-empty, appended to the "couldn't be read" explanation.
        /// </summary>
        public string PercheNonLetti { get; set; } = "";
    }

    public sealed class DiagnosiCertificati : DiagnosiGuaio
    {
        /// <summary>
        /// True when any certificate falls in the window, including those beyond the three listed
        /// individually.
        /// </summary>
        public bool ServeGestioneCertificati { get; set; }
        public FattiCertificati Fatti { get; set; } = new FattiCertificati();
    }

    /// <summary>
    ///     Controlla solo i certificati PERSONALI dell'utente corrente, letti
    ///     con <see cref="MondoCertificatiVero"/> e passati qui per decidere.
    ///
    ///     Non si tocca il sistema: niente installazione, rimozione o rinnovo
    ///     di certificati, e gli archivi di sistema non si guardano.
    /// </summary>
    public sealed class DottoreCertificati
    {
        ///<summary>Oltre i 30 giorni il certificato non compare nel piano: c'è tempo per il rinnovo.</summary>
        public const int GiorniPerAvvisare = 30;

        /// <summary>
        ///     Un certificato scaduto da più di questi giorni non si mostra.
        /// </summary>
        public const int GiorniScadutoDaControllare = 30;

        ///<summary>Quanti certificati al massimo compaiono come segnali separati.</summary>
        public const int QuantiSiElencano = 3;

        private readonly IMondoCertificati _mondo;

        public DottoreCertificati(IMondoCertificati mondo)
        {
            _mondo = mondo;
        }

        /// <summary>
        /// Never throws. A null result and an exception both become unread facts, so the diagnosis
        /// says the certificates couldn't be read.
        /// </summary>
        public DiagnosiCertificati Rileva()
        {
            FattiCertificati fatti;
            try
            {
                fatti = _mondo.Leggi() ?? new FattiCertificati { Letti = false };
            }
            catch (Exception ex)
            {
                Log.Warn("dottore-certificati", "lettura non riuscita: " + ex.Message);
                fatti = new FattiCertificati { Letti = false };
            }
            return Valuta(fatti);
        }

        public static DiagnosiCertificati Valuta(FattiCertificati f)
        {
            // A null argument yields an empty FattiCertificati but Letta false, because Letta
            // tests the original argument. f is then reassigned, so later code never sees null.
            var d = new DiagnosiCertificati { Fatti = f ?? new FattiCertificati(), Letta = f != null && f.Letti };
            f = d.Fatti;

            if (!d.Letta)
            {
                d.Spiegazione = Loc.T("I certificati personali non si sono potuti leggere.", "The personal certificates couldn't be read.")
                    + (f.PercheNonLetti.Length > 0 ? " " + f.PercheNonLetti : "");
                return d;
            }

            // Null entries are skipped. Non-identity certificates play no part in the checks
            // below, but they still decide which of the two "nothing to check" texts is shown.
            var identita = f.Personali.Where(c => c != null && c.DIdentita).ToList();
            if (identita.Count == 0)
            {
                d.NonPresente = true;
                d.Gravita = GravitaGuaio.Nessuna;
                // The first text is for no personal certificates at all; the second is for
                // certificates that lack a private key or are self-issued.
                d.Spiegazione = f.Personali.Count == 0
                    ? Loc.T("Su questo computer non è installato nessun certificato personale: è il caso normale di un computer di casa, e non c'è niente da controllare.",
                        "No personal certificate is installed on this computer: that is the normal case for a home computer, and there is nothing to check.")
                    : Loc.T("Su questo computer non c'è nessun certificato personale d'identità: quelli presenti li ha creati un programma di questo computer, che li rinnova da solo, oppure non servono a entrare in nessun servizio. Non c'è niente da controllare.",
                        "There is no personal identity certificate on this computer: the ones present were created by a program on this computer, which renews them by itself, or aren't used to access any service. There is nothing to check.");
                return d;
            }

            var segnali = d.Segnali;

            // The window runs from 30 days ahead down to 30 days expired, both ends included.
            // Superseded certificates are dropped and the rest sorted soonest first, so expired
            // ones lead. Example: days 45, 10, -5 and -40 keep -5 and 10, in that order.
            var quasi = identita
                .Where(c => c.GiorniAllaScadenza <= GiorniPerAvvisare && c.GiorniAllaScadenza >= -GiorniScadutoDaControllare)
                .Where(c => !Superato(c, identita))
                .OrderBy(c => c.GiorniAllaScadenza)
                .ToList();

            // Only the first three of that order get their own signal. Each code joins "scaduto:"
            // or "in-scadenza:" with the Chiave of the holder name.
            foreach (var c in quasi.Take(QuantiSiElencano))
            {
                // Zero days, the expiry day itself, counts as expiring, not expired.
                bool scaduto = c.GiorniAllaScadenza < 0;
                segnali.Add(new SegnaleGuaio
                {
                    Codice = (scaduto ? "scaduto:" : "in-scadenza:") + Chiave(c.Intestatario),
                    Gravita = GravitaGuaio.DaGuardare,
                    Titolo = scaduto
                        ? Loc.T("“{0}”: scaduto il {1}", "“{0}”: expired on {1}", Nome(c), c.A.ToString(Loc.FormatoData("dd/MM/yyyy"), Loc.CulturaDelleDate))
                        : Loc.N(c.GiorniAllaScadenza, "“{1}”: scade domani ({2})", "“{1}”: scade fra {0} giorni ({2})",
                            "“{1}”: expires tomorrow ({2})", "“{1}”: expires in {0} days ({2})",
                            Nome(c), c.A.ToString(Loc.FormatoData("dd/MM/yyyy"), Loc.CulturaDelleDate)),
                    Dettaglio = (c.Emittente.Length > 0 ? Loc.T("Rilasciato da {0}. ", "Issued by {0}. ", c.Emittente) : "")
                        + (scaduto
                            ? Loc.T("Un certificato scaduto non si cancella per pulizia: spesso serve ancora a leggere posta firmata o documenti vecchi. Se invece serviva per entrare in qualche servizio, il rinnovo lo dà chi l'ha rilasciato.",
                                "An expired certificate isn't deleted for tidiness: it's often still needed to read signed mail or old documents. If instead it was needed to access some service, the renewal comes from whoever issued it.")
                            : Loc.T("Il rinnovo lo dà chi l'ha rilasciato (l'ufficio informatico, il gestore della PEC, il portale che l'ha emesso) e va chiesto prima della scadenza, non dopo: dopo, il servizio smette di funzionare senza spiegazioni.",
                                "The renewal comes from whoever issued it (the IT office, the certified email provider, the portal that issued it) and it must be requested before expiry, not after: afterwards, the service stops working with no explanation."))
                        + " " + Loc.T("BraleTra non installa, non toglie e non rinnova certificati: farlo potrebbe interrompere l'accesso a una rete aziendale.",
                            "BraleTra doesn't install, remove or renew certificates: doing so could interrupt access to a company network.")
                });
            }
            // Example: five certificates in the window give three individual signals plus this one
            // reporting 2 more.
            if (quasi.Count > QuantiSiElencano)
            {
                segnali.Add(new SegnaleGuaio
                {
                    Codice = "altri",
                    Gravita = GravitaGuaio.DaGuardare,
                    Titolo = Loc.N(quasi.Count - QuantiSiElencano, "E un altro certificato scaduto o in scadenza",
                        "E altri {0} certificati scaduti o in scadenza", "And one more expired or expiring certificate", "And {0} more expired or expiring certificates"),
                    Dettaglio = Loc.T("L'elenco completo sta nella gestione dei certificati dell'utente.", "The full list is in the user's certificate manager.")
                });
            }

            // Gravita is taken as the worst among the signals added above, and only then is Spiega
            // called.
            d.ServeGestioneCertificati = quasi.Count > 0;
            d.Gravita = DiagnosiGuaio.Peggiore(segnali);
            d.Spiegazione = Spiega(d, identita.Count, quasi.Count);
            return d;
        }

        /// <summary>Vero se c'è un altro d'identità dello stesso soggetto e dello stesso emittente, valido e con scadenza posteriore.</summary>
        public static bool Superato(CertificatoPersonale c, IEnumerable<CertificatoPersonale> tutti)
        {
            // A null certificate or list, or a certificate with no subject or issuer text, is
            // never considered superseded.
            if (c == null || tutti == null) return false;
            string sog = Soggetto(c), emi = EmittenteDi(c);
            if (sog.Length == 0 || emi.Length == 0) return false;
            // The replacement must be a different object, an identity certificate, not yet
            // expired, with a strictly later NotAfter and the same subject and issuer ignoring
            // case. Example: two such certificates ending in ten days and in a year; the first is
            // superseded and not reported.
            return tutti.Any(x => x != null && !ReferenceEquals(x, c) && x.DIdentita
                && x.GiorniAllaScadenza >= 0 && x.A > c.A
                && string.Equals(Soggetto(x), sog, StringComparison.OrdinalIgnoreCase)
                && string.Equals(EmittenteDi(x), emi, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Full distinguished name when available, otherwise the CN-only text, trimmed in both
        /// cases.
        /// </summary>
        private static string Soggetto(CertificatoPersonale c) => (c.SoggettoCompleto.Length > 0 ? c.SoggettoCompleto : c.Intestatario).Trim();
        private static string EmittenteDi(CertificatoPersonale c) => (c.EmittenteCompleto.Length > 0 ? c.EmittenteCompleto : c.Emittente).Trim();

        /// <summary>
        /// Label used when the certificate has no subject text.
        /// </summary>
        private static string Nome(CertificatoPersonale c) => c.Intestatario.Length > 0 ? c.Intestatario : Loc.T("certificato senza nome", "certificate with no name");

        /// <summary>
        /// Lowercases, keeps only letters and digits, and keeps at most 24 of them: "Ufficio Posta
        /// 2" becomes "ufficioposta2".
        /// </summary>
        private static string Chiave(string testo) =>
            new string((testo ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).Take(24).ToArray());

        /// <summary>
        /// Returns either a warning that nothing is repaired here or a count-based confirmation;
        /// quanti is the number of identity certificates.
        /// </summary>
        private static string Spiega(DiagnosiCertificati d, int quanti, int daDire)
        {
            if (d.DaGuardare)
                return Loc.T("C'è un certificato personale scaduto o vicino alla scadenza. Qui non si ripara niente, di proposito: il rinnovo lo dà chi l'ha rilasciato, e BraleTra non tocca gli archivi dei certificati.",
                    "There is a personal certificate expired or close to expiry. Nothing is repaired here, on purpose: the renewal comes from whoever issued it, and BraleTra doesn't touch certificate stores.");
            return Loc.N(quanti, "Il certificato personale installato è valido e lontano dalla scadenza.", "I {0} certificati personali installati sono validi e lontani dalla scadenza.",
                       "The installed personal certificate is valid and far from expiry.", "The {0} installed personal certificates are valid and far from expiry.")
                 + " " + Loc.T("Gli archivi di sistema non vengono controllati: lì i certificati scaduti ci sono su qualunque Windows, li installa Microsoft e non causano problemi.",
                       "System stores aren't checked: expired certificates are there on any Windows, Microsoft installs them and they cause no problems.");
        }
    }

    /// <summary>Mondo-finto vuoto.</summary>
    public sealed class MondoCertificatiVuoto : IMondoCertificati
    {
        /// <summary>
        /// Always returns unread facts, so Valuta produces the "couldn't be read" diagnosis.
        /// </summary>
        public FattiCertificati Leggi() => new FattiCertificati { Letti = false };
    }

    /// <summary>Il mondo vero: legge l'archivio personale dell'utente corrente.  Niente chiamate di scrittura.</summary>
    public sealed class MondoCertificatiVero : IMondoCertificati
    {
        public FattiCertificati Leggi()
        {
            var f = new FattiCertificati();

            // When the process account differs from the session user's, the CurrentUser store
            // belongs to the wrong account. Reading stops here with a reason naming both accounts.
            if (UtenteDellaSessione.Diverso(out var io, out var chi))
            {
                return new FattiCertificati
                {
                    Letti = false,
                    PercheNonLetti = Loc.T("BraleTra sta lavorando con l'account {0}, non con quello di chi è al computer ({1}): i certificati personali di {1} non si vedono da qui.",
                        "BraleTra is running as {0}, not as the person at the computer ({1}): the personal certificates of {1} can't be seen from here.", io, chi),
                };
            }

            try
            {
                // Opened read-only; the using declaration disposes the store even when an
                // exception jumps to the catch.
                using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                // Today's local date is taken once, so every certificate is measured from the same
                // day. Example: a NotAfter at any hour tomorrow gives 1.
                DateTime oggi = DateTime.Now.Date;
                foreach (var cert in store.Certificates)
                {
                    try
                    {
                        f.Personali.Add(new CertificatoPersonale
                        {
                            Intestatario = InChiaro(cert.Subject), Emittente = InChiaro(cert.Issuer), HaChiavePrivata = cert.HasPrivateKey,
                            AutoFirmato = AutoFirmato(cert.SubjectName.Name, cert.IssuerName.Name), SoggettoCompleto = cert.SubjectName.Name ?? "", EmittenteCompleto = cert.IssuerName.Name ?? "",
                            Da = cert.NotBefore, A = cert.NotAfter, GiorniAllaScadenza = (int)(cert.NotAfter.Date - oggi).TotalDays
                        });
                    }
                    catch { /* un certificato illeggibile non ferma gli altri */ }
                    finally
                    {
                        // Each enumerated certificate is disposed after its fields are copied,
                        // whether or not the copy worked.
                        try { cert.Dispose(); } catch { }
                    }
                }
                store.Close();
                return f;
            }
            catch (Exception ex)
            {
                Log.Warn("dottore-certificati", "archivio personale: " + ex.Message);
                // Any failure opening or enumerating the store yields unread facts with no reason
                // text.
                return new FattiCertificati { Letti = false };
            }
        }

        /// <summary>Vero se il soggetto e l'emittente coincidono, al netto di spazi e maiuscole: allora quel certificato non prova nessuna identità.</summary>
        internal static bool AutoFirmato(string soggetto, string emittente)
        {
            // An empty or null subject never counts as self-issued, even if the issuer is also
            // empty.
            string s = (soggetto ?? "").Trim(), e = (emittente ?? "").Trim();
            return s.Length > 0 && string.Equals(s, e, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Il nome dopo "CN=" se c'è, altrimenti il testo intero.</summary>
        internal static string InChiaro(string? soggetto)
        {
            string s = (soggetto ?? "").Trim();
            if (s.Length == 0) return "";
            // Returns the first comma-separated part that starts with "CN=", ignoring case:
            // "CN=Alpha, O=Beta" gives "Alpha". Without such a part, the whole trimmed text is
            // returned.
            foreach (string pezzo in s.Split(','))
            {
                string p = pezzo.Trim();
                if (p.StartsWith("CN=", StringComparison.OrdinalIgnoreCase)) return p.Substring(3).Trim();
            }
            return s;
        }
    }
}
