using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace BraleTra.Services
{
    /// <summary>
    /// Lo stato della protezione di base del computer: il firewall di Windows e
    /// l'antivirus. Letti da Windows, senza programmi di terzi e senza privilegi di
    /// amministratore: il firewall Windows per ciascun profilo di rete, il registro, e il
    /// Centro sicurezza, che dice chi fa da firewall e da antivirus e se è acceso.
    ///
    /// Conta il profilo di rete in uso; gli altri profili si segnalano soltanto. Se un
    /// firewall o un antivirus di terzi è acceso, oppure il computer è gestito da
    /// un'organizzazione o un criterio ha spento il firewall, qui non si tocca niente.
    /// </summary>
    public static class ProtezioneDiBase
    {
        // Le maschere dei profili del firewall: i valori dell'API di Windows (1-2-4).
        public const int ProfiloDominio = 1;
        public const int ProfiloPrivato = 2;
        public const int ProfiloPubblico = 4;

        public static FattiFirewall LeggiFirewall(bool conGestione = true)
        {
            var fatti = new FattiFirewall();

            // (1) Il firewall Windows, per profilo di rete: l'API ufficiale, senza programmi
            // a parte. Se non si legge, le catene si lasciano vuote.
            List<bool>? miei     = null;
            // Bitmask of the in-use profiles whose firewall reads off; it stays 0 if the COM read
            // fails, and SiPuoRiaccendere then refuses to act.
            int         migliore = 0;
            try
            {
                var tipo = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
                if (tipo is not null)
                {
                    dynamic policy = Activator.CreateInstance(tipo)!;
                    // CurrentProfileTypes can combine several bits, e.g. 2|4 = 6 when a private
                    // and a public network are both active at once.
                    int profili    = Convert.ToInt32(Com(policy, "CurrentProfileTypes"));
                    miei           = [];
                    // Only the in-use profiles feed miei, in the order Domain, Private, Public; an
                    // empty list means no profile is active.
                    foreach (int p in new[] { ProfiloDominio, ProfiloPrivato, ProfiloPubblico })
                        if ((profili & p) != 0)
                        {
                            bool on = Convert.ToBoolean(Com(policy, "FirewallEnabled", p));
                            miei.Add(on);
                            if (!on) migliore |= p;
                        }

                    // Tutti e tre i profili, anche quelli non in uso: solo da segnalare.
                    foreach (int p in new[] { ProfiloDominio, ProfiloPrivato, ProfiloPubblico })
                        try
                        {
                            // A failed read on one profile skips both masks for that profile, so
                            // ProfiliLettiTutti shows which bits of ProfiliAccesiTutti can be
                            // trusted.
                            if (Convert.ToBoolean(Com(policy, "FirewallEnabled", p)))
                                fatti.ProfiliAccesiTutti |= p;
                            fatti.ProfiliLettiTutti |= p;
                        }
                        catch { }
                }
            }
            catch { miei = null; migliore = 0; }

            // (2) I tre profili scritti nel registro: EnableFirewall per ciascuno.
            var nelRegistro = new List<(bool, int?)>();
            foreach (string profiloNome in new[] { "DomainProfile", "StandardProfile", "PublicProfile" })
                try
                {
                    using var chiave = Registry.LocalMachine.OpenSubKey(
                        @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\" + profiloNome);
                    object? abilitato = chiave?.GetValue("EnableFirewall");
                    // Each entry pairs whether the key exists with EnableFirewall as a number, or
                    // null when the value is absent; a read error counts as a missing key.
                    nelRegistro.Add((chiave is not null, abilitato is null ? null : Convert.ToInt32(abilitato)));
                }
                catch { nelRegistro.Add((false, null)); }

            fatti.Acceso = SystemInfoService.FirewallDa(miei, nelRegistro);
            fatti.ProfiliSpenti = migliore;
            // Without conGestione, only Acceso and ProfiliSpenti are filled; the third-party,
            // policy and managed fields stay at their defaults.
            if (!conGestione) return fatti;

            // (3) Il Centro sicurezza: chi fa da firewall e se è acceso. Un registrato = i
            // suoi dati; nessuno = false; il Centro che non risponde = non si sa.
            try
            {
                using var centro = new System.Management.ManagementObjectSearcher(
                    @"\\.\root\SecurityCenter2", "SELECT * FROM FirewallProduct");
                var es = new List<(string, uint)>();
                foreach (System.Management.ManagementObject o in centro.Get())
                    es.Add((o["displayName"]?.ToString(), Convert.ToUInt32(o["productState"] ?? 0)));
                var (di, nome) = DiTerziDa(es);
                // A null here means the Security Center could not be queried; false means it
                // answered and nothing qualifying was registered.
                fatti.DiTerziAcceso = di;
                fatti.DiTerziNome   = nome;
            }
            catch { fatti.DiTerziAcceso = null; }

            // Quanto a AntiVirusProduct, l'identificativo è la cosa da tenere: Defender si
            // riconosce dal suo identificativo e non conta come antivirus di terzi.
            try
            {
                using var centro = new System.Management.ManagementObjectSearcher(
                    @"\\.\root\SecurityCenter2", "SELECT * FROM AntiVirusProduct");
                var es = new List<(string, string, uint)>();
                // instanceGuid is read alongside the name because AntivirusDiTerziDa tells
                // Defender apart by this identifier, not by display name.
                foreach (System.Management.ManagementObject o in centro.Get())
                    es.Add((o["displayName"]?.ToString(), o["instanceGuid"]?.ToString(),
                            Convert.ToUInt32(o["productState"] ?? 0)));
                var (an, anNome) = AntivirusDiTerziDa(es);
                fatti.AntivirusDiTerziAcceso = an;
                fatti.AntivirusDiTerziNome   = anNome;
            }
            catch { fatti.AntivirusDiTerziAcceso = null; }

            // (4) I criteri di gruppo: un EnableFirewall impostato a zero nei criteri del
            // computer vuol dire firewall spento da criterio.
            try
            {
                bool imposto = false;
                foreach (string profiloNome in new[] { "DomainProfile", "StandardProfile", "PublicProfile" })
                {
                    using var chiave = Registry.LocalMachine.OpenSubKey(
                        @"SOFTWARE\Policies\Microsoft\WindowsFirewall\" + profiloNome);
                    // Only an integer value of exactly 0 counts; a missing key, a missing value or
                    // a non-integer value leaves imposto false.
                    if (chiave?.GetValue("EnableFirewall") is int abilitato && abilitato == 0)
                        imposto = true;
                }
                // One profile disabled by policy is enough to flag the whole firewall as
                // policy-off.
                fatti.SpentoDaCriterio = imposto;
            }
            catch { fatti.SpentoDaCriterio = null; }

            try
            {
                // If PcGestito throws, the result is null, and SiPuoRiaccendere, which needs an
                // explicit false, then blocks re-enabling.
                fatti.PcGestito = PcGestito.Valuta(PcGestito.Leggi());
            }
            catch { fatti.PcGestito = null; }
            return fatti;
        }

        // -------------------------------------------------------------- I DATI, puri
        // Il Centro sicurezza dice di ogni registrato il suo product_state a numero; qui si
        // conta solo il bit 4096 (registrato).

        internal static object Com(object oggetto, string nome, params object?[] indici)
            => oggetto.GetType().InvokeMember(nome,
                   System.Reflection.BindingFlags.GetProperty, null, oggetto, indici)!;

        /// <summary>
        /// The only product-state bit tested here; e.g. a state of 0x1010 includes it, while 0x0010
        /// does not.
        /// </summary>
        internal const  int    StatoRegistrato = 0x1000;
        public  const  string GuidDiDefender  = "{D68DDC3A-831F-4fae-9E44-DA132C1ACF46}";

        /// <summary>
        /// A null list means the Security Center could not be read, giving (null, ""); an empty
        /// list gives (false, ""). The first registered product with a non-blank name wins.
        /// </summary>
        internal static (bool? attivo, string nome) DiTerziDa(System.Collections.Generic.IEnumerable<(string? nome, uint stato)>? prodotti)
        {
            if (prodotti is null) return (null, "");
            foreach (var (nome, stato) in prodotti)
                if (!string.IsNullOrWhiteSpace(nome) && (stato & StatoRegistrato) != 0)
                    return (true, nome!.Trim());
            return (false, "");
        }

        internal static (bool? attivo, string nome) AntivirusDiTerziDa(
            System.Collections.Generic.IEnumerable<(string? nome, string? guid, uint stato)>? prodotti)
        {
            if (prodotti is null) return (null, "");
            foreach (var (nome, guid, stato) in prodotti)
                if (!string.IsNullOrWhiteSpace(nome)
                    && !string.Equals((guid ?? "").Trim(), GuidDiDefender, StringComparison.OrdinalIgnoreCase)
                    && (stato & StatoRegistrato) != 0)
                    return (true, nome!.Trim());
            return (false, "");
        }

        /// <summary>La maschera dei profili in parole, nell'ordine Dominio–Privato–Pubblico;
        /// "" se non ce n'è nessuno.</summary>
        public static string ProfiliInParole(int maschera)
        {
            var nomi = new System.Collections.Generic.List<string>();
            if ((maschera & ProfiloDominio)  != 0) nomi.Add(BraleTra.Helpers.Loc.T("di dominio", "domain"));
            if ((maschera & ProfiloPrivato)  != 0) nomi.Add(BraleTra.Helpers.Loc.T("privata", "private"));
            if ((maschera & ProfiloPubblico) != 0) nomi.Add(BraleTra.Helpers.Loc.T("pubblica", "public"));
            // For example, a mask of 7 gives "domain, private and public" and 4 gives "public"; 0
            // gives "".
            return nomi.Count <= 1
                ? (nomi.FirstOrDefault() ?? "")
                : string.Join(", ", nomi.Take(nomi.Count - 1)) + BraleTra.Helpers.Loc.T(" e ", " and ") + nomi.Last();
        }

        /// <summary>Un firewall o un antivirus di un altro produttore è acceso, letto dal
        /// Centro sicurezza.</summary>
        public static bool GestitoDaUnAltroProgramma(FattiFirewall? f)
            => f is not null && (f.DiTerziAcceso == true || f.AntivirusDiTerziAcceso == true);

        /// <summary>Il nome di chi fa la guardia: prima il firewall di terzi, poi
        /// l'antivirus di terzi; "" se nessuno.</summary>
        public static string ChiGestisceIlFirewall(FattiFirewall? f)
            => f is null ? ""
            : f.DiTerziAcceso == true          ? (f.DiTerziNome ?? "").Trim()
            : f.AntivirusDiTerziAcceso == true ? (f.AntivirusDiTerziNome ?? "").Trim()
            : "";

        /// <summary>Si riaccende solo quando Windows dice spento su almeno un profilo in uso,
        /// il computer non è gestito da un'organizzazione, nessun firewall o antivirus di un
        /// altro produttore è acceso e nessun criterio l'ha spento.</summary>
        public static bool SiPuoRiaccendere(FattiFirewall? f)
            => f is not null
            && f.Acceso == false
            && f.PcGestito == false
            && f.DiTerziAcceso     == false
            && f.SpentoDaCriterio  != true
            && f.ProfiliSpenti != 0
            && f.AntivirusDiTerziAcceso != true;

        /// <summary>La voce del firewall nella sentenza: accesa, spenta (e aggiustabile o da
        /// verificare), o null se non si è potuto dire.</summary>
        public static VoceControllo? VoceFirewall(FattiFirewall? f)
        {
            // When the firewall state is unknown, no entry is produced at all, instead of a
            // guessed verdict.
            if (f?.Acceso is null) return null;
            string area  = BraleTra.Helpers.Loc.T("Sicurezza", "Security");
            string titolo= BraleTra.Helpers.Loc.T("Firewall", "Firewall");

            if (f.Acceso == true)
                return new VoceControllo { Area = area, Titolo = titolo, Gravita = "ok",
                    Esito  = BraleTra.Helpers.Loc.T("Il firewall di Windows è acceso.", "The Windows firewall is on."),
                    Perche = BraleTra.Helpers.Loc.T("Blocca i collegamenti dall'esterno che nessun programma ha chiesto. Letto da Windows, sulla rete in uso.", "It blocks outside connections that no program asked for. Read from Windows, on the network in use.") };

            // The checks run in priority order: a registered third-party firewall explains the off
            // state before an organization, a policy or a third-party antivirus do.
            if (f.DiTerziAcceso == true)
                return new VoceControllo { Area = area, Titolo = titolo, Gravita = "ok",
                    Esito  = BraleTra.Helpers.Loc.T("Il firewall di Windows è spento; su questo computer lo gestisce {0}.", "The Windows firewall is off; on this computer it's handled by {0}.", f.DiTerziNome),
                    Perche = BraleTra.Helpers.Loc.T("Quando un altro programma di sicurezza ha il suo firewall, quello di Windows si spegne apposta. Non è un problema da sistemare.", "When another security program has its own firewall, the Windows one is turned off on purpose. It isn't a problem to fix.") };

            if (f.PcGestito == true)
                return new VoceControllo { Area = area, Titolo = titolo, Gravita = "ok",
                    Esito  = BraleTra.Helpers.Loc.T("Il firewall di Windows è spento; su questo computer lo gestisce la tua organizzazione.", "The Windows firewall is off; on this computer it's handled by your organization."),
                    Perche = BraleTra.Helpers.Loc.T("Sui computer di un'azienda o di una scuola la protezione la decide chi li gestisce. Non è un problema da sistemare: se sembra strano, conviene chiedere a loro.", "On company or school computers protection is decided by whoever manages them. It isn't a problem to fix: if it seems odd, ask them.") };

            if (f.SpentoDaCriterio == true)
                return new VoceControllo { Area = area, Titolo = titolo, Gravita = "ok",
                    Esito  = BraleTra.Helpers.Loc.T("Il firewall di Windows è spento da un criterio.", "The Windows firewall is turned off by a policy."),
                    Perche = BraleTra.Helpers.Loc.T("L'ha deciso chi gestisce il computer (o un'impostazione dei criteri): non è un guasto, e da qui non si cambia.", "Whoever manages the computer decided it (or a policy setting): it isn't a fault, and it isn't changed from here.") };

            // An antivirus without a registered firewall is reported as ok, but it still links to
            // Windows Security, because the firewall may have been turned off by accident.
            if (f.AntivirusDiTerziAcceso == true)
                return new VoceControllo { Area = area, Titolo = titolo, Gravita = "ok",
                    Esito  = BraleTra.Helpers.Loc.T("Il firewall di Windows è spento; è acceso {0}.", "The Windows firewall is off; {0} is on.", f.AntivirusDiTerziNome),
                    Perche = BraleTra.Helpers.Loc.T("Molti programmi di sicurezza proteggono anche la rete senza registrare un firewall a Windows, e spengono il suo apposta. Non risulta un altro firewall registrato: se il firewall non è stato spento apposta, si riaccende da Sicurezza di Windows.", "Many security programs also protect the network without registering a firewall with Windows, and turn its own off on purpose. No other firewall is registered: if it wasn't turned off on purpose, it turns back on from Windows Security."),
                    Risoluzione = "sicurezza.apri" };

            string profili = ProfiliInParole(f.ProfiliSpenti);
            string esito   = profili.Length > 0
                ? BraleTra.Helpers.Loc.T("Il firewall di Windows è spento sulla rete {0}.", "The Windows firewall is off on the {0} network.", profili)
                : BraleTra.Helpers.Loc.T("Il firewall di Windows è spento.", "The Windows firewall is off.");

            // Re-enabling is offered only when every condition holds; any unknown ends up as
            // "verifica" with no automatic action.
            return SiPuoRiaccendere(f)
                ? new VoceControllo { Area = area, Titolo = titolo, Gravita = "attenzione",
                    Esito     = esito,
                    Perche    = BraleTra.Helpers.Loc.T("Senza firewall i collegamenti dall'esterno arrivano ai programmi senza filtro, e non risulta un altro programma di sicurezza acceso. Si riaccende con un clic, e si può rimettere com'era.", "Without a firewall outside connections reach programs unfiltered, and no other security program shows as on. It turns back on with one click, and can be put back as it was."),
                    Risoluzione = "firewall.riaccendi" }
                : new VoceControllo { Area = area, Titolo = titolo, Gravita = "verifica", Esito = esito,
                    Perche      = BraleTra.Helpers.Loc.T("Non si è potuto capire se un altro programma o un'organizzazione se ne occupa: per questo qui non si tocca. Si controlla in Sicurezza di Windows, alla voce Firewall e protezione della rete.", "It couldn't be told whether another program or an organization takes care of it: so nothing is touched here. Check it in Windows Security, under Firewall and network protection."),
                    Risoluzione  = "sicurezza.apri" };
        }

        /// <summary>Il livello della protezione di base: il peggiore fra quello
        /// dell'antivirus e, se si è letto, quello del firewall. "sconosciuto" se
        /// l'antivirus non si è potuto dire.</summary>
        public static string LivelloDellaProtezione(VoceControllo? antivirus, VoceControllo? firewall)
        {
            if (antivirus is null) return "sconosciuto";
            // This list is ordered from worst to best, so a lower index means a worse level.
            string[] ordine = { "da-sistemare", "da-guardare", "informazione", "ok" };
            // An unrecognized antivirus level gives -1; with no firewall entry it falls through to
            // "ok".
            int peggio = System.Array.IndexOf(ordine, antivirus.Livello);
            if (firewall is not null)
                peggio = Math.Min(peggio < 0 ? ordine.Length - 1 : peggio,
                                  Math.Max(0, System.Array.IndexOf(ordine, firewall.Livello)));
            return peggio >= 0 ? ordine[peggio] : "ok";
        }

        /// <summary>Se il nome letto è quello dell'antivirus di Microsoft (Defender o
        /// Sicurezza di Windows).</summary>
        public static bool EAntivirusDiWindows(string? nome)
            => !string.IsNullOrWhiteSpace(nome)
               && (nome.IndexOf("Defender", StringComparison.OrdinalIgnoreCase) >= 0
                   || nome.IndexOf("Windows Security", StringComparison.OrdinalIgnoreCase) >= 0);

        /// <summary>La voce di sentenza dell'antivirus. Niente spegne o toglie nulla.
        ///   attivo == true + firme vecchie + Defender → verifica + antivirus.aggiorna-definizioni;
        ///   attivo == true + firme vecchie, di altri → verifica + sicurezza.apri;
        ///   attivo == true altrimenti → ok;
        ///   pcGestito == true → verifica, da chi lo gestisce;
        ///   attivo == false, altrimenti → attenzione + sicurezza.apri;
        ///   attivo == null → null.</summary>
        public static VoceControllo? VoceAntivirus(bool? attivo, string nomeLetto, bool? pcGestito, bool? firmeVecchie = null)
        {
            if (attivo is null) return null;
            string area = BraleTra.Helpers.Loc.T("Sicurezza", "Security");
            // A "-" name counts as no name at all, so the generic wording is used instead.
            string nome = string.IsNullOrWhiteSpace(nomeLetto) || nomeLetto == "-" ? "" : nomeLetto.Trim();

            // Out-of-date definitions are checked before the plain "on" case, so an active
            // antivirus with stale definitions never reads as ok.
            if (attivo == true && firmeVecchie == true)
            {
                // This detection goes by name, unlike the Security Center check, which goes by
                // GUID; only a recognized name gets the direct update action.
                bool defender = EAntivirusDiWindows(nome);
                return new VoceControllo { Area = area, Titolo = BraleTra.Helpers.Loc.T("Antivirus", "Antivirus"), Gravita = "verifica",
                    Esito = nome.Length > 0
                        ? BraleTra.Helpers.Loc.T("{0} è acceso, ma le sue definizioni non sono aggiornate.", "{0} is on, but its definitions are out of date.", nome)
                        : BraleTra.Helpers.Loc.T("L'antivirus è acceso, ma le sue definizioni non sono aggiornate.", "The antivirus is on, but its definitions are out of date."),
                    Perche = defender
                        ? BraleTra.Helpers.Loc.T("Lo dice il Centro sicurezza di Windows. Con definizioni vecchie l'antivirus non riconosce le minacce nuove: di solito si aggiornano da sole con la connessione. Il pulsante chiede a Microsoft Defender di scaricarle adesso, poi rilegge di quando sono.", "Windows Security Center says so. With old definitions the antivirus doesn't recognize new threats: they usually update on their own when online. The button asks Microsoft Defender to download them now, then checks how recent they are.")
                        : BraleTra.Helpers.Loc.T("Lo dice il Centro sicurezza di Windows. Con definizioni vecchie l'antivirus non riconosce le minacce nuove: di solito si aggiornano da sole con la connessione; si possono chiedere a mano dall'antivirus (in Sicurezza di Windows: Protezione da virus e minacce, Aggiornamenti della protezione).", "Windows Security Center says so. With old definitions the antivirus doesn't recognize new threats: they usually update on their own when online; you can request them by hand from the antivirus (in Windows Security: Virus & threat protection, Protection updates)."),
                    Risoluzione = defender ? "antivirus.aggiorna-definizioni" : "sicurezza.apri" };
            }

            if (attivo == true)
                return new VoceControllo { Area = area, Titolo = BraleTra.Helpers.Loc.T("Antivirus", "Antivirus"), Gravita = "ok",
                    Esito = nome.Length > 0
                        ? BraleTra.Helpers.Loc.T("{0}, protezione in tempo reale attiva.", "{0}, real-time protection on.", nome)
                        : BraleTra.Helpers.Loc.T("Protezione in tempo reale attiva.", "Real-time protection is on."),
                    Perche = BraleTra.Helpers.Loc.T("Letto dal Centro sicurezza di Windows, lo stesso che vede Windows.", "Read from the Windows Security Center, the same one Windows looks at.") };

            // This only applies when attivo is false: a managed PC gets "verifica" with no fix,
            // because its protection may not be listed in Windows.
            if (pcGestito == true)
                return new VoceControllo { Area = area, Titolo = BraleTra.Helpers.Loc.T("Antivirus", "Antivirus"), Gravita = "verifica",
                    Esito = BraleTra.Helpers.Loc.T("Windows non vede una protezione in tempo reale accesa.", "Windows doesn't see real-time protection turned on."),
                    Perche = BraleTra.Helpers.Loc.T("Su questo computer la protezione la decide la tua organizzazione, e può usare strumenti che Windows non elenca. Se sembra strano, conviene chiedere a chi lo gestisce.", "On this computer protection is decided by your organization, which may use tools Windows doesn't list. If it seems odd, ask whoever manages it.") };

            return new VoceControllo { Area = area, Titolo = BraleTra.Helpers.Loc.T("Antivirus", "Antivirus"), Gravita = "attenzione",
                Esito = BraleTra.Helpers.Loc.T("La protezione in tempo reale è spenta.", "Real-time protection is off."),
                Perche = BraleTra.Helpers.Loc.T("Un file pericoloso non verrebbe fermato all'apertura. Microsoft Defender è già incluso e gratuito: si riaccende da Sicurezza di Windows (un programma non può farlo da solo, ed è giusto così).", "A dangerous file would not be stopped when opened. Microsoft Defender is included and free: turn it back on from Windows Security (no program can do it on its own, and rightly so)."),
                Risoluzione = "sicurezza.apri" };
        }
    }
}
