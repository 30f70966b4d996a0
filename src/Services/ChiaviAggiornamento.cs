using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BraleTra.Services
{
    /// <summary>
    /// Le chiavi di aggiornamento: la catena di rotazioni della chiave con cui si firmano gli
    /// aggiornamenti.
    ///
    /// La chiave pubblica sta incorporata in ogni copia del programma e non cambia piu`.
    /// Una rotazione permette di passare a una chiave nuova senza perdere la possibilita`
    /// di verificare gli aggiornamenti: la chiave nuova arriva firmata con quella di cui ci
    /// si fidava finora, e da quel momento si accettano le firme fatte con lei.
    ///
    /// Com'e' fatta la rotazione: serie (numero progressivo), la chiave pubblica nuova,
    /// la data, e la firma della rotazione stessa, fatta dalla chiave di cui si fidava chi
    /// la riceve. Puo` dire anche <c>RitiraLaPrecedente</c>: allora la chiave incorporata
    /// non e` piu` tra quelle fidate, se la catena ne offre altre.
    /// </summary>
    public static class ChiaviAggiornamento
    {
        // La catena letta dal disco, tenuta in memoria fino a Dimentica.
        static System.Collections.Generic.List<Rotazione>? _memoria;
        /// <summary>
        /// Guards the cached chain in Lette, Accetta, Dimentica and SvuotaPerLeProve, so reading,
        /// checking and writing a rotation never interleave.
        /// </summary>
        static readonly object _serratura = new();

        static string Percorso => Path.Combine(Helpers.PortablePaths.DataDir, "chiavi-aggiornamento.json");

        /// <summary>
        /// Serie must rise strictly along the chain; the first accepted rotation needs Serie of at
        /// least 1, because the check starts from 0.
        /// </summary>
        public sealed class Rotazione
        {
            public int Serie { get; set; }
            public string ChiavePubblica { get; set; } = "";
            public string Data { get; set; } = "";
            // Ritira la chiave precedente. Il campo e' sotto la firma, e va verificato con
            // gli altri.
            public bool RitiraLaPrecedente { get; set; }
            // La rotazione e` firmata dalla chiave di cui ci si fidava finora.
            public string Firma { get; set; } = "";

            // Cio` che si firma di lei. Include l'intenzione di ritirare la precedente: se la
            // firma coprisse solo data e chiave, chi l'avesse colta potrebbe cambiarle il
            // significato, e far credere a qualcuno che si ritira una chiave viva.
            public string Canonico() =>
                Serie.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n"
                + (ChiavePubblica ?? "").Trim() + "\n"
                + (Data ?? "").Trim() + "\n"
                + (RitiraLaPrecedente ? "1" : "0");
        }

        /// <summary>
        /// Le chiavi di cui ci si puo` fidare, dalla piu` recente della catena alla piu`
        /// vecchia, seguite dalla chiave incorporata.
        /// </summary>
        public static IReadOnlyList<string> Fidate(string chiaveIncorporata)
        {
            // The result always ends up with at least one key: on any failure it falls back to the
            // embedded key alone.
            var cat = new List<string>();
            try
            {
                var c = CatenaVerificata(chiaveIncorporata);
                // Walked backwards so the newest key comes first; blank keys are skipped and add
                // nothing.
                for (int k = c.Count - 1; k >= 0; k--)
                {
                    if (!string.IsNullOrWhiteSpace(c[k].ChiavePubblica))
                        cat.Add(c[k].ChiavePubblica);
                }
                // La chiave incorporata resta in coda, a meno che la prima rotazione l'abbia
                // ritirata; anche allora resta, se la catena non offre nessun'altra chiave.
                if (c.Count > 0 && c[0].RitiraLaPrecedente)
                {
                    // Withdrawal is honoured only on the first rotation, the one signed by the
                    // embedded key, and never leaves the list empty.
                    if (cat.Count == 0) cat.Add(chiaveIncorporata);
                }
                else
                {
                    cat.Add(chiaveIncorporata);
                }
            }
            catch
            {
                // A partial list is dropped so that an error never yields a trust list missing the
                // embedded key.
                cat.Clear();
                cat.Add(chiaveIncorporata);
            }
            return cat;
        }

        /// <summary>
        /// La catena di rotazioni verificate: ognuna firmata dalla chiave di cui ci si
        /// fidava fino a quel momento. Una rotazione fuori serie o con la firma sbagliata
        /// spezza la catena da li' in poi.
        /// </summary>
        public static List<Rotazione> CatenaVerificata(string chiaveIncorporata)
        {
            // Each rotation is checked against the key trusted just before it, starting from the
            // embedded one: the first bad link ends the chain and later rotations are ignored even
            // if they are well signed.
            var catena = new List<Rotazione>();
            var fidata = chiaveIncorporata;
            foreach (var r in Lette())
            {
                // A null entry or one with no public key stops the chain rather than being
                // skipped, so nothing after it can gain trust.
                if (r == null || string.IsNullOrWhiteSpace(r.ChiavePubblica)) break;
                // Una rotazione senza firma non garantisce nulla: si ferma la catena li'.
                if (string.IsNullOrWhiteSpace(r.Firma)) break;
                // Example: with links of series 1 and 3, the next needs series 4 or higher; gaps
                // are allowed, repeats and steps back are not.
                int prec = catena.Count > 0 ? catena[^1].Serie : 0;
                if (r.Serie <= prec) break;
                if (!FirmaValida(r, fidata)) break;
                catena.Add(r);
                // From here on only the new key can sign the next rotation.
                fidata = r.ChiavePubblica;
            }
            return catena;
        }

        /// <summary>
        /// The signature covers Canonico() as UTF-8, checked as RSA PKCS#1 v1.5 with SHA-256; bad
        /// Base64, a bad PEM or any other error counts as an invalid signature.
        /// </summary>
        static bool FirmaValida(Rotazione r, string chiavePem)
        {
            try
            {
                var firma = Convert.FromBase64String(r.Firma);
                var dati = Encoding.UTF8.GetBytes(r.Canonico());
                using var rsa = RSA.Create();
                rsa.ImportFromPem(chiavePem.ToCharArray());
                return rsa.VerifyData(dati, firma, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Accetta e conserva una rotazione ricevuta, se e` firmata dalla chiave di cui ci si
        /// fidava finora. Restituisce se e` stata accettata.
        /// </summary>
        public static bool Accetta(Rotazione nuova, string chiaveIncorporata)
        {
            if (nuova == null) return false;
            try
            {
                // The check and the write happen under the same lock, so two rotations with the
                // same series cannot both be accepted.
                lock (_serratura)
                {
                    // The check runs against the verified chain, not the raw file, so a broken
                    // tail on disk is dropped when the file is rewritten.
                    var c = CatenaVerificata(chiaveIncorporata);
                    int prec = c.Count > 0 ? c[^1].Serie : 0;
                    if (nuova.Serie <= prec) return false;
                    string fidata = c.Count > 0 ? c[^1].ChiavePubblica : chiaveIncorporata;
                    if (!FirmaValida(nuova, fidata))
                    {
                        Log.Warn("chiavi", $"rotazione rifiutata: la firma non e' di una chiave di cui ci si fida (serie {nuova.Serie}).");
                        return false;
                    }
                    // Una chiave nuova illeggibile o troppo corta non si accetta.
                    if (!ChiaveLeggibile(nuova.ChiavePubblica))
                    {
                        Log.Warn("chiavi", $"rotazione rifiutata: la chiave nuova non e' leggibile (serie {nuova.Serie}).");
                        return false;
                    }
                    c.Add(nuova);
                    Scrivi(c);
                    // The cache is replaced only after the write succeeds; if Scrivi throws,
                    // memory and disk keep the old chain.
                    _memoria = c;
                    Log.Info("chiavi", $"rotazione accettata: chiave nuova serie {nuova.Serie}"
                        + (nuova.RitiraLaPrecedente ? ", la precedente e' ritirata." : "."));
                    return true;
                }
            }
            catch (Exception ex)
            {
                PerchePocheVolte.Segna("chiavi", "rotazione non conservata", ex);
                return false;
            }
        }

        /// <summary>
        /// True only for a PEM that RSA can import with a key of at least 2048 bits; empty, blank
        /// or unreadable input gives false.
        /// </summary>
        public static bool ChiaveLeggibile(string pem)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(pem)) return false;
                using var rsa = RSA.Create();
                rsa.ImportFromPem(pem.ToCharArray());
                // Chiavi RSA piu` corte di 2048 bit non si accettano.
                return rsa.KeySize >= 2048;
            }
            catch { return false; }
        }

        static List<Rotazione> Lette()
        {
            lock (_serratura)
            {
                // The cache is returned as is; callers must not change it, since it is the same
                // list that later checks read.
                if (_memoria != null) return _memoria;
                try
                {
                    if (!File.Exists(Percorso))
                    {
                        _memoria = new List<Rotazione>();
                        return _memoria;
                    }
                    _memoria = JsonSerializer.Deserialize<List<Rotazione>>(File.ReadAllText(Percorso))
                               ?? new List<Rotazione>();
                }
                catch (Exception ex)
                {
                    // An unreadable file counts as an empty chain, so only the embedded key is
                    // trusted until it is forgotten or rewritten.
                    PerchePocheVolte.Segna("chiavi", "archivio delle rotazioni illeggibile", ex);
                    _memoria = new List<Rotazione>();
                }
                return _memoria;
            }
        }

        static void Scrivi(List<Rotazione> catena)
        {
            var json = JsonSerializer.Serialize(catena, new JsonSerializerOptions { WriteIndented = true });
            // Written in one atomic step so a crash never leaves a half-written chain that would
            // break verification.
            Helpers.AtomicFile.WriteAllText(Percorso, json);
        }

        /// <summary>Dimentica la memoria in cache: si rilegge dal disco al prossimo controllo.</summary>
        public static void Dimentica()
        {
            // The next read reloads the file, picking up changes made outside this process.
            lock (_serratura) _memoria = null;
        }

        /// <summary>
        /// Cancella l'archivio delle rotazioni e dimentica la memoria, cosi` una prova non
        /// lascia sul disco una chiave di prova.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        internal static void SvuotaPerLeProve()
        {
            lock (_serratura)
            {
                _memoria = null;
                // Deletion errors are swallowed: the cache is cleared anyway.
                try { if (File.Exists(Percorso)) File.Delete(Percorso); } catch { }
            }
        }
    }
}
