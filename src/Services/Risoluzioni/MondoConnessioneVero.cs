/*
 * Checks the machine's connectivity: how far the clock drifts from the configured time server,
 * whether an HTTPS handshake to a host succeeds and why it fails, how many certificate errors the
 * event log holds, and whether policy blocks root-certificate updates. ProvaHttps calls
 * ProvaHttpsUnaVolta, which either goes through the system proxy with an HttpClient or opens a
 * direct TCP connection with an SslStream. Both paths record the certificate, policy errors and
 * chain in their validation callback and pass them to Classifica. Classifica turns them into a
 * short code: "nome", "scaduto" or "catena". Handshake and network failures are reported as
 * "stretta" or "rete" rather than thrown.
 */
using System;
using System.Linq;
using Microsoft.Win32;

namespace BraleTra.Services.Risoluzioni
{
    public sealed class MondoConnessioneVero : IMondoConnessione
    {
        /// <summary>
        /// Supplies both the configured NtpServer value and the SNTP offset measurement that
        /// ScartoOrologio uses.
        /// </summary>
        readonly MondoOraVero _ora = new MondoOraVero();

        /// <summary>
        /// L'attesa prima della seconda prova: due secondi.
        /// </summary>
        public Action Riprova { get; set; } = () => System.Threading.Thread.Sleep(2000);

        // Il primo server configurato per la sincronizzazione.
        public double? ScartoOrologio()
        {
            // Only the server string matters here; the sync type is discarded.
            var (_, server) = _ora.Sincronizzazione();
            // The NtpServer value can list several entries separated by spaces or commas, and only
            // the first is queried. For example "a.example,0x9 b.example" yields "a.example". An
            // empty value falls back to time.windows.com.
            var primo = server.Length > 0 ? server.Trim().Split(' ', ',')[0].Trim() : "time.windows.com";
            // A value such as ",0x9" trims and splits to an empty first entry, so the default is
            // needed here as well.
            if (primo.Length == 0) primo = "time.windows.com";
            // Null means no answer or an invalid SNTP reply; a positive value means the local
            // clock is ahead.
            return _ora.ScartoDalServer(primo);
        }

        /// <summary>
        /// Una prova a freddo non basta a incolpare qualcuno: se la connessione
        /// non si apre e non è un errore di rete, se ne rifa una sola.
        /// </summary>
        public EsitoHttps ProvaHttps(string host)
        {
            var esito = ProvaHttpsUnaVolta(host);
            // A successful open or a network-level failure is returned at once; only handshake or
            // certificate failures get a second attempt.
            if (esito.Aperta || esito.Errore == "rete") return esito;
            // Riprova can be replaced through its setter; an exception from it is swallowed so the
            // second attempt still runs.
            try { Riprova(); } catch { /* l'attesa non deve lasciare cadere la prova */ }
            // If the second attempt throws, the first result is reported instead.
            try { return ProvaHttpsUnaVolta(host); }
            catch { return esito; }
        }

        /// <summary>
        /// Returns true only if the connect finishes within the given seconds and the socket then
        /// reports connected; exceptions from the attempt are logged and become false.
        /// </summary>
        internal static bool Connetti(System.Net.Sockets.TcpClient tcp, string host, int porta, int secondi)
        {
            var tentativo = tcp.ConnectAsync(host, porta);
            try
            {
                return BraleTra.Helpers.LavoroLasciato.Entro(tentativo, TimeSpan.FromSeconds(secondi), "connessione a " + host)
                    && tcp.Connected;
            }
            catch (Exception ex)
            {
                Log.Info("dottore-https", "connessione a " + host + ": " + ex.Message);
                return false;
            }
        }

