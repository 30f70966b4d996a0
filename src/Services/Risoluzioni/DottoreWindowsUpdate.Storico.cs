using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace BraleTra.Services.Risoluzioni
{
    /// <summary>
    /// Legge lo storico Windows Update (COM) e i criteri e le pause aziendali (registro),
    /// poi ricava i fatti: aggiornamenti arrivati male più di una volta (stesso KB o, in
    /// mancanza, stesso id o titolo), riavvio che aspetta, server di Windows Update cambiato,
    /// pausa, rinvii, automatici spenti.
    /// </summary>
    public sealed partial class DottoreWindowsUpdate
    {
        /// <summary>Interroga l'Update Session; null se l'interrogazione non va fatta o la
        /// sessione non si crea.</summary>
        public static List<VoceStoricoWu>? LeggiVociStorico()
        {
            if (InterrogareRiattiva()) return null;
            // The Windows Update Agent is reached through COM late binding; an absent ProgID
            // yields null rather than an exception.
            Type? tipo = Type.GetTypeFromProgID("Microsoft.Update.Session");
            if (tipo == null) return null;
            dynamic voci;
            try
            {
                dynamic sessione = Activator.CreateInstance(tipo)!;
                if (sessione == null) return null;
                dynamic ricerca = sessione.CreateUpdateSearcher();
                int totale = (int)ricerca.GetTotalHistoryCount();
                if (totale <= 0) return new List<VoceStoricoWu>();
                // History is read from index 0 and capped at 100 entries, so on long histories older
                // attempts never enter the summary.
                voci = ricerca.QueryHistory(0, Math.Min(totale, 100));
            }
            catch (Exception ex)
            {
                Log.Warn("dottore-wu", "storico non letto: " + ex.Message);
                return null;
            }
            var lista = new List<VoceStoricoWu>();
            foreach (dynamic v in voci)
            {
                var riga = new VoceStoricoWu();
                // An entry whose result code cannot be read is dropped, because every later rule
                // depends on the outcome.
                try { riga.Esito = (int)v.ResultCode; } catch { continue; }
                // A missing date becomes DateTime.MinValue, which sorts last and falls outside any
                // thirty-day window.
                try { riga.Quando = (DateTime)v.Date; } catch { riga.Quando = DateTime.MinValue; }
                try { riga.Titolo = (string)v.Title ?? ""; } catch { }
                try { riga.HResult = (int)v.HResult; } catch { }
                try { riga.IdAggiornamento = (string)v.UpdateIdentity.UpdateID ?? ""; } catch { }
                lista.Add(riga);
            }
            foreach (VoceStoricoWu r in lista)
                if (r.Quando.Kind == DateTimeKind.Utc) r.Quando = r.Quando.ToLocalTime();
            return lista;
        }

        /// <summary>Chiave con cui riconoscere lo stesso aggiornamento: il KB se ha il
        /// numero, l'id Microsoft, il titolo come ultima spiaggia.</summary>
        internal static string ChiaveAggiornamento(VoceStoricoWu v)
        {
            // A KB number in the title takes priority over the update id, so attempts carrying
            // different ids but the same KB fall into one chain.
            Match m = NumeroKb.Match(v.Titolo ?? "");
            if (m.Success) return "KB" + m.Groups[1].Value;
            if (!string.IsNullOrWhiteSpace(v.IdAggiornamento))
                return "id:" + v.IdAggiornamento.Trim().ToLowerInvariant();
            return "t:" + (v.Titolo ?? "").Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Result codes 2 and 3 count as success, so a partial success also closes a chain of
        /// failures.
        /// </summary>
        private static bool Riuscito(int esito) => esito == 2 || esito == 3;

        /// <summary>Vero se il titolo, senza numero KB, nomina una versione (sigla NNH1 o
        /// NNH2) non successiva a quella installata.</summary>
        internal static bool VersioneGiaRaggiunta(string titolo, string installata)
        {
            if (NumeroKb.IsMatch(titolo ?? "")) return false;
            Match n = Regex.Match(titolo ?? "", @"\b(\d{2})H([12])\b", RegexOptions.IgnoreCase);
            Match c = Regex.Match(installata ?? "", @"^(\d{2})H([12])$", RegexOptions.IgnoreCase);
            if (!n.Success || !c.Success) return false;
            // Release tags are packed as year times ten plus half, so 22H2 gives 222 and 23H2
            // gives 232, and later releases always compare greater.
            int tit = int.Parse(n.Groups[1].Value) * 10 + int.Parse(n.Groups[2].Value);
            int ins = int.Parse(c.Groups[1].Value) * 10 + int.Parse(c.Groups[2].Value);
            return tit <= ins;
        }

        /// <summary>Famiglia di un aggiornamento: il titolo senza numero KB e senza cifre,
        /// con spazi e punteggiatura ridotti a un solo spazio, in minuscolo. Serve a
        /// riconoscere il successore dello stesso pezzo, che ha un altro KB o un altro id.</summary>
        public static string FamigliaAggiornamento(string titolo)
        {
            string pulito = NumeroKb.Replace(titolo ?? "", " ");
            // Digits are blanked after the KB number, so "Update 2024-05 (KB5037771)" and "Update
            // 2024-06 (KB5039212)" share one family.
            pulito = Regex.Replace(pulito, @"\d+", " ");
            return Regex.Replace(pulito, @"[\s()\-.,]+", " ").Trim().ToLowerInvariant();
        }

        /// <summary>Riassunto dello storico negli ultimi trenta giorni rispetto ad
        /// <paramref name="adesso"/>, passato dal chiamante.
        /// <para>Un fallimento si chiude quando un tentativo più recente dello stesso
        /// aggiornamento (stessa <see cref="ChiaveAggiornamento">chiave</see>) riesce, quando
        /// riesce lo stesso id, oppure quando, passata almeno una settimana, riesce più tardi
        /// un aggiornamento della stessa famiglia. Un aggiornamento il cui ultimo tentativo
        /// segna <see cref="CodiceAspettaIlRiavvio"/> dopo <paramref name="avvioDelSistema"/>
        /// aspetta ancora il riavvio e viene contato a parte.</para></summary>
        public static void RiassumiStorico(FattiWindowsUpdate f,
                                           IEnumerable<VoceStoricoWu> voci,
                                           DateTime adesso,
                                           DateTime? avvioDelSistema = null)
        {
            if (f == null) return;
            // Every output is reset here, so calling this twice on the same object does not
            // accumulate counts.
            f.AspettanoIlRiavvio = 0;
            // The list is sorted newest first; the walks below rely on this order to read the
            // latest attempt first and to stop at a success.
            var storico = (voci ?? Enumerable.Empty<VoceStoricoWu>())
                .Where(v => v != null)
                .OrderByDescending(v => v.Quando)
                .ToList();
            DateTime soglia = adesso.AddDays(-30);
            f.TitoliFalliti.Clear();
            f.Aperti.Clear();
            f.UltimoCodiceFallito = "";
            f.UltimoRiuscitoIl = DateTime.MinValue;
            int falliti = 0;
            foreach (VoceStoricoWu v in storico)
            {
                // Since the list runs newest first, the first success found is the most recent
                // one.
                if (Riuscito(v.Esito) && f.UltimoRiuscitoIl == DateTime.MinValue)
                    f.UltimoRiuscitoIl = v.Quando;
                if (FallimentoDaContare(v.Esito, v.Quando, soglia))
                {
                    falliti++;
                    // At most three titles are kept, newest first, and empty titles are skipped.
                    if (f.TitoliFalliti.Count < 3 && v.Titolo.Length > 0) f.TitoliFalliti.Add(v.Titolo);
                    if (f.UltimoCodiceFallito.Length == 0 && v.HResult != 0)
                        f.UltimoCodiceFallito = "0x" + v.HResult.ToString("X8");
                }
            }
            f.AggiornamentiFalliti = falliti;

            // Catene: tutti i tentativi della stessa chiave di aggiornamento
            foreach (var catena in storico.GroupBy(ChiaveAggiornamento))
            {
                // Dal più recente: un tentativo riuscito chiude i fallimenti anteriori della catena.
                var tentativiRilevanti = new List<VoceStoricoWu>();
                // This stays true only while no earlier, more recent attempt of the chain has been
                // seen, so the restart wait counts just for the latest attempt.
                bool tuttiAttesa = true;
                foreach (VoceStoricoWu v in catena)
                {
                    if (Riuscito(v.Esito)) break;
                    // A pending restart also ends the walk; older failures of that chain are
                    // treated as superseded.
                    if (v.Esito == 1 && v.HResult == CodiceAspettaIlRiavvio)
                    {
                        // Aspetta il riavvio solo se è l'ultimo tentativo, dopo l'avvio del
                        // sistema e dentro i trenta giorni.
                        if (tuttiAttesa
                            && avvioDelSistema.HasValue
                            && v.Quando > avvioDelSistema.Value
                            && v.Quando >= soglia)
                            f.AspettanoIlRiavvio++;
                        // The break applies whether or not the wait was counted, so a wait from
                        // before the last boot still hides older failures.
                        break;
                    }
                    tuttiAttesa = false;
                    // Only result code 4 is collected, and LineaDiBaseErrori.Vecchio filters out
                    // entries by date.
                    if (v.Esito == 4 && !LineaDiBaseErrori.Vecchio(v.Quando))
                        tentativiRilevanti.Add(v);
                }
                // The chain is skipped when its newest collected failure falls before the
                // thirty-day threshold, even if older ones are still listed.
                if (tentativiRilevanti.Count == 0 || tentativiRilevanti[0].Quando < soglia) continue;
                VoceStoricoWu ultima = tentativiRilevanti[0];

                // A success of the same id anywhere in the chain closes it, even one older than
                // the failure.
                if (ultima.IdAggiornamento.Length > 0
                    && catena.Any(v => Riuscito(v.Esito)
                        && string.Equals(v.IdAggiornamento, ultima.IdAggiornamento,
                            StringComparison.OrdinalIgnoreCase))) continue;

                string famiglia = FamigliaAggiornamento(ultima.Titolo ?? "");
                if (famiglia.Length > 0)
                {
                    // The gap is measured from the caller's "now": a failure three days old stays
                    // open even after a later success of the same family.
                    double sett    = (adesso - ultima.Quando).TotalDays;
                    bool   chiuso  = false;
                    foreach (VoceStoricoWu v in storico)
                        if (Riuscito(v.Esito) && v.Quando > ultima.Quando
                            && FamigliaAggiornamento(v.Titolo ?? "") == famiglia) { chiuso = true; break; }
                    // Both conditions are required, giving the successor a week before the older
                    // failure is considered replaced.
                    if (sett >= GiorniPerSuperato && chiuso) continue;
                }
                // A feature update naming a release not newer than the installed one is no longer
                // relevant.
                if (VersioneGiaRaggiunta(ultima.Titolo ?? "", f.VersioneInstallata)) continue;

                string chiave = catena.Key;
                f.Aperti.Add(new FallimentoAperto
                {
                    Titolo = ultima.Titolo ?? "",
                    Kb     = chiave.StartsWith("KB", StringComparison.Ordinal) ? chiave : "",
                    Tentativi = tentativiRilevanti.Count,
                    DalGiorno = tentativiRilevanti[tentativiRilevanti.Count - 1].Quando,
                    UltimoTentativo = ultima.Quando,
                    Codice = tentativiRilevanti.Where(x => x.HResult != 0)
                                               .Select(x => "0x" + x.HResult.ToString("X8"))
                                               .FirstOrDefault() ?? ""
                });
            }
            // Sorting by first failure puts the longest-running failure first, and its code
            // becomes the headline code below.
            f.Aperti = f.Aperti.OrderBy(a => a.DalGiorno).ToList();
            f.UltimoRiuscito = f.Aperti.Count == 0;
            if (f.Aperti.Count > 0 && f.Aperti[0].Codice.Length > 0)
                f.UltimoCodiceFallito = f.Aperti[0].Codice;
        }

        /// <summary>Criteri aziendali e pausa tenuti nel registro. La pausa delle patch
        /// di qualita' scade 35 giorni dopo il giorno d'inizio.</summary>
        public static void LeggiCause(FattiWindowsUpdate f,
                                      Func<string, string, object?> leggi,
                                      bool? inDominio)
        {
            if (f == null) return;
            f.InDominio = inDominio;
            try
            {
                DateTime? fine = null;
                // If both pauses are set, the later end date wins.
                DateTime? finePausaWeb = DataDelRegistro(leggi(ChiavePausa, "PauseUpdatesExpiryTime"));
                if (finePausaWeb.HasValue) fine = finePausaWeb;
                DateTime? pausaQualita = DataDelRegistro(leggi(ChiaveCriteri, "PauseQualityUpdatesStartTime"));
                if (pausaQualita.HasValue)
                {
                    // Only the start day counts, so a pause begun on the 1st ends on 36 days later
                    // at midnight, whatever the hour.
                    DateTime scadenza = pausaQualita.Value.Date.AddDays(GiorniPausaDaCriterio);
                    if (!fine.HasValue || scadenza > fine.Value) fine = scadenza;
                }
                f.PausaFinoAl = fine;
                string server = Testo(leggi(ChiaveCriteri, "WUServer"));
                // The server name counts only when UseWUServer equals 1; otherwise an address left
                // in the registry is ignored.
                f.ServerAziendale = Numero(leggi(ChiaveCriteriAu, "UseWUServer")) == 1 ? server : "";
                f.SoloServerInterno = f.ServerAziendale.Length > 0
                    && Numero(leggi(ChiaveCriteri, "DoNotConnectToWindowsUpdateInternetLocations")) == 1;
                f.AutomaticiSpenti = Numero(leggi(ChiaveCriteriAu, "NoAutoUpdate")) == 1;
                f.RicercaTolta = Numero(leggi(ChiaveCriteri, "SetDisableUXWUAccess")) == 1;
                f.VersioneBloccata = Numero(leggi(ChiaveCriteri, "TargetReleaseVersion")) == 1
                    ? (Testo(leggi(ChiaveCriteri, "ProductVersion"))
                       + " " + Testo(leggi(ChiaveCriteri, "TargetReleaseVersionInfo"))).Trim()
                    : "";
                // The target release flag can be set without the version texts; a placeholder
                // keeps VersioneBloccata non-empty so the lock is still reported.
                if (Numero(leggi(ChiaveCriteri, "TargetReleaseVersion")) == 1
                    && f.VersioneBloccata.Length == 0)
                    f.VersioneBloccata = BraleTra.Helpers.Loc.T("una versione scelta", "a chosen version");
                f.RinvioQualitaGiorni = Rinvio(
                    Numero(leggi(ChiaveCriteri, "DeferQualityUpdates")),
                    Numero(leggi(ChiaveCriteri, "DeferQualityUpdatesPeriodInDays")));
                f.RinvioFunzionalitaGiorni = Rinvio(
                    Numero(leggi(ChiaveCriteri, "DeferFeatureUpdates")),
                    Numero(leggi(ChiaveCriteri, "DeferFeatureUpdatesPeriodInDays")));
                f.ScaricaAncheAConsumo = Numero(
                    leggi(ChiavePausa, "AllowAutoWindowsUpdateDownloadOverMeteredNetwork")) == 1;
                f.CriteriLetti = true;
            }
            catch (Exception ex)
            {
                // On any read error the facts stay half filled; CriteriLetti false tells callers
                // not to trust them.
                Log.Warn("dottore-wu", "criteri e pausa non letti: " + ex.Message);
                f.CriteriLetti = false;
            }
        }
    }
}
