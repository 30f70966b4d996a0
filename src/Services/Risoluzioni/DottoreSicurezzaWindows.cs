/*
 * Turns facts about disk encryption and Secure Boot into a diagnosis of plain-language signals,
 * and also saves the recovery key to a file. Rileva asks the injected source for the facts and
 * hands them to Valuta. Valuta adds one signal for the encryption state, then one for Secure Boot.
 * It takes the worst severity and picks a summary from it. The static helpers decide the support
 * end date from registry values read once per process, match saved key IDs by their first eight
 * characters, and check where the key file may be written. SalvaLaChiaveOra asks for a folder,
 * reads the key, writes and rereads the file through SalvaLaChiave, then records the saved IDs,
 * the date and the path in the app settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// La cifratura del disco e l'avvio protetto, in italiano semplice. Segnala la scadenza
/// DEL CERTIFICATO DEL 2011 di Windows: quando Microsoft lo toglie e quello del 2023 non c'è, il PC si
/// avvia lo stesso, ma le protezioni dell'avvio spariscono in silenzio. Niente di automatico: gestire un
/// certificato è del reparto IT.
/// </summary>
public sealed class DottoreSicurezzaWindows
{
    /// <summary>La pagina dell'account Microsoft dove si trovano le chiavi di ripristino.</summary>
    public const string SitoChiaveAccountMicrosoft = "https://aka.ms/myrecoverykey";

    public const int GiorniDiPreavviso = 90;

    /// <summary>
    /// Source of both the facts that Rileva reads and the key that SalvaLaChiaveOra reads.
    /// </summary>
    private readonly IMondoSicurezzaWindows _mondo;
    public DottoreSicurezzaWindows(IMondoSicurezzaWindows mondo) => _mondo = mondo;

    public static string NomeArea => Loc.T("Cifratura e avvio protetto", "Encryption and Secure Boot");

    /// <summary>Legge i fatti dal mondo e li valuta; se la lettura non riesce, la diagnosi dice che non si è potuta leggere.</summary>
    public DiagnosiSicurezzaWindows Rileva()
    {
        FattiSicurezzaWindows fatti;
        // A null answer from Leggi is handled like a failed read: both give facts with Letti
        // false, so Valuta returns the "couldn't be read" diagnosis instead of throwing.
        try { fatti = _mondo.Leggi() ?? new FattiSicurezzaWindows { Letti = false }; }
        catch (Exception ex)
        {
            Log.Warn("dottore-sicurezza", "lettura non riuscita: " + ex.Message);
            fatti = new FattiSicurezzaWindows { Letti = false };
        }
        return Valuta(fatti);
    }

    /// <summary>Quando scade il certificato di Microsoft del 2011 per l'avvio protetto.</summary>
    public static readonly DateTime ScadenzaCertificato2011 = new(2026, 10, 19);

    /// <summary>
    /// Quando Microsoft ha chiuso il supporto di Windows 10: da qui in poi non esce più nessun
    /// aggiornamento di sicurezza su quel PC.
    /// </summary>
    public static readonly DateTime FineWindows10 = new(2025, 10, 14);

    /// <summary>
    /// Quando finiscono gli aggiornamenti di sicurezza estesi (ESU) per Windows 10.
    /// </summary>
    public static readonly DateTime FineEsuWindows10 = new(2027, 10, 12);

    /// <summary>
    /// Edizioni di fascia consumatori/PMI e edizioni aziendali (Enterprise/Education): hanno date di supporto diverse.
    /// Le edizioni LTSC/IoT non si ricordano qua: per loro il Dottore non scrive le date.
    /// </summary>
    public static readonly string[] EdizioniHomePro = { "Core","CoreN","CoreSingleLanguage","CoreCountrySpecific","Professional","ProfessionalN","ProfessionalEducation","ProfessionalEducationN","ProfessionalWorkstation","ProfessionalWorkstationN","CloudEdition","CloudEditionN" };
    public static readonly string[] EdizioniAziendali = { "Enterprise","EnterpriseN","Education","EducationN" };

    private static readonly Lazy<(string prodotto, string versione, string edizione, string tipoProdotto)> _versioneDelPc = new(LeggiVersioneDelPc);
    
    /// <summary>
    /// Returns the last supported day for the given product, version and edition, or null when this
    /// code has no date for the combination. Example: ("Windows 11", " 23h2 ", "Professional",
    /// "WinNT") is trimmed and uppercased to "23H2", is not an enterprise edition, and gets the
    /// 23H2 entry of the home/pro table.
    /// </summary>
    public static DateTime? UltimoGiornoDiSupporto(string prodotto, string versione, string edizione, string tipoProdotto = "")
    {
        string v = (versione ?? "").Trim().ToUpperInvariant();
        string e = (edizione ?? "").Trim();
        // An empty product type is accepted like "WinNT", so a machine whose ProductType couldn't
        // be read is still evaluated; any other value stops here.
        if ((tipoProdotto ?? "").Trim().Length > 0 && !string.Equals(tipoProdotto.Trim(), "WinNT", StringComparison.OrdinalIgnoreCase)) return null; // Server/DomainController e simili: date di supporto diverse, non si ricordano qua
        // The edition is matched without case; an edition in neither list returns null before the
        // product is even looked at.
        bool aziendale = EdizioniAziendali.Contains(e, StringComparer.OrdinalIgnoreCase);
        if (!aziendale && !EdizioniHomePro.Contains(e, StringComparer.OrdinalIgnoreCase)) return null; // edizioni LTSC/IoT/Server: date diverse, non si ricordano qua
        if (string.Equals(prodotto, "Windows 10", StringComparison.OrdinalIgnoreCase))
        {
            if (v != "22H2") return null; // 21H1 e precedenti sono già fuori supporto da tempo, non è una scadenza da segnalare
            return FineWindows10;
        }
        // Any product other than Windows 10 or 11, including the empty string left by an
        // unreadable build number, has no date.
        if (!string.Equals(prodotto, "Windows 11", StringComparison.OrdinalIgnoreCase)) return null;
        if (aziendale)
        {
            // Enterprise and Education editions have their own table, which is kept apart from the
            // home/pro table below; an unknown version gives null.
            return v switch
            {
                "21H2" => new DateTime(2024, 10, 8),
                "22H2" => new DateTime(2025, 10, 14),
                "23H2" => new DateTime(2026, 11, 10),
                "24H2" => new DateTime(2027, 10, 12),
                "25H2" => new DateTime(2028, 10, 10),
                "26H1" => new DateTime(2029, 3, 13),
                _ => (DateTime?)null,
            };
        }
        return v switch
        {
            "21H2" => new DateTime(2023, 10, 10),
            "22H2" => new DateTime(2024, 10, 8),
            "23H2" => new DateTime(2025, 11, 11),
            "24H2" => new DateTime(2026, 10, 13),
            "25H2" => new DateTime(2027, 10, 12),
            "26H1" => new DateTime(2028, 3, 14),
            _ => (DateTime?)null,
        };
    }

    /// <summary>True se il giorno dato è oltre l'ultimo giorno di supporto; false se quel giorno non si sa.</summary>
    public static bool FuoriSupporto(string prodotto, string versione, string edizione, string tipoProdotto, DateTime adesso)
    {
        DateTime? fine = UltimoGiornoDiSupporto(prodotto, versione, edizione, tipoProdotto);
        // Only the calendar day counts: on the last supported day itself the result is still
        // false, and from the next day it is true.
        return fine.HasValue && adesso.Date > fine.Value.Date;
    }

    /// <summary>
    /// When set, it replaces the registry-based check in QuestoPcFuoriSupporto, so the result can
    /// be forced for a given day.
    /// </summary>
    internal static Func<DateTime, bool> FuoriSupportoPerLeProve;

    /// <summary>
    /// "Questa macchina è fuori supporto?". La versione di questo PC si legge UNA volta per processo.
    /// </summary>
    public static bool QuestoPcFuoriSupporto(DateTime adesso)
    {
        if (FuoriSupportoPerLeProve != null) return FuoriSupportoPerLeProve(adesso);
        // Any exception gives false, so a machine whose version can't be established is never
        // reported as out of support.
        try { var v = _versioneDelPc.Value; return FuoriSupporto(v.prodotto, v.versione, v.edizione, v.tipoProdotto, adesso); } catch { return false; }
    }

    /// <summary>
    /// La scelta da mostrare quando l'aggiornamento spetta a chi gestisce il computer: vuota se il PC sicuramente non è gestito.
    /// </summary>
    public static string SceltaDiChiGestisce(FattiSicurezzaWindows f) => f != null && f.PcGestito != false ? Loc.T("lo aggiorna chi gestisce il computer", "it's updated by whoever manages the computer") : "";

    /// <summary>Fra gli identificativi attuali, il primo le cui otto cifre stanno fra quelle salvate (separate da ";"); null se nessuno.</summary>
    public static string IdSalvatoFra(string idSalvati, IEnumerable<string> idAttuali)
    {
        // IDs with no usable characters are dropped first, so an empty or brace-only entry can't
        // match an empty saved piece.
        var attuali = (idAttuali ?? Enumerable.Empty<string>()).Where(x => OttoCifre(x).Length > 0).ToList();
        // Saved pieces are tried in their stored order, and the first one that matches wins.
        // Example: saved "{1A2B3C4D-…};{5E6F7A8B-…}" and current ["{5e6f7a8b-…}"] match on
        // "5E6F7A8B" and return the current string unchanged.
        foreach (var pezzo in (idSalvati ?? "").Split(';'))
        {
            string otto = OttoCifre(pezzo.Trim());
            if (otto.Length == 0) continue;
            string trovato = attuali.FirstOrDefault(a => string.Equals(OttoCifre(a), otto, StringComparison.OrdinalIgnoreCase));
            if (trovato != null) return trovato;
        }
        return null;
    }

    /// <summary>
    /// Removes the braces, keeps at most the first eight remaining characters and uppercases them.
    /// Example: "{1a2b3c4d-0000-…}" becomes "1A2B3C4D"; null becomes "".
    /// </summary>
    public static string OttoCifre(string id) => new string((id ?? "").Where(c => c != '{' && c != '}').Take(8).ToArray()).ToUpperInvariant();

    /// <summary>
    /// (prodotto, versione, edizione, tipo di prodotto) di questa macchina. La build dice se è Windows 10 o 11; la versione è
    /// DisplayVersion ("22H2"); il tipo di prodotto è ProductOptions!ProductType (WinNT = workstation).
    /// </summary>
    public static (string prodotto, string versione, string edizione, string tipoProdotto) LeggiVersioneDelPc()
    {
        string prod = "", ver = "", ed = "", tipoProdotto = "";
        try
        {
            // Opening the 64-bit view means a 32-bit process reads the same CurrentVersion values
            // that Windows itself uses.
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using (var k = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                ver = ((k?.GetValue("DisplayVersion") as string) ?? "").Trim();
                ed = ((k?.GetValue("EditionID") as string) ?? "").Trim();
                var build = k?.GetValue("CurrentBuildNumber") as string;
                // Builds from 22000 up are counted as Windows 11. For example 22631 gives "Windows
                // 11" and 19045 gives "Windows 10"; a missing or non-numeric build leaves the
                // product empty.
                if (int.TryParse(build, out int b)) prod = b >= 22000 ? "Windows 11" : "Windows 10";
            }
            using var p = root.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\ProductOptions");
            tipoProdotto = ((p?.GetValue("ProductType") as string) ?? "").Trim();
        }
        catch (Exception ex) { Log.Warn("dottore-sicurezza", "versione: " + ex.Message); }
        // A failure part-way keeps whatever values were read before it and leaves the others
        // empty.
        return (prod, ver, ed, tipoProdotto);
    }

    /// <summary>
    /// Builds the diagnosis from the facts. It adds exactly one encryption signal and one Secure
    /// Boot signal; only when the facts weren't read does it return early with no signals.
    /// </summary>
    public static DiagnosiSicurezzaWindows Valuta(FattiSicurezzaWindows f)
    {
        string giorno(DateTime x) => x.ToString(Loc.FormatoData("dd/MM/yyyy"), Loc.CulturaDelleDate);
        // A null argument is swapped for an unread-facts object, and Letta is true only when facts
        // exist and say they were read.
        var d = new DiagnosiSicurezzaWindows { Fatti = f ?? new FattiSicurezzaWindows { Letti = false }, Letta = f != null && f.Letti };
        // From here on f is d.Fatti, so the checks below never see null.
        f = d.Fatti;
        if (!d.Letta) { d.Spiegazione = Loc.T("La sicurezza di Windows (cifratura e avvio protetto) non si è potuta leggere.", "Windows security (encryption and secure boot) couldn't be read."); return d; }

        var segnali = d.Segnali;
        switch (f.Cifratura)
        {
            case StatoCifratura.NonLetto:
                segnali.Add(new SegnaleGuaio { Codice = "bitlocker-non-letto", Gravita = GravitaGuaio.Nessuna,
                    Titolo = Loc.T("Cifratura del disco: non letta", "Disk encryption: not read"),
                    Dettaglio = Loc.T("Windows non ha risposto sulla cifratura del disco: non si sa se c'è una chiave di ripristino da conservare.", "Windows didn't answer about disk encryption: it isn't known whether there is a recovery key to keep.") });
                break;
            case StatoCifratura.NonCifrato:
                segnali.Add(new SegnaleGuaio { Codice = "bitlocker-no", Gravita = GravitaGuaio.Nessuna,
                    Titolo = Loc.T("Il disco di Windows non è cifrato", "The Windows drive isn't encrypted"),
                    Dettaglio = Loc.T("Niente chiave di ripristino da conservare. Chi prende il disco può leggerne i file: sui portatili la cifratura protegge in caso di furto.", "No recovery key to keep. Whoever takes the drive can read its files: on laptops encryption protects in case of theft.") });
                break;
            case StatoCifratura.InAttesa:
                segnali.Add(new SegnaleGuaio { Codice = "bitlocker-in-attesa", Gravita = GravitaGuaio.Nessuna,
                    Titolo = Loc.T("La cifratura del disco è pronta ma non attiva", "Disk encryption is ready but not active"),
                    Dettaglio = Loc.T("Il disco è cifrato, ma la protezione è sospesa o aspetta di essere attivata: per adesso Windows non chiede la chiave. Quando si attiva, conviene conservarne una copia.", "The drive is encrypted, but protection is suspended or waiting to be turned on: for now Windows doesn't ask for the key. When it turns on, keep a copy of it.") });
                break;
            default:
                // When the list of key IDs is empty, the single IdChiave is used instead, so there
                // is always at least one entry to filter.
                var attuali = f.IdChiavi.Count > 0 ? f.IdChiavi : new System.Collections.Generic.List<string> { f.IdChiave };
                // Tutti gli id dell'elenco che hanno cifre: il "salvato" compara le otto cifre di ognuno.
                var numeriDaNascondere = attuali.Where(x => OttoCifre(x).Length > 0).ToList();
                // Only an explicit false means there is no recovery key; null falls through to the
                // branches that describe the saved copy.
                if (f.HaChiaveDiRipristino == false)
                {
                    segnali.Add(new SegnaleGuaio { Codice = "bitlocker-senza-chiave", Gravita = GravitaGuaio.DaGuardare,
                        Titolo = Loc.T("Il disco è cifrato ma senza una chiave di ripristino", "The drive is encrypted but has no recovery key"),
                        Dettaglio = Loc.T("Se un giorno Windows chiede lo sblocco (dopo un aggiornamento del BIOS o un cambio di hardware), senza una chiave di ripristino i file non si recuperano. Si crea da Pannello di controllo, Crittografia unità BitLocker.", "If one day Windows asks to unlock (after a BIOS update or a hardware change), without a recovery key the files can't be recovered. It's created from Control Panel, BitLocker Drive Encryption."), RisoltoDa = "nessuna" });
                }
                else
                {
                    DateTime? alSalvataggio = f.ChiaveSalvataIl;
                    // A saved ID is looked for only when a save date exists. Without it the key
                    // counts as never saved, and every current ID is listed instead.
                    string idSalvato = alSalvataggio.HasValue ? IdSalvatoFra(f.ChiaveSalvataId, numeriDaNascondere) : null;
                    bool infoVerificabili = idSalvato != null;
                    // When a saved copy is matched, only its eight characters are shown. Otherwise
                    // all current IDs are shown by their eight characters, with duplicates removed
                    // and separated by commas.
                    string elencoId = infoVerificabili ? OttoCifre(idSalvato) : string.Join(", ", numeriDaNascondere.Select(OttoCifre).Distinct(StringComparer.OrdinalIgnoreCase));
                    string idTesto = elencoId.Length > 0 ? " " + Loc.T("La riconosci dalle prime cifre dell'identificativo: {0}.", "You recognize it by the first digits of its ID: {0}.", elencoId) : "";
                    // The recorded copy is missing, but its drive is not connected or couldn't be
                    // checked, so the file may simply be out of reach. The severity stays none and
                    // the title says which case applies.
                    if (infoVerificabili && f.ChiaveSalvataCiE == false && f.UnitaDellaCopiaCollegata != true)
                    {
                        // La copia sta su un'unità che adesso non si vede (o non si è potuta controllare): è il posto giusto, lontano dal computer.
                        segnali.Add(new SegnaleGuaio { Codice = "bitlocker-chiave", Gravita = GravitaGuaio.Nessuna,
                            Titolo = f.UnitaDellaCopiaCollegata != false ? Loc.T("Chiave di ripristino salvata il {0}: la copia non si è potuta controllare", "Recovery key saved on {0}: the copy couldn't be checked", giorno(alSalvataggio.Value))
                                                                       : Loc.T("Chiave di ripristino salvata il {0}: la chiavetta non è collegata", "Recovery key saved on {0}: the USB drive isn't connected", giorno(alSalvataggio.Value)),
                            Dettaglio = Loc.T("La copia sta in {0}, su un'unità che adesso non si vede: è il posto giusto, lontano dal computer. Quando la si collega, BraleTra controlla che il file ci sia ancora.", "The copy is in {0}, on a drive that isn't visible right now: that's the right place, away from the computer. When it's connected, BraleTra checks that the file is still there.", f.ChiaveSalvataDove) + idTesto });
                    }
                    else if (infoVerificabili && f.ChiaveSalvataCiE == false)
                    {
                        // The copy is missing while its drive is connected, so the file really is
                        // gone. This signal is marked to look at and points to the save action.
                        segnali.Add(new SegnaleGuaio { Codice = "bitlocker-chiave", Gravita = GravitaGuaio.DaGuardare,
                            Titolo = Loc.T("La copia della chiave di ripristino non c'è più", "The copy of the recovery key is gone"),
                            Dettaglio = Loc.T("Il file salvato il {0} in {1} non c'è più, e l'unità è collegata. Se non è stato spostato apposta, conviene salvarne una copia nuova.", "The file saved on {0} in {1} is no longer there, and the drive is connected. If it wasn't moved on purpose, save a new copy.", giorno(alSalvataggio.Value), f.ChiaveSalvataDove) + idTesto,
                            RisoltoDa = "sicurezza.bitlocker-salva" });
                        // The recommended action is set only if none is set yet, so an earlier
                        // signal's action is never overwritten.
                        if (d.CuraConsigliata.Length == 0) { d.CuraConsigliata = "sicurezza.bitlocker-salva"; d.EtichettaCura = Loc.T("Salva la chiave", "Save the key"); }
                    }
                    else if (infoVerificabili)
                    {
                        // Reached when the saved copy matched and its presence is true or unknown;
                        // either way it is reported as saved, with no severity.
                        segnali.Add(new SegnaleGuaio { Codice = "bitlocker-chiave", Gravita = GravitaGuaio.Nessuna,
                            Titolo = Loc.T("Chiave di ripristino salvata il {0}", "Recovery key saved on {0}", giorno(alSalvataggio.Value)),
                            Dettaglio = Loc.T("Il disco è cifrato con BitLocker; la copia della chiave è in {0}. Tienila lontano da questo computer.", "The drive is encrypted with BitLocker; the copy of the key is in {0}. Keep it away from this computer.", f.ChiaveSalvataDove) + idTesto });
                    }
                    else if (f.PcGestito != false)
                    {
                        // PC gestito da un'organizzazione, o non si sa: la chiave di solito la conserva chi lo gestisce.
                        segnali.Add(new SegnaleGuaio { Codice = "bitlocker-chiave", Gravita = GravitaGuaio.Nessuna,
                            Titolo = Loc.T("Il disco è cifrato con BitLocker", "The drive is encrypted with BitLocker"),
                            Dettaglio = Loc.T("Questo computer lo gestisce un'organizzazione (o non si è potuto leggere): la chiave di ripristino di solito la conserva chi lo gestisce. Se Windows la chiede, chiedila a loro.", "This computer is managed by an organization (or it couldn't be read): the recovery key is usually kept by whoever manages it. If Windows asks for it, ask them.") + idTesto });
                    }
                    else
                    {
                        // PC non gestito e nessuna copia salvata: da guardare.
                        segnali.Add(new SegnaleGuaio { Codice = "bitlocker-chiave", Gravita = GravitaGuaio.DaGuardare,
                            Titolo = Loc.T("Il disco è cifrato: conserva la chiave di ripristino", "The drive is encrypted: keep the recovery key"),
                            Dettaglio = Loc.T("Windows può chiederla a sorpresa, dopo un aggiornamento del BIOS o di Windows o un cambio di hardware: senza, i file non si aprono più.", "Windows can ask for it unexpectedly, after a BIOS or Windows update or a hardware change: without it, the files no longer open.") + idTesto + " " + Loc.T("Se usi un account Microsoft di solito è salvata anche lì: {0}.", "If you use a Microsoft account, it's usually saved there too: {0}.", SitoChiaveAccountMicrosoft),
                            RisoltoDa = "sicurezza.bitlocker-salva" });
                        // Same rule as above: the save action becomes the recommendation only if
                        // no other action has been chosen.
                        if (d.CuraConsigliata.Length == 0) { d.CuraConsigliata = "sicurezza.bitlocker-salva"; d.EtichettaCura = Loc.T("Salva la chiave", "Save the key"); }
                    }
                }
                break;
        }

        // The certificate date is compared by day: up to and including that day the text says it
        // expires, and after it the text says it has expired.
        string scadenza = f.Adesso.Date > ScadenzaCertificato2011 ? Loc.T("è scaduto il {0}", "expired on {0}", giorno(ScadenzaCertificato2011)) : Loc.T("scade il {0}", "expires on {0}", giorno(ScadenzaCertificato2011));
        // Only an explicit false counts as off; an unknown state or an empty status text gives the
        // "not read" signal below.
        if (f.AvvioProtettoAcceso == false)
        {
            segnali.Add(new SegnaleGuaio { Codice = "avvio-protetto-spento", Gravita = GravitaGuaio.Nessuna,
                Titolo = Loc.T("L'avvio protetto è spento", "Secure Boot is off"),
                Dettaglio = Loc.T("Con l'avvio protetto spento i suoi certificati non contano. Si accende dal BIOS; serve anche per Windows 11.", "With Secure Boot off its certificates don't matter. It's turned on from the BIOS; Windows 11 needs it too.") });
        }
        else if (f.AvvioProtettoAcceso == null || f.StatoCertificati.Length == 0)
        {
            segnali.Add(new SegnaleGuaio { Codice = "avvio-protetto-non-letto", Gravita = GravitaGuaio.Nessuna,
                Titolo = Loc.T("Certificati dell'avvio protetto: non letti", "Secure Boot certificates: not read"),
                Dettaglio = Loc.T("Windows non dice a che punto è l'aggiornamento dei certificati del 2023 (le versioni di Windows più vecchie non lo scrivono).", "Windows doesn't say how far along the 2023 certificate update is (older Windows versions don't write it).") });
        }
        else if (f.ErroreCertificati != 0)
        {
            // Any non-zero error code stops the check here, whatever the status text says. It is
            // shown as eight hex digits, for example 5 becomes "00000005".
            segnali.Add(new SegnaleGuaio { Codice = "avvio-protetto-errore", Gravita = GravitaGuaio.DaGuardare,
                Titolo = Loc.T("L'aggiornamento dei certificati dell'avvio protetto è fermo", "The Secure Boot certificate update is stuck"),
                Dettaglio = Loc.T("Windows si è fermato con il codice 0x{0}. Il certificato di Microsoft del 2011 {1}: il computer continua ad avviarsi, ma senza i certificati del 2023 non riceve più le protezioni dell'avvio. Spesso serve un aggiornamento del BIOS dal sito del produttore.", "Windows stopped with code 0x{0}. Microsoft's 2011 certificate {1}: the computer keeps starting, but without the 2023 certificates it no longer gets boot protections. A BIOS update from the manufacturer's site is often needed.", f.ErroreCertificati.ToString("X8"), scadenza),
                RisoltoDa = "nessuna", Scelta = SceltaDiChiGestisce(f) });
        }
        else if (string.Equals(f.StatoCertificati, "Updated", StringComparison.OrdinalIgnoreCase))
        {
            segnali.Add(new SegnaleGuaio { Codice = "avvio-protetto-aggiornato", Gravita = GravitaGuaio.Nessuna,
                Titolo = Loc.T("Certificati dell'avvio protetto aggiornati", "Secure Boot certificates updated"),
                Dettaglio = Loc.T("Ci sono quelli del 2023: il computer riceve le protezioni dell'avvio anche dopo la scadenza di quelli del 2011.", "The 2023 ones are in place: the computer gets boot protections even after the 2011 ones expire.") });
        }
        else if (string.Equals(f.StatoCertificati, "InProgress", StringComparison.OrdinalIgnoreCase))
        {
            segnali.Add(new SegnaleGuaio { Codice = "avvio-protetto-in-corso", Gravita = GravitaGuaio.Nessuna,
                Titolo = Loc.T("Certificati dell'avvio protetto: aggiornamento in corso", "Secure Boot certificates: update in progress"),
                Dettaglio = Loc.T("Windows li sta installando da solo; di solito servono uno o due riavvii.", "Windows is installing them on its own; usually one or two restarts are needed.") });
        }
        else
        {
            // Any status other than "Updated" or "InProgress", compared without case, is treated
            // as not yet updated and marked to look at.
            segnali.Add(new SegnaleGuaio { Codice = "avvio-protetto-da-fare", Gravita = GravitaGuaio.DaGuardare,
                Titolo = Loc.T("I certificati dell'avvio protetto non sono ancora aggiornati", "The Secure Boot certificates aren't updated yet"),
                Dettaglio = Loc.T("Il certificato di Microsoft del 2011 {0}: il computer continua ad avviarsi, ma senza quelli del 2023 non riceve più le protezioni dell'avvio. Di solito arrivano con Windows Update; sui computer più vecchi può servire un aggiornamento del BIOS del produttore.", "Microsoft's 2011 certificate {0}: the computer keeps starting, but without the 2023 ones it no longer gets boot protections. They usually arrive through Windows Update; older computers may need a BIOS update from the manufacturer.", scadenza),
                RisoltoDa = "nessuna", Scelta = SceltaDiChiGestisce(f) });
        }

        // The overall severity comes from the signals collected above.
        d.Gravita = DiagnosiGuaio.Peggiore(segnali);
        // The difficulty text is checked before the look-at text; when neither applies, the text
        // says everything is OK.
        d.Spiegazione = d.InDifficolta ? Loc.T("La cifratura o l'avvio protetto sono da sistemare.", "Encryption or Secure Boot needs fixing.") : d.DaGuardare ? Loc.T("Windows funziona, ma c'è qualcosa da controllare per tenerlo al sicuro.", "Windows works, but there is something to check to keep it safe.") : Loc.T("Cifratura e avvio protetto sono OK.", "Encryption and secure boot are OK.");
        return d;
    }

    /// <summary>
    /// Scrive la chiave di ripristino in un file, rileggendolo per controllare che ci sia: riuscito solo
    /// quando il file RISULTA salvato.
    /// </summary>
    public static EsitoSalvataggioChiave SalvaLaChiave(ChiaveBitLocker chiave, string cartella, string computer, DateTime adesso, string unitaCifrata = "", System.Collections.Generic.IEnumerable<string> cartelleCloud = null)
    {
        // The checks run in order: missing key, folder on the encrypted drive, folder under a
        // cloud root. Each one returns a result with only a message, before anything is written.
        if (chiave == null || string.IsNullOrWhiteSpace(chiave.Password))
            return new EsitoSalvataggioChiave { Testo = Loc.T("La chiave di ripristino non si è potuta leggere: nessun file scritto.", "The recovery key couldn't be read: no file written.") };
        if (StessaUnita(cartella, unitaCifrata))
            return new EsitoSalvataggioChiave { Testo = Loc.T("La cartella scelta sta sulla stessa unità cifrata: se Windows chiedesse la chiave, quel file non si potrebbe aprire. Scegli una chiavetta o un altro disco. Nessun file scritto.", "The chosen folder is on the same encrypted drive: if Windows asked for the key, that file couldn't be opened. Choose a USB drive or another drive. No file written.") };
        if (DentroUnaDi(cartella, cartelleCloud))
            return new EsitoSalvataggioChiave { Testo = Loc.T("La cartella scelta è dentro OneDrive: il file verrebbe caricato in rete insieme agli altri. Scegli una chiavetta o una cartella fuori da OneDrive. Nessun file scritto.", "The chosen folder is inside OneDrive: the file would be uploaded to the cloud with the others. Choose a USB drive or a folder outside OneDrive. No file written.") };
        try
        {
            // The same eight characters go into the file name and into the line that tells the
            // user which ID to compare.
            string otto = OttoCifre(chiave.Id); // otto caratteri del suo identificativo, nel nome del file e nelle istruzioni
            // With the same key and the same language, the name is the same each time, so saving
            // again overwrites the previous file.
            string nome = System.IO.Path.Combine(cartella, Loc.T("Chiave di ripristino BitLocker ", "BitLocker recovery key ") + otto + ".txt");
            var testo =
                Loc.T("Chiave di ripristino di BitLocker", "BitLocker recovery key") + Environment.NewLine + Environment.NewLine +
                Loc.T("Computer: {0}", "Computer: {0}", computer) + Environment.NewLine +
                Loc.T("Identificativo della chiave: {0}", "Key ID: {0}", (chiave.Id ?? "").Trim('{', '}')) + Environment.NewLine +
                Loc.T("Chiave di ripristino: {0}", "Recovery key: {0}", chiave.Password) + Environment.NewLine + Environment.NewLine +
                // Le altre chiavi dell'elenco vanno tutte nel file, una per blocco.
                string.Concat((chiave.Altre ?? new System.Collections.Generic.List<ChiaveBitLocker>()).Where(a => a != null && !string.IsNullOrWhiteSpace(a.Password)).Select(a => Loc.T("Identificativo della chiave: {0}", "Key ID: {0}", (a.Id ?? "").Trim('{', '}')) + Environment.NewLine +
                    Loc.T("Chiave di ripristino: {0}", "Recovery key: {0}", a.Password) + Environment.NewLine + Environment.NewLine)) +
                Loc.T("Se Windows chiede la chiave di ripristino, controlla che le prime cifre dell'identificativo mostrato siano {0}, poi scrivi la chiave.", "If Windows asks for the recovery key, check that the first digits of the ID shown are {0}, then type the key.", otto) + Environment.NewLine +
                Loc.T("Salvata da BraleTra il {0}. Tieni questo file lontano dal computer (una chiavetta, un'altra cartella sicura).", "Saved by BraleTra on {0}. Keep this file away from the computer (a USB drive, another safe folder).", adesso.ToString(Loc.FormatoData("dd/MM/yyyy HH:mm"), Loc.CulturaDelleDate)) + Environment.NewLine;
            File.WriteAllText(nome, testo);
            // Success requires the file to exist and its reread text to contain the password of
            // the main key and of every other key with a non-blank password.
            bool riuscito = File.Exists(nome) && new[] { chiave }.Concat(chiave.Altre ?? new System.Collections.Generic.List<ChiaveBitLocker>())
                .Where(a => a != null && !string.IsNullOrWhiteSpace(a.Password))
                .All(a => File.ReadAllText(nome).Contains(a.Password, StringComparison.Ordinal));
            return riuscito ? new EsitoSalvataggioChiave { Riuscito = true, File = nome, Testo = Loc.T("Chiave di ripristino salvata e riletta: {0}, in {1}.", "Recovery key saved and checked again: {0}, in {1}.", System.IO.Path.GetFileName(nome), cartella) }
                            : new EsitoSalvataggioChiave { Testo = Loc.T("Il file non si è potuto riscrivere e rileggere: la chiave non risulta salvata.", "The file couldn't be written and checked again: the key isn't saved.") };
        }
        catch (Exception ex) { return new EsitoSalvataggioChiave { Testo = Loc.T("Il file non si è potuto scrivere in {0}: {1}", "The file couldn't be written in {0}: {1}", cartella, MessaggioDiErrore.Motivo("sicurezza", "salvataggio della chiave di ripristino", ex)) }; }
    }

    /// <summary>True se la cartella sta dentro una delle radici (confronto senza distinzione fra maiuscole e minuscole).</summary>
    public static bool DentroUnaDi(string cartella, System.Collections.Generic.IEnumerable<string> radici)
    {
        // A blank folder or a null list of roots means "not inside".
        if (string.IsNullOrWhiteSpace(cartella) || radici == null) return false;
        string c;
        // A backslash is put back after trimming, so that the root "C:\OneDrive" doesn't match the
        // folder "C:\OneDriveOld"; a path that can't be resolved counts as not inside.
        try { c = System.IO.Path.GetFullPath(cartella).TrimEnd('\\') + "\\"; } catch { return false; }
        foreach (string r in radici)
        {
            if (string.IsNullOrWhiteSpace(r)) continue;
            string root;
            try { root = System.IO.Path.GetFullPath(r).TrimEnd('\\') + "\\"; } catch { continue; }
            // Matching is by prefix without case, so the root itself and every folder below it
            // match.
            if (c.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Cartelle OneDrive di questo PC (personale, aziendale o consumatore), dalle variabili d'ambiente: OneDrive caricherebbe in cloud il file della chiave.
    /// </summary>
    public static System.Collections.Generic.List<string> CartelleOneDrive() =>
        ((new[] { "OneDrive", "OneDriveCommercial", "OneDriveConsumer" })
            .Select(v => Environment.GetEnvironmentVariable(v) ?? "")
            .Where(x => x.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// True/false = unità pronta sì/no; NULL = non si è potuta interrogare (un percorso UNC, un errore).
    /// </summary>
    public static bool? UnitaCollegata(string percorso)
    {
        try
        {
            string radice = System.IO.Path.GetPathRoot(percorso ?? "") ?? "";
            // Only drive-letter roots are checked: for "E:\chiave.txt" the root is "E:\" and the
            // drive "E" is asked whether it is ready; a UNC path returns null.
            if (radice.Length < 2 || radice[1] != ':') return null; // \\server\share non lo leggiamo così
            return new System.IO.DriveInfo(radice.Substring(0, 1)).IsReady;
        }
        catch { return null; }
    }

    /// <summary>
    /// Compares only the path roots, without case. Example: "D:\Backup" and "C:\" give "D:" and
    /// "C:", so the answer is false. A folder with no root never matches.
    /// </summary>
    public static bool StessaUnita(string cartella, string unita)
    {
        if (string.IsNullOrWhiteSpace(cartella) || string.IsNullOrWhiteSpace(unita)) return false;
        try
        {
            string a = (System.IO.Path.GetPathRoot(cartella) ?? "").TrimEnd('\\');
            // If the drive argument has no root, its own text is used, so a bare "C:" still
            // compares as "C:".
            string b = (System.IO.Path.GetPathRoot(unita) ?? unita).TrimEnd('\\');
            return a.Length > 0 && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>La cartella scelta dall'utente (null = non chiesta/annullata) e l'esito dell'ultimo salvataggio.</summary>
    public System.Func<string> ChiediCartella { get; set; }
    /// <summary>
    /// Holds the result of the last SalvaLaChiaveOra call, including the early "no folder chosen"
    /// result.
    /// </summary>
    public EsitoSalvataggioChiave UltimoSalvataggio { get; private set; }

    /// <summary>La chiave di ripristino va salvata ORA: legge la chiave vera dal disco, chiede una cartella lontana, scrive e rilegge.</summary>
    public bool SalvaLaChiaveOra()
    {
        string cartella = null;
        // An exception while asking for the folder is treated like a cancelled choice.
        try { cartella = ChiediCartella?.Invoke(); } catch { /* la finestra non esce: niente */ }
        if (string.IsNullOrWhiteSpace(cartella)) { this.UltimoSalvataggio = new EsitoSalvataggioChiave { Testo = Loc.T("Nessuna cartella scelta: la chiave non è stata salvata.", "No folder chosen: the key wasn't saved.") }; return false; }
        // A failed read leaves the key null; SalvaLaChiave then reports that the key couldn't be
        // read and writes nothing.
        ChiaveBitLocker chiave = null; try { chiave = _mondo.LeggiChiave(); } catch (Exception ex) { Log.Warn("dottore-sicurezza", "chiave non letta: " + ex.Message); }
        // The root of the Windows folder, for example "C:\", is passed as the encrypted drive, so
        // a folder on that drive is refused.
        string lettera = ""; try { lettera = System.IO.Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? ""; } catch { }
        // The local machine name and the current time go into the file text, and the OneDrive
        // folders are passed as the places where the file may not go.
        this.UltimoSalvataggio = SalvaLaChiave(chiave, cartella, Environment.MachineName, DateTime.Now, lettera, CartelleOneDrive());
        if (this.UltimoSalvataggio.Riuscito && chiave != null)
        {
            try // si annotano TUTTI gli identificativi, la data e il file (o la cartella)
            {
                // Every non-blank ID, the main key first, is joined with ";", the separator that
                // IdSalvatoFra splits on.
                string elenco = string.Join(";", new[] { chiave.Id }.Concat((chiave.Altre ?? new System.Collections.Generic.List<ChiaveBitLocker>()).Select(a => a?.Id ?? "")).Where(x => !string.IsNullOrWhiteSpace(x)));
                // Stored as "IDs|yyyy-MM-dd|path", with an invariant-culture date; the folder is
                // used when the result carries an empty file name.
                AppSettings.Current.ChiaveBitLockerSalvata = elenco + "|" + DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + "|" + (this.UltimoSalvataggio.File.Length > 0 ? this.UltimoSalvataggio.File : cartella);
                AppSettings.Current.Save();
            }
            catch (Exception ex) { Log.Warn("dottore-sicurezza", "salvataggio non annotato: " + ex.Message); }
        }
        // Logs only whether the save worked.
        Log.Info("dottore-sicurezza", "chiave di ripristino salvata: " + this.UltimoSalvataggio.Riuscito.ToString());
        return this.UltimoSalvataggio.Riuscito;
    }
}
