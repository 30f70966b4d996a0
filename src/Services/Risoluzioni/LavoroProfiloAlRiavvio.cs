/*
 * Runs a prepared repair, or its undo, on the user profile entry at startup, when Windows is not
 * yet holding that entry open. ScriviPiano saves the job as JSON in a folder named by its id under
 * radice, and Esegui later reads it back. Esegui reads the current state through IProfileList and
 * hands off to Applica or Disfa, and every outcome goes through Scrivi, which writes esito.json to
 * the job folder and logs it. Applica exports the entries to .reg copies before changing them,
 * reads them back afterwards, and restores the copies through Rimetti if the check fails. Disfa
 * restores from the copies kept in the folder of the job it refers to.
 */
using System.IO;
using System.Text.Json;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Il lavoro sulla voce del profilo utente che non si puo' fare nella
/// sessione dentro Windows: la voce e' aperta. Piano, copie e resoconto
/// stanno in una cartella propria per ogni lavoro.
/// </summary>
public static class LavoroProfiloAlRiavvio
{
    /// <summary>
    /// These names are fixed inside each job folder, and Rimetti and Disfa find earlier copies by
    /// them, so folders that already exist only stay usable while the names stay the same.
    /// </summary>
    public const string FilePiano   = "piano.json";
    public const string FileEsito   = "esito.json";
    public const string CopiaVoce   = "prima-voce.reg";
    public const string CopiaBak    = "prima-bak.reg";

    public static string Cartella(string radice, string id) => Path.Combine(radice, id);

    /// <summary>L'id e' il nome di una cartella: solo lettere, cifre e trattini, al piu' 40.</summary>
    public static bool IdValido(string id) =>
        !string.IsNullOrEmpty(id) && id.Length <= 40
        && id.All(c => char.IsLetterOrDigit(c) || c == '-');

    // ----- chi scrive le attese -------------------------------------