        public EsitoHttps ProvaHttpsUnaVolta(string host)
        {
            // Se il sistema usa un proxy, la prova passa da lì, come per
            // i programmi.
            string? proxy = null;
            // A failed proxy lookup is ignored, and the probe then goes direct.
            try
            {
                var reg = new MondoReteVero();
                var (abilitato, indirizzo) = reg.Proxy();
                // ProxyPerLaSonda combines the manual setting with automatic configuration; a null
                // or empty result means a direct connection.
                proxy = MondoReteVero.ProxyPerLaSonda(abilitato, indirizzo, reg.ProxyAutomatico());
            }
            catch { }

            if (!string.IsNullOrEmpty(proxy))
                return ProvaHttpsAttraversoIlProxy(host, proxy);
            var esito = new EsitoHttps();
            // The validation callback writes these four values during the handshake, and
            // Classifica reads them afterwards.
            var errori = System.Net.Security.SslPolicyErrors.None;
            System.Security.Cryptography.X509Certificates.X509Certificate2? cert = null;
            var stato = Array.Empty<System.Security.Cryptography.X509Certificates.X509ChainStatus>();
            System.Security.Cryptography.X509Certificates.X509Certificate2? radice = null;
            try
            {
                using var tcp = new System.Net.Sockets.TcpClient();
                // A connect that fails within 5 seconds counts as "rete", so ProvaHttps does not
                // retry it.
                if (!Connetti(tcp, host, 443, secondi: 5)) { esito.Errore = "rete"; esito.Dettaglio = "timeout"; return esito; }
                // Bounds each read and write of the handshake to 5 seconds so a silent server
                // cannot stall the probe.
                tcp.ReceiveTimeout = 5000;
                tcp.SendTimeout = 5000;

                using (var ssl = new System.Net.Security.SslStream(tcp.GetStream(), false,
                    (_, c, ch, e) => {
                        errori = e;
                        if (c is not null) cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(c);
                        (stato, radice) = LeggiCatena(ch);
                        // Any policy error rejects the certificate, so AuthenticateAsClient
                        // throws, and the errori already recorded sends the exception to the first
                        // catch below.
                        return e == System.Net.Security.SslPolicyErrors.None;
                    }))
                {
                    try
                    {
                        // The host is the target name, so a certificate issued for another name
                        // shows up as RemoteCertificateNameMismatch.
                        ssl.AuthenticateAsClient(host);
                        esito.Aperta = true;
                    }
                    catch (Exception ex) when (errori != System.Net.Security.SslPolicyErrors.None)
                    {
                        // La catena è arrivata, e la stretta di mano è caduta lì
                        // dentro: il certificato è il problema.
                        esito.Dettaglio = ex.Message;
                    }
                    catch (System.Security.Authentication.AuthenticationException ex)
                    {
                        // Stretta di mano TLS fallita senza errori sul certificato.
                        esito.Errore = "stretta";
                        // Errors here leave the callback's errori at None, so the cause is the
                        // handshake itself and not the certificate.
                        esito.Dettaglio = ex.GetType().Name + ": " + ex.Message;
                        Log.Warn("dottore-connessione", "stretta di mano TLS: " + esito.Dettaglio);
                        return esito;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure with no certificate error is treated as a network
                        // fault.
                        esito.Errore = "rete";
                        esito.Dettaglio = ex.GetType().Name + ": " + ex.Message;
                        return esito;
                    }
                }
            }
            catch (Exception ex)
            {
                // Covers failures outside the handshake, such as socket creation or GetStream.
                esito.Errore = "rete";
                esito.Dettaglio = ex.Message;
                return esito;
            }

            // Reached after a successful open or after a certificate rejection whose Errore
            // Classifica still has to set.
            return Classifica(esito, errori, cert, stato, radice);
        }

        /// <summary>
        /// La stessa prova passata da dove passano i programmi: il proxy di
        /// sistema.
        /// </summary>
        private static EsitoHttps ProvaHttpsAttraversoIlProxy(string host, string proxy)
        {
            var esito = new EsitoHttps();
            var errori = System.Net.Security.SslPolicyErrors.None;
            System.Security.Cryptography.X509Certificates.X509Certificate2? cert = null;
            var stato = Array.Empty<System.Security.Cryptography.X509Certificates.X509ChainStatus>();
            System.Security.Cryptography.X509Certificates.X509Certificate2? radice = null;
            // Set only if the callback ran, so certificate errors count only when a certificate
            // actually arrived through the proxy.
            var visto = false;

            try
            {
                using var handler = new System.Net.Http.HttpClientHandler
                {
                    // Il proxy si usa con le credenziali dell'utente.
                    Proxy = new System.Net.WebProxy(new Uri(proxy)) { UseDefaultCredentials = true },
                    UseProxy = true,
                    DefaultProxyCredentials = System.Net.CredentialCache.DefaultCredentials,
                    ServerCertificateCustomValidationCallback = (_, c, ch, e) => {
                        visto = true;
                        errori = e;
                        if (c is not null) cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(c);
                        (stato, radice) = LeggiCatena(ch);
                        return e == System.Net.Security.SslPolicyErrors.None;
                    },
                };
                // 8 seconds covers the proxy hop as well as the handshake.
                using var http = new System.Net.Http.HttpClient(handler)
                    { Timeout = TimeSpan.FromSeconds(8) };
                // A HEAD to the root is enough; any HTTP response, even an error status, counts as
                // open because only the TLS handshake matters.
                using var req = new System.Net.Http.HttpRequestMessage(
                    System.Net.Http.HttpMethod.Head, "https://" + host + "/");
                using var risp = http.Send(req);
                esito.Aperta = true;
            }
            catch (Exception ex) when (visto && errori != System.Net.Security.SslPolicyErrors.None)
            {
                esito.Dettaglio = ex.Message;
            }
            catch (Exception ex)
            {
                // Proxy failures are reported as "rete" with the proxy address in the detail, so
                // ProvaHttps does not retry them.
                esito.Errore = "rete";
                esito.Dettaglio = "proxy " + proxy + ": " + ex.Message;
                return esito;
            }

            return Classifica(esito, errori, cert, stato, radice);
        }

