using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BraleTra.Helpers;
using static BraleTra.Helpers.SafetyGuard;

namespace BraleTra.Services;

/// <summary>
/// Eliminazione in blocco di voci scelte dall'utente: quelle che ci stanno vanno nel
/// Cestino, le altre si eliminano per sempre, le protette restano fuori.
///
/// Le voci si eliminano una per una, ognuna con la funzione che le viene passata.
///
/// Il classificatore è puro, così la parte che decide (le voci protette restano
/// fuori, le cose dentro una cartella scelta si tolgono) è collaudabile da sola,
/// senza toccare un file.
/// </summary>
public static class LottoDaEliminare
{
    /// <summary>Quante voci comparire per nome, nella domanda e nel riepilogo.</summary>
    public const int NomiPerEsteso = 6;

    /// <summary>
    /// Divide le voci in tre gruppi, nell'ordine delle voci: le protette restano fuori,
    /// le altre vanno nel Cestino se ci stanno, sennò si eliminano per sempre.
    ///
    /// Niente si ripete, così non si tenta due volte di eliminare la stessa cosa.
    /// E se chi ha mostrato la lista ha mostrato insieme una cartella e delle cose
    /// dentro di lei, le cose dentro si tolgono da sole: eliminare la cartella ci
    /// porta già, e tentarle dà «non esiste» a cose che l'utente vede ancora.
    /// </summary>
    public static PianoDelLotto Prepara(
        IEnumerable<VoceDelLotto> voci,
        Func<VoceDelLotto, bool> protetta,
        Func<VoceDelLotto, bool> ciStaNelCestino)
    {
        var piano = new PianoDelLotto();
        var viste = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var voce in voci ?? Enumerable.Empty<VoceDelLotto>())
        {
            // Null items and blank paths are skipped silently: they never reach any group, not
            // even Escluse, so they get no result later.
            if (voce == null || string.IsNullOrWhiteSpace(voce.Percorso)) continue;
            // Duplicates are detected on the path without a trailing backslash and ignoring case,
            // so "C:\Temp\" and "c:\temp" count once; the first occurrence wins and keeps its
            // place in the order.
            if (!viste.Add(voce.Percorso.TrimEnd('\\'))) continue;

            // Protection is checked before the Recycle Bin fit, so a protected item never lands in
            // either deletion group whatever ciStaNelCestino says.
            if (protetta(voce)) piano.Escluse.Add(voce);
            else if (ciStaNelCestino(voce)) piano.NelCestino.Add(voce);
            else piano.PerSempre.Add(voce);
        }

        // Le cose dentro una cartella scelta si tolgono: se ne va la cartella,
        // vanno anche loro.
        var daGuardare = piano.NelCestino.Concat(piano.PerSempre).ToList();
        // The pass runs over a snapshot copy, so removing items from the groups while looping is
        // safe, and an item already removed can still hide its own descendants.
        foreach (var dentro in daGuardare)
        {
            // The containing folder may sit in the other group: a file under a folder deleted
            // permanently is dropped from the Recycle Bin list too. Protected folders are not in
            // the snapshot, so their contents stay.
            bool diUnaCartella = daGuardare.Any(su =>
                su.Cartella
                && !ReferenceEquals(su, dentro)
                && StaDentro(dentro.Percorso, su.Percorso));

            if (diUnaCartella)
            {
                piano.NelCestino.Remove(dentro);
                piano.PerSempre.Remove(dentro);
            }
        }