    public static void ScriviPiano(string radice, LavoroProfilo l)
    {
        string dir = Cartella(radice, l.Id);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, FilePiano), JsonSerializer.Serialize(l));
    }

    public static void TogliPiano(string radice, string id)
    {
        // An invalid id returns without deleting anything. Otherwise the whole job folder is
        // removed, including its copies and its esito, and any failure is ignored.
        if (!IdValido(id)) return;
        try { Directory.Delete(Cartella(radice, id), true); } catch { }
    }

    public static LavoroProfilo? LeggiPiano(string radice, string id)
    {
        try
        {
            // An invalid id, a missing file and unreadable or malformed JSON all come back as
            // null, so the caller cannot tell them apart.
            if (!IdValido(id)) return null;
            string p = Path.Combine(Cartella(radice, id), FilePiano);
            return File.Exists(p) ? JsonSerializer.Deserialize<LavoroProfilo>(File.ReadAllText(p)) : null;
        }
        catch { return null; }
    }

    public static EsitoLavoroProfilo? LeggiEsito(string radice, string id)
    {
        try
        {
            if (!IdValido(id)) return null;
            string p = Path.Combine(Cartella(radice, id), FileEsito);
            return File.Exists(p) ? JsonSerializer.Deserialize<EsitoLavoroProfilo>(File.ReadAllText(p)) : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Stamps the time and writes the esito into the job folder. If the write fails, only a warning
    /// is logged and the same object is still returned, so the caller's result never depends on the
    /// disk.
    /// </summary>
    private static EsitoLavoroProfilo Scrivi(string radice, string id, EsitoLavoroProfilo e)
    {
        e.Quando = DateTime.Now;
        try { File.WriteAllText(Path.Combine(Cartella(radice, id), FileEsito), JsonSerializer.Serialize(e)); }
        catch (Exception ex) { Log.Warn(Nome, "esito non scritto: " + ex.Message); }
        Log.Info(Nome, id + ": " + (e.Rimandato ? "rimandato" : (e.Riuscita ? "riuscito" : "non riuscito"))
                        + " - " + e.Testo);
        return e;
    }

    private const string Nome = "profilo-al-riavvio";

    // ----- l'avvio del programma dentro Windows ---------------------

    /// <summary>Esegue il piano rimasto in attesa e ne scrive il resoconto;
    /// senza piano non fa niente.</summary>
    public static EsitoLavoroProfilo? Esegui(string radice, string id, IProfileList reg)
    {
        LavoroProfilo piano = LeggiPiano(radice, id);
        // With no plan, or a plan without a Sid, nothing is written and the result is null.
        if (piano == null || piano.Sid.Length == 0) return null;

        StatoProfileList attuale;
        try { attuale = reg.Leggi(piano.Sid); }
        catch (Exception ex)
        {
            return Scrivi(radice, id, new EsitoLavoroProfilo
            { Testo = Loc.T("Le voci del profilo non si sono potute leggere: niente è stato toccato ({0}).",
                              "The profile entries couldn't be read: nothing was touched ({0}).", MessaggioDiErrore.Motivo("profilo", "lettura delle voci del profilo", ex)) });
        }
        // The profile is in use, so the job is marked Rimandato. The plan file is left in place,
        // which is how the next restart runs it again.
        if (attuale.Caricato)
            return Scrivi(radice, id, new EsitoLavoroProfilo
            { Rimandato = true,
              Testo = Loc.T("All'avvio il profilo era già in uso: niente è stato toccato, si riprova al prossimo riavvio.",
                              "At startup the profile was already in use: nothing was touched, it will be tried again at the next restart.") });

        try
        {
            // Tipo "annulla" selects the undo. Any other value, including an empty one, applies
            // the repair.
            return piano.Tipo == "annulla"
                ? Disfa(radice, piano, attuale, reg)
                : Applica(radice, piano, attuale, reg);
        }
        catch (Exception ex)
        {
            // This esito sets Cambiato but has an empty Prima, so DaRimettere is false for it and
            // no undo can be built from it. The folder named in the message may still hold copies
            // already exported.
            return Scrivi(radice, id, new EsitoLavoroProfilo
            { Cambiato = true,
              Testo = Loc.T("Al riavvio il lavoro sul profilo si è fermato per un errore ({0}): le copie delle voci, se fatte, sono in {1}.",
                              "At restart the profile work stopped because of an error ({0}): the copies of the entries, if made, are in {1}.", MessaggioDiErrore.Motivo("profilo", "lavoro sul profilo al riavvio", ex), Cartella(radice, id)) });
        }
    }

    /// <summary>Applica il piano solo se la situazione del profilo e' la stessa di
    /// quando e' stato preparato: prima copia le voci, dopo le rilegge e, se non
    /// tornano, le rimette com'erano.</summary>
    private static EsitoLavoroProfilo Applica(string radice, LavoroProfilo l,
        StatoProfileList s, IProfileList reg)
    {
        // The plan is worked out again from the current state. Segnalazione means nothing is left
        // to repair, and that counts as success without touching anything.
        PianoProfilo ora = RegolaProfilo.Calcola(s);
        if (ora.Esito == EsitoPianoProfilo.Segnalazione)
            return Scrivi(radice, l.Id, new EsitoLavoroProfilo { Riuscita = true,
                Testo = Loc.T("All'avvio il profilo era già OK: niente da cambiare.",
                                "At startup the profile was already OK: nothing to change.") });

        bool stessa = ora.Esito == EsitoPianoProfilo.DaRiparare
            && ora.Tieni == l.Tieni
            && RegolaProfilo.Normale(ora.CartellaVera).Equals(
                RegolaProfilo.Normale(l.CartellaVera), StringComparison.OrdinalIgnoreCase);
        if (!stessa)
            return Scrivi(radice, l.Id, new EsitoLavoroProfilo { Testo =
                Loc.T("All'avvio la situazione del profilo era cambiata rispetto a quando è stata preparata la riparazione: niente è stato toccato.",
                        "At startup the profile situation had changed since the repair was prepared: nothing was touched.") });

        string dir = Cartella(radice, l.Id);
        var esito = new EsitoLavoroProfilo();

        // Copia delle voci prima di toccarle.
        string fVoce = Path.Combine(dir, CopiaVoce), fBak = Path.Combine(dir, CopiaBak);
        // Each existing entry is exported before anything changes. One failed export stops the job
        // with nothing altered.
        if (s.Voce.Esiste)
        {
            if (!reg.Esporta(s.Voce.Nome, fVoce))
                return Scrivi(radice, l.Id, new EsitoLavoroProfilo { Testo =
                    Loc.T("La copia delle voci del profilo non è riuscita: niente è stato toccato.",
                            "The copy of the profile entries failed: nothing was touched.") });
            // Prima maps each entry name to its path as it was. Rimetti decides what to restore
            // from this map, and DaRimettere and Disfa need it to be non-empty.
            esito.Prima[s.Voce.Nome] = s.Voce.Percorso;
        }
        if (s.Bak.Esiste)
        {
            if (!reg.Esporta(s.Bak.Nome, fBak))
                return Scrivi(radice, l.Id, new EsitoLavoroProfilo { Testo =
                    Loc.T("La copia delle voci del profilo non è riuscita: niente è stato toccato.",
                            "The copy of the profile entries failed: nothing was touched.") });
            esito.Prima[s.Bak.Nome] = s.Bak.Percorso;
        }

        // The backup entry is always named sid + ".bak".
        string sid = s.Sid, bak = s.Sid + ".bak";
        bool fatto = true;
        esito.Cambiato = true;
        PianoProfilo? dopo = null;
        try
        {
            // If TogliAltra is set, the entry not kept is deleted: sid when Tieni is non-empty,
            // because .bak is then renamed onto sid, and otherwise .bak. Each later step runs only
            // if the one before it returned true.
            if (ora.TogliAltra) fatto = reg.Cancella(ora.Tieni.Length > 0 ? sid : bak);
            if (fatto && ora.Tieni.Length > 0) fatto = reg.Rinomina(bak, sid);
            if (fatto) fatto = reg.Sistema(sid, ora.NuovoPercorso);
            StatoProfileList dopoSt = reg.Leggi(sid);
            // Caricato is forced to false so that Calcola judges only the entries as they were
            // read back.
            dopoSt.Caricato = false;
            dopo = RegolaProfilo.Calcola(dopoSt);
        }
        catch (Exception ex)
        {
            fatto = false;
            Log.Warn(Nome, ex.Message);
        }

        // Success needs every step to have returned true and the reread state to show nothing left
        // to repair.
        if (fatto && dopo != null && dopo.Esito == EsitoPianoProfilo.Segnalazione)
        {
            esito.Riuscita = true;
            esito.Testo = Loc.T("La voce del profilo punta a {0} ed è l'unica: riletta dopo la riparazione.",
                                 "The profile entry points to {0} and is the only one: checked again after the repair.", ora.CartellaVera);
            return Scrivi(radice, l.Id, esito);
        }

        // Non e' tornato: si rimettono le voci com'erano.
        bool rimesso;
        try
        {
            // Only entries that were actually exported, identified by their names in Prima, are
            // imported back.
            rimesso = Rimetti(reg, sid, dir, esito.Prima.ContainsKey(s.Voce.Nome),
                               esito.Prima.ContainsKey(s.Bak.Nome));
        }
        catch (Exception ex) { rimesso = false; Log.Warn(Nome, ex.Message); }
        // When Cambiato is true, Rimesso is false and Prima is not empty, DaRimettere treats this
        // esito as one an undo can start from.
        esito.Rimesso = rimesso;
        esito.Riuscita = false;
        esito.Testo = rimesso
            ? Loc.T("La riparazione del profilo non è riuscita del tutto: le voci sono state rimesse com'erano.",
                     "The profile repair didn't fully succeed: the entries were put back as they were.")
            : Loc.T("La riparazione del profilo non è riuscita e le voci non si sono potute rimettere: le copie sono in {0}.",
                     "The profile repair failed and the entries couldn't be put back: the copies are in {0}.", dir);
        return Scrivi(radice, l.Id, esito);
    }

    /// <summary>Rimette le voci com'erano prima della riparazione a cui il piano si riferisce.</summary>
    private static EsitoLavoroProfilo Disfa(string radice, LavoroProfilo l,
        StatoProfileList s, IProfileList reg)
    {
        // The copies come from the referenced job's folder. An undo goes ahead only if that job
        // succeeded, or its esito says the entries were changed and not put back, and only if it
        // saved at least one entry.
        EsitoLavoroProfilo? prima = LeggiEsito(radice, l.Riferimento);
        string dir = Cartella(radice, l.Riferimento);
        if (prima == null || (!prima.Riuscita && !DaRimettere(prima)) || prima.Prima.Count == 0)
            return Scrivi(radice, l.Id, new EsitoLavoroProfilo { Testo =
                Loc.T("Le copie di prima della riparazione non ci sono: niente è stato toccato.",
                        "The copies from before the repair are missing: nothing was touched.") });

        // The current entries are exported into this undo job's own folder first, so the undo also
        // leaves copies behind. A failed export stops it with nothing touched.
        string pre = Cartella(radice, l.Id);
        if (s.Voce.Esiste && !reg.Esporta(s.Voce.Nome, Path.Combine(pre, CopiaVoce))
            || s.Bak.Esiste && !reg.Esporta(s.Bak.Nome, Path.Combine(pre, CopiaBak)))
            return Scrivi(radice, l.Id, new EsitoLavoroProfilo { Testo =
                Loc.T("La copia delle voci del profilo non è riuscita: niente è stato toccato.",
                        "The copy of the profile entries failed: nothing was touched.") });

        // The keys looked up in the referenced Prima are sid and sid + ".bak", and they decide
        // which .reg copies are imported.
        bool conVoce = prima.Prima.ContainsKey(s.Sid);
        bool conBak  = prima.Prima.ContainsKey(s.Sid + ".bak");
        bool fatto = Rimetti(reg, s.Sid, dir, conVoce, conBak);
        StatoProfileList dopo = reg.Leggi(s.Sid);
        // The undo counts as done only if Rimetti returned true, each entry exists exactly when it
        // was saved, and each saved path matches after Normale. For example, if only sid was
        // saved, the .bak entry must be absent afterwards.
        bool uguale = fatto && dopo.Voce.Esiste == conVoce && dopo.Bak.Esiste == conBak
            && (!conVoce || RegolaProfilo.Normale(dopo.Voce.Percorso).Equals(
                            RegolaProfilo.Normale(prima.Prima[s.Sid]), StringComparison.OrdinalIgnoreCase))
            && (!conBak || RegolaProfilo.Normale(dopo.Bak.Percorso).Equals(
                            RegolaProfilo.Normale(prima.Prima[s.Sid + ".bak"]), StringComparison.OrdinalIgnoreCase));
        return Scrivi(radice, l.Id, new EsitoLavoroProfilo
        { Riuscita = uguale,
          Testo = uguale
            ? Loc.T("Le voci del profilo sono tornate com'erano prima della riparazione (rilette).",
                     "The profile entries are back as they were before the repair (checked again).")
            : Loc.T("Le voci del profilo non sono tornate del tutto com'erano: le copie sono in {0}.",
                     "The profile entries didn't fully go back as they were: the copies are in {0}.", dir) });
    }

    /// <summary>Il resoconto dice che il lavoro non e' riuscito e che le voci sono state
    /// cambiate e non rimesse: chi lo apre puo' rimetterle com'erano.</summary>
    public static bool DaRimettere(EsitoLavoroProfilo e) =>
        !e.Riuscita && e.Cambiato && !e.Rimesso && e.Prima.Count > 0;

    /// <summary>
    /// Deletes whichever of the two entries currently exist, then imports the chosen copies.
    /// Because &amp;= evaluates every call, all steps run even after one fails, and the result is
    /// true only when every step returned true.
    /// </summary>
    private static bool Rimetti(IProfileList reg, string sid, string dir, bool voce, bool bak)
    {
        bool ok = true;
        StatoProfileList ora = reg.Leggi(sid);
        if (ora.Voce.Esiste) ok &= reg.Cancella(sid);
        if (ora.Bak.Esiste)  ok &= reg.Cancella(sid + ".bak");
        if (voce) ok &= reg.Importa(Path.Combine(dir, CopiaVoce));
        if (bak)  ok &= reg.Importa(Path.Combine(dir, CopiaBak));
        return ok;
    }
}
