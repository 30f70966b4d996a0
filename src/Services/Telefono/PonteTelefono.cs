using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace BraleTra.Services.Telefono;

/// Il pezzo che sul PC parla col server di BraleTra, abbina i telefoni, prende i comandi e manda lo stato;
/// non conosce la finestra: chi lo usa lo pilota e disegna.
public sealed class PonteTelefono
{
    /// Ogni quanto al massimo il riassunto riparte anche se non è cambiato niente; è anche il battito più fitto ammesso.
    public const int PausaMassimaStatoS = 600;
    /// Margine tolto alla pausa massima: il riassunto riparte un poco prima, non un giro dopo.
    public const int MargineStatoS = 30;
    /// Entro quanto dura la misura per aggiornare i dati quando lo chiede il telefono.
    public const int AttesaMisuraS = 45;
    private readonly ArchivioTelefono _archivio;
    private readonly IPonteHttp _http;
    private readonly IAzioniDelPc _azioni;
    private readonly IStatoDelPc _stato;
    private readonly IIdentitaPerPonte _identita;
    /// <summary>
    /// Consecutive failed rounds; it picks the backoff step.
    /// </summary>
    private int _errori;
    private bool _statoDaMandare;
    private bool _revocheDaTelefono;
    /// L'abbinamento in corso sul PC: il PC lo apre e il telefono lo chiude confermandolo col suo codice.
    private AbbinamentoAperto? _abbinamento;
    /// Gli id delle azioni di spegnimento.
    public const string IdRiavvio = "riavvia";
    public const string IdSpegni = "spegni";
    /// Lo spegnimento/riavvio partito dal telefono è in corso: i comandi che arrivano in coda non vanno eseguiti.
    /// Volatile: il thread di fondo (il conto alla rovescia) lo accende e un giro del telefono lo legge.
    private volatile bool _spegnimentoPartito;
    /// Il telefono ha chiesto di fermare un lavoro in corso.
    public const string IdFermaLavoro = "lavoro";
    public const int IntervalloCorsoS = 3;  // non più di un avanzamento ogni tre secondi
    public const int GiroDelCampanelloS = 20;
    /// L'impronta delle cose nell'ultimo riassunto inviato (null: nessuno ancora): serve a notare che sono
    /// cambiate e a rimandarlo prima del tempo.
    private string? _improntaCoseMandata;

    /// Il riassunto riparte comunque quando è passata la pausa massima (meno il margine).
    public static bool EOraDelRiassunto(DateTime ultimo, DateTime adesso) => (adesso - ultimo).TotalSeconds >= PausaMassimaStatoS - MargineStatoS;

    private static bool EUnoSpegnimento(string id) => id == IdRiavvio || id == IdSpegni;

    internal static EsitoAzioneTelefono FermaUnLavoro(string rif)
    {
        var titolo = LavoriInCorso.Elenco.FirstOrDefault(l => l.Rif == rif)?.Titolo ?? "";
        // The title is read before the cancellation, while the job is still listed.
        if (!LavoriInCorso.AnnullaDaRif(rif))
            return new EsitoAzioneTelefono { Titolo = Testo("Niente da fermare", "Nothing to stop"), Testo = Testo("Il lavoro è già finito o non si può fermare.", "The job has already finished or can't be stopped."), Stato = "guarda" };
        return new EsitoAzioneTelefono
        {
            Titolo = Testo("Fermata chiesta", "Stop requested"),
            Testo = Testo("{0}: si ferma appena finita la parte in corso; quello che è già fatto resta fatto.", "{0}: it stops as soon as the current part is done; what is already done stays done.", titolo),
            Stato = "ok",
        };
    }

    /// Qualcosa è cambiato: chi guarda ridisegna.
    public event Action? Cambiato;

    /// Un avviso di sicurezza che riguarda il telefono: chi lo usa lo mostra da sé sul PC.
    public event Action<string, string>? AvvisoPerIlPc;
    private void AvvisaIlPc(string titolo, string testo)
    {
        // A failing display of the warning is logged and does not stop the operation.
        try { AvvisoPerIlPc?.Invoke(titolo, testo); } catch (Exception ex) { Log.Warn("telefono", "avviso sul PC: " + ex.Message); }
    }

    /// Resta aperto un giro alla volta.
    private readonly SemaphoreSlim _uno = new(1, 1);

    /// Quanto aspettare, dopo che Windows ha accettato spegnimento/riavvio, prima di concludere che è stato fermato.
    public int AttesaBloccoS { get; set; } = 120;

    /// Il conto alla rovescia (60 s): serve a chi è davanti al computer per accorgersene e per poter dire di no dal telefono.
    public int SecondiRiavvio { get; set; } = 60;

    /// <summary>
    /// Concurrent because the background countdown removes entries while a round reads the keys.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, RiavvioInAttesa> _riavvii = new(StringComparer.Ordinal);