        return piano;
    }

    /// <summary>
    /// Se <paramref name="percorso"/> sta dentro <paramref name="cartella"/>, e non è
    /// la cartella stessa. Col confine del separatore, così «C:\temp» non guarda dentro
    /// «C:\tempo».
    /// </summary>
    private static bool StaDentro(string percorso, string cartella)
    {
        // Appending exactly one separator gives the boundary: "C:\temp\" matches "C:\temp\a.txt"
        // but not "C:\tempo", and the folder itself never matches because its path lacks the
        // trailing separator.
        string radice = cartella.TrimEnd('\\') + "\\";
        return percorso.StartsWith(radice, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>I primi nomi di un gruppo, con l'avviso di quanti restano fuori.</summary>
    public static string Nomi(ICollection<VoceDelLotto> voci)
    {
        if (voci.Count == 0) return "";

        string davanti = string.Join(", ", voci.Take(NomiPerEsteso)
            .Select(v => "“" + v.Nome + "”"));

        // With NomiPerEsteso = 6 and 9 items, six names are shown and restano is 3, giving "and 3
        // more"; with 6 or fewer items it is zero or negative and no tail is added.
        int restano = voci.Count - NomiPerEsteso;
        if (restano > 0)
            davanti += " " + (restano == 1 ? Loc.T("e un’altra", "and one more")
                                           : Loc.T("e altre {0}", "and {0} more", restano));

        return davanti;
    }

    private static string Quante(int n) => n == 1 ? Loc.T("1 voce", "1 item") : Loc.T("{0} voci", "{0} items", n);

    /// <summary>
    /// Le tre parti della domanda: che cosa si è scelto, come si recupera, e che
    /// cosa NON si recupera. Restituite come (titolo, testo, avviso).
    /// </summary>
    public static (string Titolo, string Testo, string Avviso) Domanda(PianoDelLotto piano)
    {
        var righe = new List<string>();

        // Non avviso che gira nel vuoto: se tutto ci sta nel Cestino, non c'è nulla
        // che non si recuperi, e dirlo sarebbe rassicurazione finta.
        string avviso = piano.ChiedeLaParola
            ? piano.NelCestino.Count == 0
                ? Loc.T("Eliminare {0} per sempre?",                        "Delete {0} permanently?",                Quante(piano.PerSempre.Count))
                : Loc.T("Eliminare {0}, di cui {1} per sempre?",            "Delete {0}, {1} of them permanently?",   Quante(piano.DaEliminare), piano.PerSempre.Count)
            : Loc.T("Spostare {0} nel Cestino?",                            "Move {0} to the Recycle Bin?",           Quante(piano.NelCestino.Count));

        // Each group gets its paragraph only when it is non-empty, so the text may be empty when
        // every item was protected.
        if (piano.NelCestino.Count > 0)
        {
            righe.Add(Loc.T(
                "Nel Cestino, si recuperano da lì ({0}, {1}): {2}.",
                "To the Recycle Bin, recoverable from there ({0}, {1}): {2}.",
                Quante(piano.NelCestino.Count), CleanupService.FormatBytes(piano.PesoNelCestino), Nomi(piano.NelCestino))
                + " " + Loc.T("Lo spazio si libera quando svuoti il Cestino.",
                              "The space is freed when you empty the Recycle Bin."));
        }

        if (piano.PerSempre.Count > 0)
        {
            righe.Add(Loc.T(
                "Per sempre, perché nel Cestino non ci stanno ({0}, {1}): {2}.",
                "Permanently, because they don't fit in the Recycle Bin ({0}, {1}): {2}.",
                Quante(piano.PerSempre.Count), CleanupService.FormatBytes(piano.PesoPerSempre), Nomi(piano.PerSempre)));
        }

        if (piano.Escluse.Count > 0)
        {
            righe.Add(Loc.T(
                "Restano fuori e non si toccano, perché sono cartelle di sistema o di base ({0}): {1}.",
                "Left out and not touched, because they are system or base folders ({0}): {1}.",
                Quante(piano.Escluse.Count), Nomi(piano.Escluse)));
        }

        string testo = string.Join("\n\n", righe);

        // The permanent-loss note is empty when nothing goes permanently, matching the question
        // that then asks only about the Recycle Bin.
        string nota = piano.ChiedeLaParola
            ? Loc.T("Le voci eliminate per sempre non vanno nel Cestino e non si recuperano più. Il loro spazio ({0}) si libera subito.",
                    "The items deleted permanently do not go to the Recycle Bin and can't be recovered. Their space ({0}) becomes available right away.",
                    CleanupService.FormatBytes(piano.PesoPerSempre))
            : "";

        return (avviso, testo, nota);
    }

    /// <summary>
    /// Esegue il piano e dice com'è finita ogni voce. Va chiamato lontano dal thread
    /// dell'interfaccia: in un lotto le eliminazioni sono tante.
    ///
    /// <paramref name="avanzamento"/> riceve (fatte, totali, voce) prima della voce
    /// che si sta guardando, con voce null a eliminazioni finite, per la barra.
    /// </summary>
    public static IReadOnlyList<EsitoDelLotto> Esegui(
        PianoDelLotto piano,
        Func<VoceDelLotto, EsitoCestino> nelCestino,
        Func<VoceDelLotto, EsitoDefinitivo> perSempre,
        Action<int, int, VoceDelLotto> avanzamento = null,
        CancellationToken ferma = default,
        int insieme = 1,
        Func<IReadOnlyList<VoceDelLotto>, ISet<string>> finiteNelCestino = null)
    {
        var esiti = new List<EsitoDelLotto>();

        // Protected items are reported first and never counted in the progress total, which covers
        // only DaEliminare.
        foreach (var v in piano.Escluse)
            esiti.Add(new EsitoDelLotto { Voce = v, Esito = EsitoVoceDelLotto.Protetta });

        int fatte = 0;
        int totale = piano.DaEliminare;
        var chiave = new object();   //la deve prendere una sola alla volta

        // Prima le voci del Cestino, su più giri insieme.
        var delCestino = SpostaNelCestino(piano, nelCestino, avanzamento, ferma, insieme, chiave, totale, ref fatte);

        // Le voci date per spostate che nel Cestino non si ritrovano sono andate
        // per sempre.
        if (finiteNelCestino != null)
        {
            // The Where index matches positions in NelCestino because SpostaNelCestino fills its
            // array in the same order, one slot per item.
            var controllarle = piano.NelCestino
                .Where((_, i) => delCestino[i] == EsitoVoceDelLotto.NelCestino)
                .ToList();

            ISet<string> rimaste = null;
            try
            {
                // The reread is skipped when nothing was reported as moved, so the callback never
                // receives an empty list.
                if (controllarle.Count > 0)
                    rimaste = finiteNelCestino(controllarle);
            }
            catch (Exception ex)
            {
                // If the Recycle Bin can't be reread, every "moved" result is kept as reported
                // rather than downgraded.
                Log.Warn("spazio", "lotto: Cestino non riletto: " + ex.Message);
            }

            // The lookup key is the path without trailing backslash, so the returned set must use
            // the same form.
            if (rimaste != null)
                for (int i = 0; i < delCestino.Length; i++)
                    if (delCestino[i] == EsitoVoceDelLotto.NelCestino
                        && !rimaste.Contains(piano.NelCestino[i].Percorso.TrimEnd('\\')))
                        delCestino[i] = EsitoVoceDelLotto.PerSempre;
        }

        for (int i = 0; i < delCestino.Length; i++)
            esiti.Add(new EsitoDelLotto { Voce = piano.NelCestino[i], Esito = delCestino[i] });

        foreach (var v in piano.PerSempre)
        {
            // After cancellation every remaining permanent item is still listed, as NonFatta, so
            // the result list always covers the whole plan.
            if (ferma.IsCancellationRequested)
            {
                esiti.Add(new EsitoDelLotto { Voce = v, Esito = EsitoVoceDelLotto.NonFatta });
                continue;
            }

            avanzamento?.Invoke(fatte, totale, v);

            EsitoVoceDelLotto esito;
            try
            {
                esito = perSempre(v) switch
                {
                    EsitoDefinitivo.Eliminata => EsitoVoceDelLotto.PerSempre,
                    EsitoDefinitivo.Protetta  => EsitoVoceDelLotto.Protetta,
                    _                         => EsitoVoceDelLotto.InParte,
                };
            }
            catch (Exception ex)
            {
                Log.Warn("spazio", "lotto: '" + v.Percorso + "' non eliminata: " + ex.Message);
                esito = EsitoVoceDelLotto.NonRiuscita;
            }

            esiti.Add(new EsitoDelLotto { Voce = v, Esito = esito });
            // Failed items count too: fatte tracks items handled, not items deleted, so the bar
            // always reaches the total.
            fatte++;
        }

        // The final call with a null item tells the caller the deletions are over, and it happens
        // even after cancellation.
        avanzamento?.Invoke(fatte, totale, null);
        return esiti;
    }

    private static EsitoVoceDelLotto[] SpostaNelCestino(
        PianoDelLotto piano,
        Func<VoceDelLotto, EsitoCestino> nelCestino,
        Action<int, int, VoceDelLotto> avanzamento,
        CancellationToken ferma,
        int insieme,
        object chiave,
        int totale,
        ref int fatte)
    {
        var esiti = new EsitoVoceDelLotto[piano.NelCestino.Count];
        // Starting at -1 lets Interlocked.Increment hand out 0 first; each index goes to exactly
        // one thread, so every slot in esiti has a single writer.
        int prossima = -1;            //la voce davanti, condivisa dai giri
        int finite = fatte;           //quante voci sono finite qua

        // Quanti giri insieme: almeno uno, e non più delle voci.
        int tenuteInTasca = Math.Clamp(insieme, 1, Math.Max(1, esiti.Length));

        var tanti = new System.Collections.Generic.List<Thread>();
        for (int g = 0; g < tenuteInTasca; g++)
        {
            var giro = new Thread(() =>
            {
                while (true)
                {
                    int i = Interlocked.Increment(ref prossima);
                    if (i >= esiti.Length) return;

                    var v = piano.NelCestino[i];

                    if (ferma.IsCancellationRequested)
                    {
                        esiti[i] = EsitoVoceDelLotto.NonFatta;
                        continue;
                    }

                    lock (chiave)
                    {
                        // The lock keeps progress callbacks from overlapping across threads; the
                        // count passed may lag behind items still in flight.
                        avanzamento?.Invoke(finite, totale, v);
                    }

                    try
                    {
                        esiti[i] = nelCestino(v) switch
                        {
                            EsitoCestino.Spostata          => EsitoVoceDelLotto.NelCestino,
                            EsitoCestino.EliminataPerSempre => EsitoVoceDelLotto.PerSempre,
                            EsitoCestino.Protetta          => EsitoVoceDelLotto.Protetta,
                            EsitoCestino.NonCiSta          => EsitoVoceDelLotto.NonCiStava,
                            _                             => EsitoVoceDelLotto.NonRiuscita,
                        };
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("spazio", "lotto: '" + v.Percorso + "' non spostata: " + ex.Message);
                        esiti[i] = EsitoVoceDelLotto.NonRiuscita;
                    }

                    // finite starts from the caller's count, so the progress after the Recycle Bin
                    // phase continues from where fatte was.
                    lock (chiave) { finite++; }
                }
            })
            {
                IsBackground = true,
                Name = "sposta-nel-cestino-" + g,
            };
            // Each thread needs a single-threaded apartment for the shell file operation; it must
            // be set before Start.
            giro.SetApartmentState(ApartmentState.STA);  // IFileOperation vuole il suo
            giro.Start();
            tanti.Add(giro);
        }

        // Join before copying finite back, otherwise fatte could miss items still being handled
        // and esiti could be read half filled.
        foreach (var g in tanti) g.Join();

        fatte = finite;
        return esiti;
    }

    /// <summary>
    /// Com'è finita una voce, in una riga letta da chi la deve sapere: niente tecnico.
    /// </summary>
    public static string FraseDellaVoce(EsitoDelLotto e)
    {
        // A negative size counts as zero, so an unknown weight shows as 0 rather than a negative
        // amount.
        string misura = CleanupService.FormatBytes(Math.Max(0, e.Voce.Peso));

        return e.Esito switch
        {
            EsitoVoceDelLotto.NelCestino  => Loc.T("nel Cestino ({0}): si recupera da lì", "in the Recycle Bin ({0}): recoverable from there", misura),
            EsitoVoceDelLotto.PerSempre   => Loc.T("eliminata per sempre ({0}): spazio già libero", "deleted permanently ({0}): space already free", misura),
            EsitoVoceDelLotto.InParte     => Loc.T("eliminata solo in parte: un file è aperto in un programma o manca il permesso; il resto è ancora lì", "only partly deleted: a file is open in a program or permission is missing; the rest is still there"),
            EsitoVoceDelLotto.Protetta    => Loc.T("non toccata: è una cartella di sistema o di base", "not touched: it's a system or base folder"),
            EsitoVoceDelLotto.NonCiStava  => Loc.T("non toccata: nel Cestino non ci sta, Windows l’avrebbe cancellata per sempre", "not touched: it doesn't fit in the Recycle Bin, Windows would have deleted it for good"),
            EsitoVoceDelLotto.NonFatta    => Loc.T("non toccata: l’eliminazione è stata fermata prima", "not touched: the deletion was stopped before"),
            _                             => Loc.T("ancora lì: un file è aperto in un programma o manca il permesso", "still there: a file is open in a program or permission is missing"),
        };
    }

    /// <summary>Il resoconto finale di un blocco di eliminazioni terminate, in testo aperto.</summary>
    public static string Riepilogo(IReadOnlyList<EsitoDelLotto> esiti)
    {
        var nelCestino = esiti.Where(e => e.Esito == EsitoVoceDelLotto.NelCestino).ToList();
        var perSempre  = esiti.Where(e => e.Esito == EsitoVoceDelLotto.PerSempre).ToList();
        // Everything that isn't Protetta counts as chosen, including items the plan sent to
        // deletion that the delete call then reported protected.
        int scelte     = esiti.Count(e => e.Esito != EsitoVoceDelLotto.Protetta);
        int protette   = esiti.Count - scelte;
        int fatte      = nelCestino.Count + perSempre.Count;
        // nonFatte gathers InParte, NonCiStava, NonFatta and NonRiuscita together; the per-item
        // reasons come from FraseDellaVoce.
        int nonFatte   = scelte - fatte;

        var righe = new List<string>();

        righe.Add(scelte == 0 ? Loc.T("Nessuna voce eliminata.", "No items deleted.")
                : fatte == scelte ? (fatte == 1 ? Loc.T("1 voce eliminata.", "1 item deleted.") : Loc.T("{0} voci eliminate.", "{0} items deleted.", fatte))
                : Loc.T("Eliminate {0} voci su {1}.", "{0} of {1} items deleted.", fatte, scelte));

        if (perSempre.Count > 0)
        {
            righe.Add(Loc.T(
                "Spazio già libero: {0} ({1} per sempre).",
                "Space already free: {0} ({1} permanently).",
                CleanupService.FormatBytes(perSempre.Sum(e => Math.Max(0, e.Voce.Peso))), Quante(perSempre.Count)));
        }

        if (nelCestino.Count > 0)
        {
            righe.Add(Loc.T(
                "Nel Cestino: {0} ({1}); si recuperano da lì, e lo spazio si libera quando lo svuoti.",
                "In the Recycle Bin: {0} ({1}); recoverable from there, and the space is freed when you empty it.",
                CleanupService.FormatBytes(nelCestino.Sum(e => Math.Max(0, e.Voce.Peso))), Quante(nelCestino.Count)));
        }

        if (nonFatte > 0)
            righe.Add(nonFatte == 1 ? Loc.T("1 voce non si è eliminata: il perché è qui sotto.", "1 item wasn't deleted: the reason is below.")
                                   : Loc.T("{0} voci non si sono eliminate: il perché è qui sotto.", "{0} items weren't deleted: the reasons are below.", nonFatte));

        if (protette > 0)
            righe.Add(protette == 1 ? Loc.T("1 voce protetta è rimasta fuori.", "1 protected item was left out.")
                                   : Loc.T("{0} voci protette sono rimaste fuori.", "{0} protected items were left out.", protette));

        return string.Join(" ", righe);
    }
}