        private static (System.Security.Cryptography.X509Certificates.X509ChainStatus[]
                       , System.Security.Cryptography.X509Certificates.X509Certificate2?)
            LeggiCatena(System.Security.Cryptography.X509Certificates.X509Chain? ch)
        {
            // With no chain there is no status and no root to report.
            if (ch is null) return (Array.Empty<System.Security.Cryptography.X509Certificates.X509ChainStatus>(), null);
            try
            {
                // The last element is the top of the chain as built, which Classifica uses for the
                // issuer name.
                var radice = ch.ChainElements.Count > 0
                    ? new System.Security.Cryptography.X509Certificates.X509Certificate2(
                        ch.ChainElements[^1].Certificate!)
                    : null;
                return (ch.ChainStatus.ToArray(), radice);
            }
            catch { return (Array.Empty<System.Security.Cryptography.X509Certificates.X509ChainStatus>(), null); }
        }

        private static EsitoHttps Classifica(EsitoHttps esito, System.Net.Security.SslPolicyErrors errori,
            System.Security.Cryptography.X509Certificates.X509Certificate2? cert,
            System.Security.Cryptography.X509Certificates.X509ChainStatus[] stato,
            System.Security.Cryptography.X509Certificates.X509Certificate2? radice)
        {
            // Validity dates are filled in even when the connection opened.
            if (cert is not null)
            {
                esito.ValidoDal = cert.NotBefore;
                esito.ValidoFinoAl = cert.NotAfter;
            }
            // An open connection needs no error code.
            if (esito.Aperta) return esito;

            // Il nome sbagliato conta prima di tutto il resto.
            if ((errori & System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
                esito.Errore = "nome";
            else if (cert is not null && (DateTime.Now < cert.NotBefore || DateTime.Now > cert.NotAfter))
                // Certificato fuori dal suo periodo di validità secondo
                // l'orologio locale.
                esito.Errore = "scaduto";
            else if ((errori & System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors) != 0)
            {
                // Starts as "catena" and is refined to "scaduto" below, or kept with the root's
                // name noted.
                esito.Errore = "catena";
                // Una catena fuori tempo vuol dire "scaduto"; altrimenti si
                // annota la radice, se non è di un emittente noto.
                if (Array.Exists(stato,
                        st => st.Status == System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.NotTimeValid))
                    esito.Errore = "scaduto";
                else
                {
                    // Uses the root's simple name, or the leaf's issuer name if the chain gave no
                    // root.
                    var emittente = radice?.GetNameInfo(
                        System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, true) ?? "";
                    if (emittente.Length == 0 && cert is not null)
                        emittente = cert.GetNameInfo(
                            System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, true);
                    // A root whose name matches none of the four listed issuer substrings is
                    // recorded, so an unfamiliar root in the chain is reported.
                    if (!emittente.Contains("Microsoft", System.StringComparison.OrdinalIgnoreCase)
                        && !emittente.Contains("DigiCert", System.StringComparison.OrdinalIgnoreCase)
                        && !emittente.Contains("GlobalSign", System.StringComparison.OrdinalIgnoreCase)
                        && !emittente.Contains("Baltimore", System.StringComparison.OrdinalIgnoreCase))
                        esito.EmittenteRadice = emittente;
                }
            }
            else esito.Errore = "catena";
            // Other policy errors, such as a missing certificate, also end as "catena" in the
            // final else.
            return esito;
        }

        /// <summary>
        /// Counts CAPI2 events 11 and 4107 in the Application log within the last giorni days,
        /// passing 200 as the read limit.
        /// </summary>
        public int ErroriCertificati(int giorni)
        {
            int n = 0;
            var tempo = $"TimeCreated[timediff(@SystemTime) <= {EventiPerIDottori.Ms(giorni)}]";
            // Gli eventi 11 e 4107 di CAPI2, nel periodo richiesto.
            var filtro = "*[System[Provider[@Name='Microsoft-Windows-CAPI2'] and " +
                         $"(EventID=11 or EventID=4107) and {tempo}]]";
            // Each matched event adds one; if reading fails, the count so far is returned after
            // logging.
            try { EventiPerIDottori.Leggi("Application", filtro, 200, _ => n++); }
            catch (Exception ex) { Log.Warn("dottore-connessione", "eventi CAPI2: " + ex.Message); }
            return n;
        }

        /// <summary>
        /// True if policy sets DisableRootAutoUpdate to 1, false if unset, null if the registry
        /// cannot be read.
        /// </summary>
        public bool? AggiornamentoRadiciVietato()
        {
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Policies\Microsoft\SystemCertificates\AuthRoot");
                // A missing policy key means no restriction.
                if (k is null) return false;
                // Only a DWORD equal to 1 counts; any other type or value reads as not forbidden.
                return k.GetValue("DisableRootAutoUpdate") is int v && v == 1;
            }
            catch { return null; }
        }
    }
}