    /// Finisce quando l'ultimo riavvio/spegnimento chiesto da un telefono è concluso (o annullato).
    /// Completo quando non c'è alcun riavvio in corso.
    internal Task UltimoRiavvio { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Unix seconds, replaceable so time can be fixed from outside.
    /// </summary>
    public Func<long> Adesso { get; set; } = () => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public string UltimoErrore { get; private set; } = "";
    public string UltimoInvioNonRiuscito { get; private set; } = "";
    private DateTime _statoRiprovaDopo = DateTime.MinValue;
    /// L'errore dell'ultimo avviso mandato ai telefoni, e quante notifiche ha mandato il server l'ultima volta
    /// (-1 se non se ne sa).
    public string UltimoErroreAvviso { get; private set; } = "";
    /// <summary>
    /// -1 also after a failed send or a reply without a count.
    /// </summary>
    public int UltimeNotifiche { get; private set; } = -1;

    public PonteTelefono(ArchivioTelefono archivio, IPonteHttp http, IAzioniDelPc azioni, IStatoDelPc stato, IIdentitaPerPonte identita)
    {
        _archivio = archivio; _http = http; _azioni = azioni; _stato = stato; _identita = identita;
    }

    /// La fotografia del telefono su disco, per chi guarda.
    public ArchivioTelefono Archivio => _archivio;

    public DatiTelefono Dati => _archivio.Leggi();

    /// Le azioni che oggi si possono chiedere dal telefono, filtrate dai permessi, con la domanda che il telefono mostra prima.
    public IReadOnlyList<AzioneTelefono> AzioniAmmesse()
    {
        var d = _archivio.Leggi();
        // Without the feature switched on, or without the ability to remember received commands,
        // no action is offered.
        if (!d.Acceso) return Array.Empty<AzioneTelefono>();
        if (!_archivio.SiRicorda) return Array.Empty<AzioneTelefono>();
        try
        {
            var ammesse = _azioni.Elenco(PermessiAzioni.Da(d)) ?? Array.Empty<AzioneTelefono>();
            var nomePc = NomeMostrato(d);
            foreach (var a in ammesse) a.Domanda = DomandaPer(a, nomePc);
            return ammesse;
        }
        catch (Exception ex) { Log.Warn("telefono", "elenco azioni: " + ex.Message); return Array.Empty<AzioneTelefono>(); }
    }

    /// La domanda del pulsante del telefono: quella della voce del catalogo con il nome del computer,
    /// diversa per il backup.
    public static string DomandaPer(AzioneTelefono a, string nomePc)
    {
        var dove = string.IsNullOrWhiteSpace(nomePc) ? Testo("questo computer", "this computer") : "\"" + nomePc.Trim() + "\"";
        // A trailing question mark is removed so that appending " on …?" does not give a double
        // one.
        var domanda = (a?.Domanda ?? "").Trim().TrimEnd('?').Trim();
        if (a?.Tipo == "backup")
            return Testo("Avviare un backup su {0}?", "Start a backup on {0}?", dove);
        if (domanda.Length > 0)
            return domanda + Testo(" su {0}?", " on {0}?", dove);
        var titolo = (a?.Titolo ?? "").Trim();
        if (titolo.Length <= 0)
            return Testo("Eseguire l'azione su {0}?", "Run the action on {0}?", dove);
        return Testo("Eseguire \"{0}\" su {1}?", "Run \"{0}\" on {1}?", titolo, dove);
    }

    private void Avvisa()
    {
        // An exception from a listener must not break the operation that is notifying.
        try { Cambiato?.Invoke(); } catch { }
    }

    /// Accende la funzione e annota quando è stato dato il consenso.
    public void Accendi()
    {
        _archivio.Modifica(d => { d.Acceso = true; d.ConsensoIl = DateTime.Now; });
        Avvisa();
    }

    /// Spegne la funzione: avvisa il server perché cancelli tutto (codice, telefoni, stati, comandi).
    /// Se non c'è rete la funzione si spegne comunque.
    public async Task<bool> SpegniECancella()
    {
        await _uno.WaitAsync().ConfigureAwait(false);
        try
        {
            var d = _archivio.Leggi();
            bool fatto = !d.Registrato;
            if (d.Registrato)
            {
                var r = await Pc("POST", "api/pc/cancella", new JsonObject(), d).ConfigureAwait(false);
                // A 401 means the server already dropped this PC, which is the result we wanted,
                // so it counts as done.
                fatto = r.Ok || r.Http == 401; // 401: il server non ci conosce più, ed è lo stesso
            }
            // The pairing session is dropped without disposing its key pair.
            _abbinamento = null;
            // Copies a fresh DatiTelefono over the stored one: every writable property goes back
            // to its default except the log and the computer name.
            _archivio.Modifica(x => Copia(new DatiTelefono { Registro = x.Registro /* il diario resta: è del PC, non del server */, NomePc = x.NomePc }, x));
            Log.Info("telefono", "funzione spenta; server " + (fatto ? "avvisato" : "non raggiunto"));
            return fatto;
        }
        finally { _uno.Release(); Avvisa(); }
    }

    private static void Copia(DatiTelefono da, DatiTelefono a)
    {
        // Only public writable properties are copied, by reflection. A new settable property on
        // DatiTelefono is therefore reset as well when the feature is switched off.
        foreach (var p in typeof(DatiTelefono).GetProperties()) if (p.CanWrite) p.SetValue(a, p.GetValue(da));
    }


    public void ImpostaRiparazioni(bool accese)
    {
        _archivio.Modifica(d => d.Riparazioni = accese);
        _statoDaMandare = true;
        Avvisa();
    }

    /// Il backup del PC avviabile dal telefono.
    public void ImpostaBackup(bool acceso)
    {
        _archivio.Modifica(d => d.Backup = acceso);
        _statoDaMandare = true;
        Avvisa();
    }

    /// I permessi della scheda, uno per uno.
    public void ImpostaPermesso(string chiave, bool acceso)
    {
        _archivio.Modifica(d =>
        {
            switch (chiave)
            {
                case "pulizia": d.Pulizia = acceso; break;
                case "cestino": d.Cestino = acceso; break;
                case "ripristino": d.Ripristino = acceso; break;
                case "aggiornamenti": d.Aggiornamenti = acceso; break;
                case "ricontrolla": d.Ricontrolla = acceso; break;
                case "riavvio": d.Riavvio = acceso; break;
                case "riparazioni": d.Riparazioni = acceso; break;
            }
        });
        Log.Info("telefono", "permesso " + chiave + ": " + (acceso ? "acceso" : "spento"));
        _statoDaMandare = true;
        Avvisa();
    }

    /// Il nome del computer come lo vede il telefono: lo mette chi sta al PC e può restare vuoto.
    public void ImpostaNome(string nome)
    {
        var pulito = Pulisci(nome, 40);
        _archivio.Modifica(d => d.NomePc = pulito);
        _statoDaMandare = true;
        Avvisa();
    }

    /// Il nome del computer, oppure quello di Windows quando non ce n'è uno.
    public string NomeMostrato(DatiTelefono d) => d.NomePc.Length > 0 ? d.NomePc : Pulisci(Environment.MachineName, 40);

    /// Porta a casa quello che ha in coda e lo fa; restituisce fra quanti secondi rifare il giro.
    public async Task<int> Giro(bool conComandi = true, bool conStato = true)
    {
        // Does not wait for the lock: if another round or a pairing step holds it, this round is
        // skipped and the caller is told to try again in 5 seconds.
        if (!await _uno.WaitAsync(0).ConfigureAwait(false)) return 5;
        try { return await GiroDentro(conComandi, conStato).ConfigureAwait(false); }
        catch (Exception ex) { Log.Warn("telefono", "giro: " + ex.Message); return Attesa(true); }
        finally { _uno.Release(); }
    }

    private async Task<int> GiroDentro(bool conComandi, bool conStato)
    {
        var d = _archivio.Leggi();
        if (!d.Acceso || d.DimenticatoDalServer) return d.GiroBaseS;
        if (!d.Registrato) return d.GiroBaseS;

        // The connection code is brought in line on the server before the doorbell is read.
        await AllineaCodice(d).ConfigureAwait(false);

        var ora = Adesso();

        // Il campanello si legge per e-tag: se non è cambiato niente il server risponde senza corpo.
        var sulla = d.EtagCampanello;
        var r = await _http.Chiama("GET", d.Campanello, null, null, sulla).ConfigureAwait(false);
        if (r.SenzaRete || r.Http >= 500) return Attesa(errore: true);
        // The server forgot this PC: rounds stop until the phone is paired again.
        if (r.Http == 404) // il ponte non conosce più questo PC
        {
            _archivio.Modifica(x =>
            {
                x.DimenticatoDalServer = true;
                x.Registro.Add(Voce("", Testo("Server", "Server"), Testo("Il server non conosce più questo computer: abbina di nuovo il telefono.", "The server no longer knows this computer: pair the phone again."), true));
            });
            Avvisa();
            return d.GiroBaseS;
        }

        var comandiInCoda = false;
        var cambiato = false;
        if (r.Http == 200 && r.J != null)
        {
            var rev = Num(r.J, "r");
            var aperto = Num(r.J, "a");
            comandiInCoda = Num(r.J, "c") > 0;
            cambiato = rev != d.RevCampanello;
            // Heartbeats at once only when the server window opens right now, that is when it was
            // not already open according to the stored value. A window that stays open does not
            // trigger a heartbeat on every round.
            var uscitaAdesso = aperto > ora && !(d.ApertoFino > ora);
            _archivio.Modifica(x =>
            {
                x.EtagCampanello = r.Etag;
                x.RevCampanello = rev;
                x.ApertoFino = aperto;
            });
            if (uscitaAdesso) await Battito().ConfigureAwait(false);
        }

        d = _archivio.Leggi();
        // The heartbeat never runs more often than PausaMassimaStatoS, even if the server asks for
        // a shorter BattitoS.
        if ((DateTime.Now - d.UltimoBattito).TotalSeconds >= Math.Max(PausaMassimaStatoS, d.BattitoS))
        {
            var r2 = await Battito().ConfigureAwait(false);
            if (r2 != null && Num(r2, "in_coda") > 0) comandiInCoda = true;
        }

        if (cambiato || _revocheDaTelefono)
        {
            _revocheDaTelefono = false;
            // Phones are checked again when the doorbell revision changes or a heartbeat reported
            // revocations.
            await ControllaTelefoni().ConfigureAwait(false);
        }
        if (comandiInCoda && conComandi) await GestisciComandi().ConfigureAwait(false);
        if (conStato) await MandaStatoSeServe(false).ConfigureAwait(false);
        _errori = 0;
        d = _archivio.Leggi();
        // A successful round always waits GiroDelCampanelloS, whatever the server rhythms say.
        return GiroDelCampanelloS;
    }

    private int Attesa(bool errore)
    {
        if (!errore) { _errori = 0; return _archivio.Leggi().GiroBaseS; }
        // The backoff index stops at the last entry: after five errors in a row every wait stays
        // at 600 s until a round succeeds and resets _errori.
        int secondi = AttesePerErrore[Math.Min(_errori, AttesePerErrore.Length - 1)];
        _errori++;
        // Jitter of ±20%: the factor runs from 0.8 to 1.2, so a 60 s step becomes anything from 48
        // to 72 s. This keeps the server from being hammered.
        return (int)(secondi * (0.8 + RandomNumberGenerator.GetInt32(0, 401) / 1000.0)); // ±20%, per non martellare il server
    }

    /// Il battito: dice che il PC c'è (e con che versione); il server risponde se ci sono comandi in coda,
    /// revoche fatte dai telefoni e i ritmi da tenere.
    private async Task<JsonObject?> Battito()
    {
        var d = _archivio.Leggi();
        var r = await Pc("POST", "api/pc/battito", new JsonObject { ["versione"] = _identita.Versione }, d).ConfigureAwait(false);
        if (!r.Ok) return null;
        _archivio.Modifica(x =>
        {
            x.UltimoBattito = DateTime.Now;
            // The flag is set inside the archive edit but belongs to this object, not to the saved
            // data. It is read by GiroDentro after the heartbeat returns.
            if (Num(r.J, "revoche_da_telefono") > 0) _revocheDaTelefono = true;
            x.ApertoFino = Num(r.J, "aperto_fino");
            LeggiRitmi(x, r.J!["ritmi"] as JsonObject);
        });
        return r.J;
    }

    /// I ritmi che il server dà a questo PC, accettati solo entro limiti ragionevoli.
    private static void LeggiRitmi(DatiTelefono x, JsonObject? ritmi)
    {
        if (ritmi == null) return;
        var base_ = (int)Num(ritmi, "giro_base_s");
        var svelto = (int)Num(ritmi, "giro_svelto_s");
        var bat = (int)Num(ritmi, "battito_s");
        // Values outside these ranges leave the previous rhythm untouched. A missing key reads as
        // 0 and so is ignored.
        if (base_ >= 60 && base_ <= 3600) x.GiroBaseS = base_;
        if (svelto >= 10 && svelto <= 300) x.GiroSveltoS = svelto;
        // A heartbeat rhythm below PausaMassimaStatoS is rejected, so it stays consistent with the
        // check in GiroDentro.
        if (bat >= PausaMassimaStatoS && bat <= 86400) x.BattitoS = bat;
    }

    // --- abbinamento ---------------------------------------------------------

    /// Fa conoscere il PC al server.
    /// true se è fatta oppure era già fatta; false se il server ha rifiutato o non è raggiungibile (UltimoErrore dice perché).
    private async Task<bool> Registra()
    {
        var attuale = _archivio.Leggi();
        if (attuale.Registrato && !attuale.DimenticatoDalServer) return true;

        var codice = await _identita.AssicuraCodice().ConfigureAwait(false);
        if (string.IsNullOrEmpty(codice))
        {
            UltimoErrore = Testo("Il server di BraleTra non risponde. Controlla la connessione e riprova.", "The BraleTra server doesn't respond. Check the connection and try again.");
            return false;
        }
        var r = await _http.Chiama("POST", "api/pc/registra", new JsonObject { ["codice"] = codice, ["versione"] = _identita.Versione }, null, null).ConfigureAwait(false);
        if (!r.Ok)
        {
            UltimoErrore = Spiega(r);
            return false;
        }
        var pc = Str(r.J, "pc"); var gettone = Str(r.J, "gettone"); var campanello = Str(r.J, "campanello");
        // The doorbell path must start with "c/"; a registration without pc, token or a path of
        // that form is rejected as a whole, and nothing is stored.
        if (pc.Length == 0 || gettone.Length == 0 || !campanello.StartsWith("c/", StringComparison.Ordinal))
        {
            UltimoErrore = Testo("Risposta del server non valida.", "Invalid server response."); return false;
        }
        _archivio.Modifica(x =>
        {
            x.Pc = pc; x.GettoneProtetto = ArchivioTelefono.ProteggiTesto(gettone); x.Campanello = campanello;
            // il campanello è nuovo: l'e-tag vecchio non è il suo
            x.EtagCampanello = ""; x.RevCampanello = 0;
            x.DimenticatoDalServer = false;
            x.CodiceSulServer = codice;
            // un PC registrato di nuovo riparte senza telefoni né chiavi
            x.Telefoni.Clear(); x.G = 0; x.DProtetta = ""; x.Seq = 0; x.ImprontaStato = ""; x.CurePerComando.Clear();
            LeggiRitmi(x, r.J!["ritmi"] as JsonObject); // i ritmi subito, non al prossimo battito
        });
        Log.Info("telefono", "PC registrato sul ponte.");
        return true;
    }

    private static string Spiega(RispostaPonte r)
    {
        if (r.SenzaRete) return Testo("Il server di BraleTra non risponde. Controlla la connessione e riprova.", "The BraleTra server doesn't respond. Check the connection and try again.");
        if (r.Http == 429) return Testo("Troppi tentativi: riprova fra qualche minuto.", "Too many attempts: try again in a few minutes.");
        if (r.Errore == "troppi_telefoni") return Testo("Questo computer ha già il numero massimo di telefoni. Scollegane uno.", "This computer already has the maximum number of phones. Disconnect one.");
        if (r.Messaggio.Length > 0) return r.Messaggio;
        return Testo("Il server ha risposto con un errore. Riprova.", "The server answered with an error. Try again.");
    }

    /// Apre un abbinamento: fa conoscere il PC se serve, fa nascere la coppia ECDH monouso e chiede al server
    /// un abbinamento aperto.
    public async Task<AbbinamentoAperto?> ApriAbbinamento()
    {
        await _uno.WaitAsync().ConfigureAwait(false);
        try
        {
            UltimoErrore = "";
            if (!_archivio.Leggi().Acceso) { UltimoErrore = Testo("La funzione è spenta.", "The feature is off."); return null; }
            // un PC dimenticato dal server va registrato da capo
            _archivio.Modifica(x => { if (x.DimenticatoDalServer) { x.Pc = ""; x.GettoneProtetto = ""; } });
            if (!await Registra().ConfigureAwait(false)) return null;
            await AllineaCodice(_archivio.Leggi()).ConfigureAwait(false);
            System.Security.Cryptography.ECDiffieHellman coppia = CriptoTelefono.NuovaCoppia();
            var pub = CriptoTelefono.ChiavePubblica(coppia);
            var r = await Pc("POST", "api/abbina/apri", new JsonObject { ["chiave_pub_pc"] = pub, ["codice_pc"] = true }, _archivio.Leggi()).ConfigureAwait(false);
            if (!r.Ok) { coppia.Dispose(); UltimoErrore = Spiega(r); return null; }
            // A previous pairing still open is replaced; its one-shot key pair is disposed first.
            _abbinamento?.Coppia?.Dispose();
            var cod = Str(r.J, "codice");
            _abbinamento = new AbbinamentoAperto
            {
                Id = Str(r.J, "abbinamento"),
                Codice = cod,
                Scade = Num(r.J, "scade"),
                Indirizzo = IndirizzoPonte.IndirizzoAbbinamento(cod, CriptoTelefono.ImprontaPc(pub)),
                Coppia = coppia,
                PubPc = pub,
            };
            return _abbinamento;
        }
        finally { _uno.Release(); Avvisa(); }
    }

    /// Controlla a che punto è l'abbinamento aperto qui, secondo il server.
    public async Task<FaseAbbinamento> ControllaAbbinamento()
    {
        var a = _abbinamento;
        if (a == null) return FaseAbbinamento.Scaduto;
        // Once the phone's key is derived, the server is no longer asked: only the person at the
        // PC can move the pairing on.
        if (a.Kp != null) return FaseAbbinamento.DaConfermare;       // il telefono ha fatto la sua parte; adesso tocca a chi sta al PC

        var d = _archivio.Leggi();
        var r = await Pc("GET", "api/abbina/stato?abbinamento=" + Uri.EscapeDataString(a.Id), null, d).ConfigureAwait(false);
        if (r.SenzaRete) return FaseAbbinamento.SenzaRete;
        // A 429 only slows the polling, so the pairing stays waiting. Any other refusal ends it.
        if (!r.Ok) return r.Http == 429 ? FaseAbbinamento.Attesa : FaseAbbinamento.Scaduto;
        switch (Str(r.J, "stato"))
        {
            case "attesa": return FaseAbbinamento.Attesa;
            case "unito": case "rivelazione":
                return FaseAbbinamento.Unito;
            case "impegnato":           // l'impegno del telefono c'è già: tocca al nonce del PC
                if (a.NPc.Length == 0)
                {
                    // The PC nonce is created once, as 16 random bytes. It is kept only if the
                    // server accepted it, otherwise the next check sends a new one.
                    var np = CriptoTelefono.B64u(RandomNumberGenerator.GetBytes(16));
                    // se non va a buon fine si riprova al prossimo controllo
                    if ((await Pc("POST", "api/abbina/nonce", new JsonObject { ["abbinamento"] = a.Id, ["n_pc"] = np }, d).ConfigureAwait(false)).Ok) a.NPc = np;
                }
                return FaseAbbinamento.Unito;
            case "da_confermare":
                break;
            default:                // chiuso, scaduto o non riconosciuto: la sessione locale non regge più
                Chiudi(); return FaseAbbinamento.Scaduto;
        }

        // L'impegno mandato dal telefono deve tornare con un calcolo fatto qui.
        var tel = Str(r.J, "tel");
        var tb = Str(r.J, "chiave_pub_tel");
        var ntel = Str(r.J, "n_tel");
        // The pairing is refused if there is no PC nonce yet, no phone nonce, or if the commitment
        // does not match one recomputed here from the phone's key, the PC key and the phone nonce.
        if (a.NPc.Length == 0 || ntel.Length == 0 || !CriptoTelefono.Uguali(Str(r.J, "impegno"), CriptoTelefono.Impegno(tb, a.PubPc, ntel)))
        {
            await RifiutaAbbinamento().ConfigureAwait(false); return FaseAbbinamento.NonValido;
        }
        try
        {
            var (kp, sas) = CriptoTelefono.DerivaAbbinamento(a.Coppia, tb, a.Id, a.PubPc, tb, a.NPc, ntel);
            var ciao = CriptoTelefono.ApriJson(kp, Busta.DaJson(r.J!["ciao"]), CriptoTelefono.Aad.Ciao(d.Pc, tel));
            // A hello envelope that does not open with the derived key rejects the pairing.
            if (ciao == null) { await RifiutaAbbinamento().ConfigureAwait(false); return FaseAbbinamento.NonValido; }
            a.Kp = kp; a.Sas = sas; a.Tel = tel; a.Etichetta = Pulisci(Str(ciao, "etichetta"), 30); a.Piattaforma = Pulisci(Str(ciao, "piattaforma"), 12);
            return FaseAbbinamento.DaConfermare;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // una busta non apribile: l'abbinamento non è affidabile, si rifiuta
            await RifiutaAbbinamento().ConfigureAwait(false); return FaseAbbinamento.NonValido;
        }
    }

    public AbbinamentoAperto? AbbinamentoInCorso => _abbinamento;

    /// Confermato il codice: consegna al telefono la chiave dei dati (che nasce adesso se non c'è ancora),
    /// chiusa con la chiave di quel solo telefono.
    public async Task<bool> ConfermaAbbinamento()
    {
        // Checked before taking the lock: without a derived phone key there is nothing to confirm.
        var a = _abbinamento; if (a?.Kp == null) return false;
        await _uno.WaitAsync().ConfigureAwait(false);
        try
        {
            var d = _archivio.Leggi();
            var chiave = ChiaveDati(d);
            if (chiave == null)
            {
                chiave = RandomNumberGenerator.GetBytes(32);
                var nuova = chiave;
                // The generation becomes at least 1, because ChiaveDati treats any G below 1 as
                // "no key".
                _archivio.Modifica(x => { x.G = Math.Max(1, x.G + 1); x.DProtetta = ArchivioTelefono.Proteggi(nuova); });
                d = _archivio.Leggi();
            }
            var busta = CriptoTelefono.Chiudi(a.Kp, chiave, CriptoTelefono.Aad.Chiave(d.Pc, a.Tel, d.G));
            var r = await Pc("POST", "api/abbina/conferma", new JsonObject { ["abbinamento"] = a.Id, ["g"] = d.G, ["chiave"] = busta.InJson() }, d).ConfigureAwait(false);
            if (!r.Ok) { UltimoErrore = Spiega(r); return false; }
            var etichetta = a.Etichetta.Length > 0 ? a.Etichetta : Testo("Telefono", "Phone");
            _archivio.Modifica(x =>
            {
                // Removes any earlier entry for the same phone, so a re-paired phone is never
                // listed twice.
                x.Telefoni.RemoveAll(t => t.Tel == a.Tel);
                x.Telefoni.Add(new TelefonoAbbinato { Tel = a.Tel, KpProtetta = ArchivioTelefono.Proteggi(a.Kp!), Etichetta = etichetta, Piattaforma = a.Piattaforma, Abbinato = DateTime.Now });
                x.Registro.Add(Voce(etichetta, Testo("Abbinamento", "Pairing"), Testo("Telefono abbinato", "Phone paired"), false));
            });
            // Chiudi zeroes Kp, so it must come after the key was stored in protected form above.
            Chiudi();
            await MandaStatoSeServe(true).ConfigureAwait(false);
            Log.Info("telefono", "telefono abbinato.");
            AvvioPerIlTelefono.Allinea(_archivio.Leggi());
            // Avviso di sicurezza sul PC e agli altri telefoni (non a quello appena abbinato).
            var nome = NomeMostrato(_archivio.Leggi());
            AvvisaIlPc(Testo("Nuovo telefono abbinato", "New phone paired"), Testo("“{0}” ora vede questo computer. Se non sei stato tu, scollegalo da Impostazioni → Telefono.", "“{0}” can now see this computer. If it wasn't you, disconnect it from Settings → Phone.", etichetta));
            // The new phone is passed as soloAltriDi: only the phones that were already paired get
            // this warning.
            await Avviso("telefono", Testo("Nuovo telefono abbinato", "New phone paired"), Testo("“{0}” ora vede {1}. Se non lo conosci, scollegalo dal computer.", "“{0}” can now see {1}. If you don't recognize it, disconnect it from the computer.", etichetta, nome), "guarda", "sicurezza", a.Tel).ConfigureAwait(false);
            return true;
        }
        finally { _uno.Release(); Avvisa(); }
    }

    /// Rifiuta un abbinamento aperto: tanto vale finirlo subito, senza aspettare che scada da solo.
    public async Task RifiutaAbbinamento()
    {
        var d = _archivio.Leggi();
        if (_abbinamento != null && d.Registrato) await Pc("POST", "api/abbina/rifiuta", new JsonObject(), d).ConfigureAwait(false);
        Chiudi(); Avvisa();
    }

    private void Chiudi()
    {
        var a = _abbinamento; _abbinamento = null;
        try { a?.Coppia?.Dispose(); } catch { }
        // The derived pairing key is wiped from memory once the session closes.
        if (a?.Kp != null) CryptographicOperations.ZeroMemory(a.Kp);
    }

    public string CodiceCollegamento => _identita.Codice;

    /// Il codice per chi sta per abbinare: se non ce n'è uno nasce adesso.
    public Task<string> PreparaCodice() => _identita.AssicuraCodice();

    /// Se il codice noto al server non è quello del PC, lo aggiorna.
    private async Task AllineaCodice(DatiTelefono d)
    {
        var codice = _identita.Codice;
        // Nothing to do without a code, or when the server already has this one.
        if (codice.Length == 0 || string.Equals(d.CodiceSulServer, codice, StringComparison.Ordinal)) return;
        var r = await Pc("POST", "api/pc/collegamento", new JsonObject { ["codice"] = codice }, d).ConfigureAwait(false);
        if (r.Ok) _archivio.Modifica(x => x.CodiceSulServer = codice);
    }

    /// Cambia il codice del PC e adegua il server; i telefoni già abbinati vengono scollegati e devono
    /// riabbinarsi col codice nuovo.
    public async Task<bool> CambiaCodice()
    {
        await _uno.WaitAsync().ConfigureAwait(false);
        try
        {
            UltimoErrore = "";
            var nuovo = await _identita.CambiaCodice().ConfigureAwait(false);
            if (nuovo.Length == 0) { UltimoErrore = Testo("Il server di BraleTra non risponde: il codice resta quello di prima. Riprova fra poco.", "The BraleTra server doesn't respond: the code stays the same. Try again shortly."); return false; }
            var d = _archivio.Leggi();
            if (d.Registrato && !d.DimenticatoDalServer)
            {
                if ((await Pc("POST", "api/pc/collegamento", new JsonObject { ["codice"] = nuovo }, d).ConfigureAwait(false)).Ok)
                    _archivio.Modifica(x => x.CodiceSulServer = nuovo);
                // Iterates over a snapshot taken before the loop. A phone whose disconnect fails
                // stays paired.
                foreach (var t in d.Telefoni.ToList())
                {
                    var r = await Pc("POST", "api/pc/scollega", new JsonObject { ["tel"] = t.Tel }, d).ConfigureAwait(false);
                    if (r.Ok || r.Http == 404)
                        _archivio.Modifica(x =>
                        {
                            x.Telefoni.RemoveAll(y => y.Tel == t.Tel);
                            x.Registro.Add(Voce(t.Etichetta, Testo("Scollegato dal computer", "Disconnected from the computer"), Testo("Codice del computer cambiato", "Computer code changed"), false));
                        });
                }
                // Uses the count from before the loop: if any phones were paired, the data key
                // changes, even when some removals failed.
                if (d.Telefoni.Count > 0) await NuovaChiaveDati().ConfigureAwait(false);
            }
            _archivio.Modifica(x => x.Registro.Add(Voce("", Testo("Codice del computer", "Computer code"), Testo("Cambiato: quello vecchio non vale più", "Changed: the old one no longer works"), false)));
            Log.Info("telefono", "codice del PC cambiato.");
            return true;
        }
        finally { _uno.Release(); Avvisa(); }
    }

    /// Scollega un telefono e cambia la chiave dei dati, perché quel telefono non legga più niente.
    public async Task<bool> Scollega(string tel)
    {
        await _uno.WaitAsync().ConfigureAwait(false);
        try
        {
            var d = _archivio.Leggi();
            var t = d.Telefoni.FirstOrDefault(x => x.Tel == tel);
            if (t == null) return false;
            var r = await Pc("POST", "api/pc/scollega", new JsonObject { ["tel"] = tel }, d).ConfigureAwait(false);
            // 404 means the server had already dropped the phone, so it is removed locally too.
            if (!r.Ok && r.Http != 404) { UltimoErrore = Spiega(r); return false; } // 404: già via
            _archivio.Modifica(x =>
            {
                x.Telefoni.RemoveAll(y => y.Tel == tel);
                x.Registro.Add(Voce(t.Etichetta, Testo("Scollegato dal computer", "Disconnected from the computer"), Testo("Non può più leggere né chiedere niente", "It can no longer read or ask anything"), false));
            });
            await NuovaChiaveDati().ConfigureAwait(false);
            return true;
        }
        finally { _uno.Release(); Avvisa(); }
    }

    private async Task ControllaTelefoni()
    {
        var d = _archivio.Leggi();
        if (d.Telefoni.Count == 0) return;
        var r = await Pc("GET", "api/pc/telefoni", null, d).ConfigureAwait(false);
        if (!r.Ok || r.J?["telefoni"] is not JsonArray arr) return;
        // Only phones the server reports as confirmed count as still present. Unconfirmed or
        // unreadable entries make a local phone count as gone.
        var sulServer = new HashSet<string>(arr.OfType<JsonObject>().Where(o => (o["confermato"] as JsonValue)?.TryGetValue<bool>(out var c) == true && c).Select(o => Str(o, "tel")), StringComparer.Ordinal);
        var spariti = d.Telefoni.Where(t => !sulServer.Contains(t.Tel)).ToList();
        // If no phone has gone, the key is not rotated.
        if (spariti.Count == 0) return;
        _archivio.Modifica(x =>
        {
            foreach (var s in spariti)
            {
                x.Telefoni.RemoveAll(t => t.Tel == s.Tel);
                x.Registro.Add(Voce(s.Etichetta, Testo("Revocato", "Revoked"), Testo("Tolto dal server (revocato da un altro telefono o scaduto)", "Removed from the server (revoked by another phone or expired)"), false));
            }
        });
        // la chiave vecchia non deve più servire ai telefoni spariti
        await NuovaChiaveDati().ConfigureAwait(false);
        AvvisaIlPc(Testo("Un telefono è stato scollegato", "A phone was disconnected"), Testo("“{0}” non vede più questo computer (scollegato da un altro telefono o scaduto). Se non sei stato tu, controlla in Impostazioni → Telefono.", "“{0}” no longer sees this computer (disconnected by another phone or expired). If it wasn't you, check Settings → Phone.", string.Join(", ", spariti.Select(s => s.Etichetta))));
        Avvisa();
    }

    /// Nuova chiave dei dati, consegnata ai telefoni ancora abbinati, poi un riassunto con la chiave nuova.
    private async Task NuovaChiaveDati()
    {
        var nuova = RandomNumberGenerator.GetBytes(32);
        var d = _archivio.Modifica(x =>
        {
            x.G = x.G + 1; x.DProtetta = ArchivioTelefono.Proteggi(nuova);
        });
        if (d.Telefoni.Count > 0)
        {
            var chiavi = new JsonObject();
            foreach (var t in d.Telefoni)
            {
                var kp = ArchivioTelefono.Svela(t.KpProtetta); if (kp == null) continue;
                // Each copy of the new key is sealed with that phone's own key, and bound to PC,
                // phone and generation. A phone whose key cannot be unprotected is skipped.
                chiavi[t.Tel] = CriptoTelefono.Chiudi(kp, nuova, CriptoTelefono.Aad.Chiave(d.Pc, t.Tel, d.G)).InJson();
            }
            await Pc("POST", "api/pc/chiavi", new JsonObject { ["g"] = d.G, ["chiavi"] = chiavi }, d).ConfigureAwait(false);
        }
        // The summary is sent at once so the remaining phones get data under the new generation.
        await MandaStatoSeServe(true).ConfigureAwait(false);
    }

    private static byte[]? ChiaveDati(DatiTelefono d)
    {
        // No generation yet, or a stored key that is not exactly 32 bytes, means there is no
        // usable data key.
        if (d.G < 1) return null;
        var c = ArchivioTelefono.Svela(d.DProtetta);
        return c is { Length: 32 } ? c : null;
    }

    /// Chiede di mandare il riassunto al prossimo giro.
    public void StatoDaMandare() => _statoDaMandare = true;

    /// Manda il riassunto cifrato se è ora, se le cose sono cambiate o se è stato chiesto (subito: sempre).
    private async Task MandaStatoSeServe(bool subito)
    {
        var d = _archivio.Leggi();
        if (!d.Acceso || !d.Registrato || d.Telefoni.Count == 0) return;
        var chiave = ChiaveDati(d);
        if (chiave == null) return;
        var ammesse = AzioniAmmesse();
        JsonObject stato;
        try { stato = _stato.Componi(NomeMostrato(d), ammesse); }
        catch (Exception ex) { UltimoInvioNonRiuscito = "stato: " + ex.Message; Log.Warn("telefono", "stato: " + ex.Message); Avvisa(); return; }
        if (stato == null) { UltimoInvioNonRiuscito = Testo("Il computer non ha ancora misurato il punteggio: il riassunto parte dopo la prima misura.", "The computer hasn't measured the score yet: the summary is sent after the first measure."); return; }
        var impronta = Impronta(stato);
        var quietaScaduta = EOraDelRiassunto(d.UltimoStato, DateTime.Now);

        var improntaCose = ImprontaDelleCose(stato);
        // On the first pass after start the fingerprint is null, so content changes cannot trigger
        // a send until a baseline exists.
        var coseCambiate = _improntaCoseMandata != null && improntaCose != _improntaCoseMandata;
        // After a refusal, only an urgent send ignores the pause chosen by PausaDopoIlRifiuto.
        if (!subito && DateTime.Now < _statoRiprovaDopo) return;
        if (!subito && !quietaScaduta && !coseCambiate && !_statoDaMandare)
        {
            // Records the baseline without sending, so later comparisons have something to compare
            // against.
            if (_improntaCoseMandata == null) _improntaCoseMandata = improntaCose;
            return;
        }
        stato["misurato"] ??= Adesso();
        // Trims the summary to stay within the server's 24,000 limit; the removed parts are
        // logged.
        var lim = ComponiStatoTelefono.NelLimite(stato, 24_000);
        if (lim.Count > 0) Log.Warn("telefono", "riassunto alleggerito per stare nel limite del server: tolti " + string.Join(", ", lim));
        // At most two attempts. The second attempt exists only for a 409 with a known last
        // sequence number.
        for (int tentativo = 0; tentativo < 2; tentativo++)
        {
            d = _archivio.Leggi();
            // The sequence number is stored only after the server accepts it, so a failed send
            // does not use it up.
            var seq = d.Seq + 1;
            var busta = CriptoTelefono.ChiudiJson(chiave, stato, CriptoTelefono.Aad.Stato(d.Pc, d.G, seq));
            var r = await Pc("POST", "api/pc/stato", new JsonObject { ["g"] = d.G, ["seq"] = seq, ["busta"] = busta.InJson() }, d).ConfigureAwait(false);
            if (r.Ok)
            {
                _archivio.Modifica(x => { x.Seq = seq; x.UltimoStato = DateTime.Now; x.ImprontaStato = impronta; });
                _statoDaMandare = false;
                _improntaCoseMandata = improntaCose;
                var aveva = UltimoInvioNonRiuscito.Length > 0; UltimoInvioNonRiuscito = "";
                if (aveva) Avvisa();
                Log.Info("telefono", RigaDellInvio(seq, stato));
                Avvisa();
                return;
            }
            if (r.Http == 409 && r.J?["ultimo_seq"] is JsonValue uv && uv.TryGetValue<long>(out var ultimo))
            { _archivio.Modifica(x => x.Seq = Math.Max(x.Seq, ultimo)); continue; } // numero già usato: ci si allinea e si riprova
            _statoRiprovaDopo = DateTime.Now + PausaDopoIlRifiuto(r.Http, r.RiprovaTraS);
            UltimoInvioNonRiuscito = Spiega(r);
            Log.Warn("telefono", $"riassunto non inviato (HTTP {r.Http}): {UltimoInvioNonRiuscito}");
            Avvisa();
            return;
        }
    }

    /// La riga del diario per ogni riassunto inviato.
    internal static string RigaDellInvio(long seq, JsonObject? stato)
    {
        var nCose = (stato?["cose"] as System.Text.Json.Nodes.JsonArray)?.Count ?? 0;
        var temp = stato?["temperatura"];
        var tempOk = temp?["cpu"] is System.Text.Json.Nodes.JsonValue;
        var tempMotivo = (string?)temp?["motivo"] ?? "";
        return "riassunto inviato (n. " + seq + "): " + nCose + " cose, temperatura " + (tempOk ? "si'" : "no" + (tempMotivo.Length > 0 ? " (" + tempMotivo + ")" : ""));
    }


    /// Quanto star zitto dopo che il server ha rifiutato il riassunto: un minuto, o quanto dice il server
    /// ma al massimo un quarto d'ora.
    public static TimeSpan PausaDopoIlRifiuto(int http, int riprovaTraS = 0)
    {
        // No hint from the server means one minute. A hint of 1200 s is cut to 900 s, that is 15
        // minutes.
        if (riprovaTraS <= 0) return TimeSpan.FromMinutes(1);
        return TimeSpan.FromSeconds(Math.Min(riprovaTraS, 900));
    }

    /// L'impronta delle schede mandate al telefono (punteggio, giudizio, cose, backup, dischi,
    /// riparazioni e lingua), senza il momento della misura.
    public static string ImprontaDelleCose(System.Text.Json.Nodes.JsonObject stato)
    {
        var senza = new System.Text.Json.Nodes.JsonObject();
        // Fixed keys in a fixed order, so the same content always gives the same hash. Missing
        // keys are simply left out.
        foreach (var k in new[] { "punteggio", "giudizio", "cose", "backup", "dischi", "riparazioni", "lingua" })
            if (stato?[k] != null) senza[k] = stato[k]!.DeepClone();
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(senza.ToJsonString())));
    }

    /// L'impronta del riassunto intero; il momento della misura (che si sposta a ogni misura) non conta.
    public static string Impronta(System.Text.Json.Nodes.JsonObject stato)
    {
        var senza = (System.Text.Json.Nodes.JsonObject)stato.DeepClone();
        // A clone is made so that the summary about to be sent keeps its "misurato".
        senza.Remove("misurato");
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(senza.ToJsonString())));
    }


    // --- comandi e risposte --------------------------------------------------

    public async Task GestisciComandi()
    {
        // Once Windows has accepted a shutdown, queued commands are no longer fetched.
        if (_spegnimentoPartito) return;                 // il computer si sta già chiudendo
        var d = _archivio.Leggi();
        var r = await Pc("GET", "api/pc/comandi", null, d).ConfigureAwait(false);
        if (!r.Ok || r.J?["comandi"] is not JsonArray arr) return;
        var eseguitoQualcosa = false;

        // At most ten commands per round; the rest wait for the next round.
        foreach (var c in arr.OfType<JsonObject>().Take(10))
        {
            d = _archivio.Leggi();
            var ora = Adesso();
            var ammesse = AzioniAmmesse();
            var telIds = new HashSet<string>(d.CidVisti.Keys, StringComparer.Ordinal);
            // References that a cancel command may point to: repairs that can be undone,
            // countdowns in progress, jobs that can be stopped.
            var aperti = d.CurePerComando.Keys.Concat(_riavvii.Keys).Concat(LavoriInCorso.RifAnnullabili).ToList();
            var dec = ControlloComandi.Valuta(c, d.Pc, d.Telefoni, t => ArchivioTelefono.Svela(t.KpProtetta), telIds, ammesse, aperti, ora);
            if (dec.Cosa == CosaFare.Ignora) { Log.Warn("telefono", "comando ignorato: " + dec.Motivo); continue; }
            Log.Info("telefono", "comando ricevuto: " + dec.Tipo + (dec.Id.Length > 0 ? " " + dec.Id : ""));
            // The command id is recorded before anything runs, so a repeat of the same command is
            // recognised even if execution fails halfway.
            _archivio.Modifica(x => { ArchivioTelefono.PotaCid(x, ora); if (dec.Cid.Length > 0) x.CidVisti[dec.Cid] = ora; });

            // Senza memoria dei comandi ricevuti non si esegue niente: un comando potrebbe ripetersi.
            if (dec.Cosa == CosaFare.Esegui && !_archivio.SiRicorda)
            {
                dec.Cosa = CosaFare.Rifiuta; dec.Motivo = Testo("questo computer non riesce a ricordare i comandi ricevuti: per sicurezza non esegue niente", "this computer can't remember the commands it received: for safety it runs nothing");
            }

            var etichetta = dec.Telefono?.Etichetta ?? "";
            var nomeAzione = NomeAzione(dec, ammesse);

            if (dec.Cosa == CosaFare.Rifiuta)
            {
                var esito = new EsitoAzioneTelefono { Titolo = Testo("Il computer non la permette", "The computer doesn't allow it"), Testo = Maiuscola(dec.Motivo) + ".", Stato = "guarda" }.InJson();
                // The refusal text is encrypted only when the command's envelope could be opened,
                // because only then is there a phone key to seal it with.
                await Esito(d, dec, "rifiutato", dec.BustaAperta ? esito : null).ConfigureAwait(false);
                _archivio.Modifica(x => x.Registro.Add(Voce(etichetta, nomeAzione, Testo("Rifiutato: ", "Refused: ") + dec.Motivo, true)));
                Avvisa();
                continue;
            }

            // The phone learns the command was taken before any slow work starts.
            await Esito(d, dec, "preso", null).ConfigureAwait(false);

            // Lo spegnimento e il riavvio non bloccano il giro: il conto alla rovescia gira in un thread di fondo.
            if (dec.Tipo == "azione" && EUnoSpegnimento(dec.Id))
            {
                // Shutdown and restart return at once. Their outcome is reported from the
                // background task.
                await AvviaRiavvio(d, dec, etichetta, nomeAzione).ConfigureAwait(false);
                continue;
            }

            var catena = Task.CompletedTask;
            var ultimoCorso = DateTime.MinValue;
            var chiaveCorso = new object();
            EsitoAzioneTelefono esitoAz;
            try
            {
                if (dec.Tipo == "aggiorna")
                {
                    var ok = await SaluteCorrente.RimisuraAdesso(TimeSpan.FromSeconds(AttesaMisuraS)).ConfigureAwait(false);
                    esitoAz = ok
                        ? new EsitoAzioneTelefono { Titolo = Testo("Dati aggiornati", "Data updated"), Testo = Testo("Il computer ha rifatto la misura e mandato lo stato.", "The computer measured again and sent the status."), Stato = "ok" }
                        : new EsitoAzioneTelefono { Titolo = Testo("Dati inviati", "Data sent"), Testo = Testo("Il computer ha mandato l'ultima misura: una nuova non era pronta.", "The computer sent the latest measure: a new one wasn't ready."), Stato = "ok" };
                }
                else if (dec.Tipo == "annulla" && EUnoSpegnimento(dec.Id)) esitoAz = AnnullaRiavvio(dec.Rif, dec.Id == IdSpegni);
                else if (dec.Tipo == "annulla" && dec.Id == IdFermaLavoro) esitoAz = FermaUnLavoro(dec.Rif);
                else if (dec.Tipo == "annulla")
                {
                    // Only repairs recorded under that reference can be undone.
                    esitoAz = d.CurePerComando.TryGetValue(dec.Rif, out var cura)
                        ? await _azioni.Annulla(dec.Id, cura).ConfigureAwait(false)
                        : new EsitoAzioneTelefono { Titolo = Testo("Niente da annullare", "Nothing to undo"), Testo = Testo("Quello che indichi non è una riparazione da rimettere com'era.", "What you point to isn't a repair that can be reverted."), Stato = "guarda" };
                }
                else
                {
                    // L'avanzamento va al telefono mentre l'azione gira.
                    esitoAz = await _azioni.Esegui(dec.Id == "ricontrolla.area" ? dec.Id + ":" + dec.Area : dec.Id,
                        (percento, frase) =>
                        {
                            // Progress callbacks may come from other threads. The lock protects
                            // the time stamp and the chain. Updates closer than IntervalloCorsoS
                            // to the previous one are dropped, not delayed.
                            lock (chiaveCorso)
                            {
                                if ((DateTime.UtcNow - ultimoCorso).TotalSeconds < IntervalloCorsoS) return;
                                ultimoCorso = DateTime.UtcNow;
                                var corso = new JsonObject { ["avanz"] = Math.Clamp(percento, 0, 100), ["testo"] = EsitoAzioneTelefono.Taglia(frase ?? "", 160) };
                                // gli avanzamenti partono uno dopo l'altro, nell'ordine
                                catena = catena.ContinueWith(_ => Esito(d, dec, "corso", corso), TaskScheduler.Default).Unwrap();
                            }
                        }).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                Log.Warn("telefono", "esecuzione " + dec.Id + ": " + ex.Message);
                esitoAz = new EsitoAzioneTelefono { Titolo = Testo("Non riuscita", "Not successful"), Testo = Testo("Sul computer qualcosa non è andato.", "Something went wrong on the computer."), Stato = "sistema" };
            }
            // An action that returns no result counts as failed.
            esitoAz ??= new EsitoAzioneTelefono { Titolo = Testo("Non riuscita", "Not successful"), Stato = "sistema" };
            // The final outcome is sent only after the last progress update, so it cannot be
            // overtaken by a late "corso".
            try { await catena.ConfigureAwait(false); } catch { }   // si attende anche l'ultimo avanzamento
            // Solo un'azione con una cura da rimettere com'era si può annullare.
            var annullabile = dec.Tipo == "azione" && esitoAz.Annullabile && esitoAz.RifCura.Length > 0;
            esitoAz.Annullabile = annullabile;
            var fase = dec.Tipo == "annulla" && esitoAz.Riuscita ? "annullato" : (esitoAz.Riuscita ? "fatto" : "errore");
            await Esito(d, dec, fase, esitoAz.InJson()).ConfigureAwait(false);
            if (dec.Tipo == "azione" && esitoAz.Riuscita) BraleTra.Services.Traguardi.Traguardi.AzioneDalTelefono();
            _archivio.Modifica(x =>
            {
                // The repair is stored under this command's id: a later cancel refers to it by
                // that id as Rif.
                if (annullabile) x.CurePerComando[dec.Cid] = esitoAz.RifCura;
                if (dec.Tipo == "annulla" && esitoAz.Riuscita) x.CurePerComando.Remove(dec.Rif);
                x.Registro.Add(Voce(etichetta, nomeAzione, esitoAz.Titolo + (esitoAz.Testo.Length > 0 ? ": " + EsitoAzioneTelefono.Taglia(esitoAz.Testo, 160) : ""), false));
            });
            eseguitoQualcosa = true;
            Avvisa();
        }

        // After any executed command the summary goes out at once, regardless of its timers.
        if (eseguitoQualcosa) await MandaStatoSeServe(true).ConfigureAwait(false);
    }

    /// Riavvio/spegnimento chiesto dal telefono: parte il conto alla rovescia annullabile, poi si chiede a Windows
    /// e l'esito va al telefono. Il thread di fondo non tiene il giro.
    private async Task AvviaRiavvio(DatiTelefono d, Decisione dec, string etichetta, string nomeAzione)
    {
        var spegni = dec.Id == IdSpegni;
        var nome = spegni ? Testo("Spegnimento", "Shutdown") : Testo("Riavvio", "Restart");
        var attesa = new RiavvioInAttesa();
        // Registered before the countdown starts, so a cancel arriving during it can find it.
        _riavvii[dec.Cid] = attesa;
        Log.Info("telefono", (spegni ? "spegnimento" : "riavvio") + " chiesto dal telefono: conto alla rovescia di " + SecondiRiavvio + " s");
        await Esito(d, dec, "corso", new JsonObject
        {
            ["avanz"] = 0,
            ["alle"] = Adesso() + SecondiRiavvio,
            ["fra_s"] = SecondiRiavvio,
            ["testo"] = Testo("{0} tra {1} secondi", "{0} in {1} seconds", nome, SecondiRiavvio),
            ["annullabile"] = true,
        }).ConfigureAwait(false);
        _archivio.Modifica(x => x.Registro.Add(Voce(etichetta, nomeAzione, Testo("Conto alla rovescia partito ({0} s)", "Countdown started ({0} s)", SecondiRiavvio), false)));
        Avvisa();
        UltimoRiavvio = Task.Run(async () =>
        {
            var via = false;
            try { via = await _azioni.ContoAllaRovescia(SecondiRiavvio, attesa.Annulla.Token, spegni).ConfigureAwait(false); }
            catch (Exception ex) { Log.Warn("telefono", "conto alla rovescia: " + ex.Message); }
            _riavvii.TryRemove(dec.Cid, out _);

            // Proceeds only if the countdown finished and no one cancelled. An exception in the
            // countdown counts as not finished.
            if (via && !attesa.Annulla.IsCancellationRequested)
            {
                string errore;
                try { errore = (spegni ? _azioni.Spegni() : _azioni.Riavvia()) ?? ""; }
                catch (Exception ex) { errore = "[sconosciuto] " + ex.Message; }

                if (errore.Length > 0)
                {
                    var (codice, frase) = CodiceDelMotivo(errore);
                    Log.Warn("telefono", (spegni ? "spegnimento" : "riavvio") + " non partito: " + errore);
                    var esito = new EsitoAzioneTelefono { Titolo = Testo("{0} non partito", "{0} didn't start", nome), Testo = frase, Stato = "sistema" }.InJson();
                    esito["motivo"] = codice;
                    await Esito(d, dec, "errore", esito).ConfigureAwait(false);
                    _archivio.Modifica(x => x.Registro.Add(Voce(etichetta, nomeAzione, Testo("{0} non partito: ", "{0} didn't start: ", nome) + frase, true)));
                }
                else
                {
                    // Set before the reply, so commands arriving from now on are not run.
                    _spegnimentoPartito = true;
                    await Esito(d, dec, "fatto", new EsitoAzioneTelefono { Titolo = Testo("{0} partito", "{0} started", nome), Testo = Testo("Windows sta chiudendo i programmi.", "Windows is closing the programs."), Stato = "ok" }.InJson()).ConfigureAwait(false);
                    _archivio.Modifica(x => x.Registro.Add(Voce(etichetta, nomeAzione, Testo("{0} partito", "{0} started", nome), false)));
                    Log.Info("telefono", (spegni ? "spegnimento" : "riavvio") + " dal telefono: Windows ha accettato");
                    // If Windows really closes, the app ends during this wait. Surviving it means
                    // the shutdown was stopped.
                    await Task.Delay(TimeSpan.FromSeconds(AttesaBloccoS)).ConfigureAwait(false);
                    // The app or the Windows session is already closing, so there is nothing to
                    // report.
                    if (SpegnimentoApp.InCorso || SpegnimentoApp.SessioneCheFinisce) return;

                    // Windows aveva accettato ma il computer è ancora qui: qualcuno o qualcosa l'ha fermato.
                    var frase = spegni
                        ? Testo("Lo spegnimento non è avvenuto: è stato fermato sul computer, da un programma con lavoro non salvato o da chi era al computer.", "The shutdown didn't happen: it was stopped on the computer, by a program with unsaved work or by whoever was at the computer.")
                        : Testo("Il riavvio non è avvenuto: è stato fermato sul computer, da un programma con lavoro non salvato o da chi era al computer.", "The restart didn't happen: it was stopped on the computer, by a program with unsaved work or by whoever was at the computer.");
                    SpegnimentoFermato.Segna(dec.Id, dec.Cid, "programmi", frase, Adesso());
                    _archivio.Modifica(x => x.Registro.Add(Voce(etichetta, nomeAzione, frase, true)));
                    Log.Warn("telefono", (spegni ? "spegnimento" : "riavvio") + " accettato da Windows ma non avvenuto dopo " + AttesaBloccoS + " s");
                    // The computer is still here, so commands are accepted again.
                    _spegnimentoPartito = false;
                    try { await MandaStatoSeServe(true).ConfigureAwait(false); }
                    catch (Exception ex) { Log.Warn("telefono", "stato dopo lo spegnimento fermato: " + ex.Message); }
                }
            }
            else
            {
                var chi = attesa.DalTelefono ? Testo("Annullato dal telefono.", "Canceled from the phone.") : Testo("Annullato sul computer.", "Canceled on the computer.");
                await Esito(d, dec, "annullato", new EsitoAzioneTelefono { Titolo = Testo("{0} annullato", "{0} canceled", nome), Testo = chi, Stato = "ok" }.InJson()).ConfigureAwait(false);
                _archivio.Modifica(x => x.Registro.Add(Voce(etichetta, nomeAzione, Testo("{0} annullato: ", "{0} canceled: ", nome) + chi, false)));
                Log.Info("telefono", (spegni ? "spegnimento" : "riavvio") + " dal telefono annullato " + (attesa.DalTelefono ? "dal telefono" : "sul PC"));
            }
            Avvisa();
        });
    }

    /// Divide un motivo «[codice] frase» nelle sue due parti; senza codice: «sconosciuto».
    internal static (string Codice, string Frase) CodiceDelMotivo(string motivo)
    {
        motivo = (motivo ?? "").Trim();
        if (motivo.StartsWith("[", StringComparison.Ordinal))
        {
            var fine = motivo.IndexOf(']');
            // The code must not be empty. "[abc] x" gives ("abc", "x"), while "[] x" and a text
            // without "]" give "sconosciuto" with the whole text.
            if (fine > 1) return (motivo.Substring(1, fine - 1), motivo.Substring(fine + 1).Trim());
        }
        return ("sconosciuto", motivo);
    }

    private EsitoAzioneTelefono AnnullaRiavvio(string rif, bool spegni = false)
    {
        // A missing entry means the countdown already ended: the task removes it as soon as the
        // countdown returns.
        if (!_riavvii.TryGetValue(rif ?? "", out var attesa))
            return new EsitoAzioneTelefono
            {
                Titolo = Testo("Troppo tardi", "Too late"),
                Testo = spegni
                    ? Testo("Lo spegnimento era già partito o già annullato.", "The shutdown had already started or was already canceled.")
                    : Testo("Il riavvio era già partito o già annullato.", "The restart had already started or was already canceled."),
                Stato = "guarda",
            };
        // Marked before cancelling, so the background task reports that the phone cancelled it.
        attesa.DalTelefono = true;
        attesa.Annulla.Cancel();
        if (!spegni)
            return new EsitoAzioneTelefono { Titolo = Testo("Riavvio annullato", "Restart canceled"), Testo = Testo("Il computer non si riavvia.", "The computer doesn't restart."), Stato = "ok" };
        return new EsitoAzioneTelefono { Titolo = Testo("Spegnimento annullato", "Shutdown canceled"), Testo = Testo("Il computer non si spegne.", "The computer doesn't shut down."), Stato = "ok" };
    }

    private static string NomeAzione(Decisione dec, IReadOnlyList<AzioneTelefono> ammesse)
    {
        if (dec.Tipo == "aggiorna") return Testo("Chiedi dati freschi", "Ask for fresh data");
        var titolo = ammesse.FirstOrDefault(a => a.Id == dec.Id)?.Titolo ?? "";
        if (dec.Tipo == "annulla") return Testo("Annulla: ", "Undo: ") + (titolo.Length > 0 ? titolo : Pulisci(dec.Id, 40));
        if (titolo.Length > 0) return titolo;
        if (dec.Id.Length <= 0) return Testo("Comando", "Command");
        return Pulisci(dec.Id, 40);
    }

    /// Manda al server la fase di un comando (con l'esito cifrato per il telefono che l'ha chiesto); due tentativi.
    private async Task Esito(DatiTelefono d, Decisione dec, string fase, JsonObject? esito)
    {
        var corpo = new JsonObject { ["cid"] = dec.Cid, ["fase"] = fase };
        if (esito != null && dec.Kp != null)
            corpo["busta"] = CriptoTelefono.ChiudiJson(dec.Kp, esito, CriptoTelefono.Aad.Esito(d.Pc, dec.Telefono!.Tel, dec.Cid, fase)).InJson();
        for (int tentativo = 0; tentativo < 2; tentativo++)
        {
            // A fresh clone for every attempt, because a JSON node can belong to only one parent.
            var r = await Pc("POST", "api/pc/esito", (JsonObject)corpo.DeepClone(), d).ConfigureAwait(false);
            if (r.Ok) { Log.Info("telefono", "comando " + fase); return; }
            Log.Warn("telefono", "esito \"" + fase + "\" non consegnato (HTTP " + r.Http + (r.Errore.Length > 0 ? ", " + r.Errore : "") + ")" + (tentativo == 0 ? ": riprovo" : ""));
        }
    }

    public bool PuoAvvisare
    {
        get
        {
            var d = _archivio.Leggi();
            return d.Acceso && d.Registrato && !d.DimenticatoDalServer && d.Telefoni.Count > 0;
        }
    }

    /// Manda un avviso cifrato a ogni telefono abbinato (tranne soloAltriDi, se dato).
    public async Task<bool> Avviso(string tag, string titolo, string testo, string stato, string area, string? soloAltriDi = null)
    {
        var d = _archivio.Leggi();
        // PuoAvvisare reads the archive again; d above is the copy used for the envelopes.
        if (!PuoAvvisare) return false;
        var aid = CriptoTelefono.NuovoId();
        var contenuto = new JsonObject
        {
            ["titolo"] = EsitoAzioneTelefono.Taglia(titolo, 100),
            ["testo"] = EsitoAzioneTelefono.Taglia(testo, 400),
            ["stato"] = stato,
            ["area"] = area,
            ["pc_nome"] = NomeMostrato(d),
            ["quando"] = Adesso(),
        };
        var buste = new JsonObject();
        foreach (var t in d.Telefoni)
        {
            if (t.Tel == soloAltriDi) continue;
            var kp = ArchivioTelefono.Svela(t.KpProtetta); if (kp == null) continue;
            buste[t.Tel] = CriptoTelefono.ChiudiJson(kp, contenuto, CriptoTelefono.Aad.Avviso(d.Pc, t.Tel, aid)).InJson();
        }
        // No phone could receive a sealed copy, so nothing is sent.
        if (buste.Count == 0) return false;
        // Keeps only lowercase letters, digits and '-', up to 24 characters. For example "Nuovo
        // Telefono!" becomes "nuovotelefono"; an empty result falls back to "avviso".
        var tagPulito = new string((tag ?? "avviso").ToLowerInvariant().Where(ch => ch is >= 'a' and <= 'z' or >= '0' and <= '9' or '-').Take(24).ToArray());
        var r = await Pc("POST", "api/pc/avviso", new JsonObject { ["aid"] = aid, ["tag"] = tagPulito.Length > 0 ? tagPulito : "avviso", ["buste"] = buste }, d).ConfigureAwait(false);
        UltimeNotifiche = r.Ok && r.J?["notifiche"] is JsonValue nv && nv.TryGetValue<int>(out var n) ? n : -1;
        Log.Info("telefono", "avviso " + (r.Ok ? "inviato" : "non inviato (HTTP " + r.Http + ")") + ": tag " + tagPulito + ", area " + area + ", stato " + stato + ", id " + aid + (UltimeNotifiche >= 0 ? ", notifiche mandate dal server " + UltimeNotifiche : ""));
        UltimoErroreAvviso = r.Ok ? "" : Spiega(r);
        return r.Ok;
    }

    /// Una chiamata del PC al server col suo gettone; un 401 vuol dire che il server non lo conosce più.
    private async Task<RispostaPonte> Pc(string metodo, string percorso, JsonObject? corpo, DatiTelefono d)
    {
        var gettone = ArchivioTelefono.SvelaTesto(d.GettoneProtetto);
        var r = await _http.Chiama(metodo, percorso, corpo, gettone, null).ConfigureAwait(false);
        // Any 401, except on the delete call, marks the PC as forgotten by the server. Rounds then
        // stop until it is paired again.
        if (r.Http == 401 && d.Registrato && percorso != "api/pc/cancella")
            _archivio.Modifica(x => x.DimenticatoDalServer = true);
        return r;
    }

    private static VoceRegistroTelefono Voce(string telefono, string azione, string esito, bool rifiutato) =>
        new VoceRegistroTelefono { Quando = DateTime.Now, Telefono = telefono ?? "", Azione = azione ?? "", Esito = esito ?? "", Rifiutato = rifiutato };

    private static string Testo(string it, string en) => BraleTra.Helpers.Loc.T(it, en);

    private static string Testo(string it, string en, params object[] valori) => BraleTra.Helpers.Loc.T(it, en, valori);

    private static string Maiuscola(string s)
    {
        if (string.IsNullOrEmpty(s)) return s;
        return char.ToUpper(s[0]) + s.Substring(1);
    }

    /// Tiene solo lettere, cifre e pochi segni, al massimo max caratteri.
    public static string Pulisci(string s, int max)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder();
        foreach (var ch in s.Trim())
        {
            // The limit counts kept characters, not input characters. The final Trim can make the
            // result shorter still.
            if (sb.Length >= max) break;
            if (char.IsLetterOrDigit(ch) || ch == ' ' || ch == '-' || ch == '_' || ch == '.' || ch == '\'' || ch == '(' || ch == ')') sb.Append(ch);
        }
        return sb.ToString().Trim();
    }

    private static string Str(JsonObject? o, string k)
    {
        try
        {
            // A value that is not a string, or a missing key, gives "" instead of an exception.
            return o?[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s ?? "" : "";
        }
        catch { return ""; }
    }

    private static long Num(JsonObject? o, string k) => ControlloComandi.Numero(o, k);

    /// <summary>
    /// Successive backoff steps in seconds, before jitter.
    /// </summary>
    private static readonly int[] AttesePerErrore = { 30, 60, 120, 300, 600 };

    private sealed class RiavvioInAttesa
    {
        public bool DalTelefono { get; set; }
        public CancellationTokenSource Annulla { get; } = new();
    }
}
