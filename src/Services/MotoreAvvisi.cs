using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BraleTra.Helpers;
using BraleTra.Services.Risoluzioni;

namespace BraleTra.Services;

public static class MotoreAvvisi
{
    // ════════ SOGLIE (valgono per qualsiasi utente) ════════
    public const int GiorniDiSilenzio = 7;            // tra un avviso e l'altro, in condizioni uguali
    public const int GiorniSePeggiora = 2;            // se peggiora, non aspetta una settimana
    public const double SpazioFrazioneMinima = 0.10;  // sotto il 10% libero
    public const double ServizioOreMinime = 6.0;      // fermo per 6+ ore
    public const double SpazioGbMinimi = 10.0;
    public const int BackupGiorniMax = 14;            // oltre 14 giorni senza backup
    public const int SaluteCaloNetto = 15;            // -15 punti in 7 giorni
    public const int SaluteGiorniConfronto = 7;
    public const int SaluteSogliaBassa = 75;
    // Più programmi che partono da soli.
    public const int AvvioAumentoMinimo = 5;
    public const int AvvioGiorniConfronto = 14;
    // Misura stantia: sopra questi giorni il dato del disco è datato e l'avviso non parte.
    public const int DiscoMisuraStantiaGiorni = 21;
    // Crash ricorrente: 5 episodi al livello base, +1 livello ogni 5 in più.
    // La soglia vive qui, non nella pagina.
    public const int CrashEpisodiPerAvviso = 5;
    public const int CrashEpisodiPerLivello = 5;
    // L'avviso parla di adesso, non di un blocco di due anni fa.
    public const int CrashRecenteGiorni = 7;
    // Batteria: sotto il 60% di capacità, e mai su una misura sola.
    public const double BatteriaSaluteMinima = 60.0;
    public const int BatteriaMisureMinime = 3;
    // Backup: "non risulta" non è "non esiste".
    public const int CopieGiorniMax = 30;
    public const int LivelloGrave = 3;

    /// <summary>Legge le letture e decide quali avvisi ci sono adesso, nell'ordine giusto.</summary>
    public static List<AvvisoDaMostrare> Condizioni(LettureAvvisi l)
        => Condizioni(l, null);

    /// <summary>
    /// Soglie personalizzate: senza soglie si usano i valori predefiniti di questa classe.
    ///
    /// Le condizioni dal diario restano vuote finché il diario non si legge:
    /// un diario letto male non deve mai cambiare la trafila.
    /// </summary>
    public static List<AvvisoDaMostrare> Condizioni(LettureAvvisi l, SoglieSentinella? soglie)
    {
        // The list order follows the order of the Aggiungi calls. Insieme later re-sorts by
        // TuttiITipi.
        var lista = new List<AvvisoDaMostrare>();
        if (l == null)
            return lista;

        // Il disco viene prima di tutto.
        Aggiungi(lista, CondizioneDisco(l));
        Aggiungi(lista, CondizioneSpazio(l, soglie));

        // Il disco che cede è un'urgenza che passa avanti a qualsiasi copia.
        Aggiungi(lista, CondizioneBackup(l) ?? CondizioneImmagini(l));
        Aggiungi(lista, CondizioneServizio(l));
        Aggiungi(lista, CondizioneCrash(l));
        Aggiungi(lista, CondizionePeriferica(l));
        Aggiungi(lista, CondizioneBatteria(l));
        Aggiungi(lista, CondizioneSalute(l, soglie));
        Aggiungi(lista, CondizioneAvvio(l, soglie));
        Aggiungi(lista, GuardianoNelTempo.CondizioneLentezza(l.Diario, l.Lentezza));

        // Dal diario storico.
        Aggiungi(lista, GuardianoNelTempo.CondizioneSpazioInCalo(l.Diario, soglie)
                        ?? GuardianoNelTempo.CondizioneSpazioAltriDischi(l.Diario, l.LetteraDiWindows,
                               l.BackupConfigurato ? l.BackupDestinazione : ""));
        Aggiungi(lista, GuardianoNelTempo.CondizioneErroriInAumento(l.Diario));
        Aggiungi(lista, GuardianoNelTempo.CondizioneBatteriaInCalo(l.Diario));
        return lista;
    }

    /// <summary>
    /// Il tipo si marca non sentito soltanto quando la sua lettura MANCA (null, valore
    /// negativo): le condizioni che non hanno letture proprie (Errori, Lentezza, i fermi
    /// nel tempo) non chiedono nulla, e decidere domani non deve riscrivere ieri.
    /// </summary>
    internal static HashSet<TipoAvviso> NonValutabili(LettureAvvisi? l)
    {
        var r = new HashSet<TipoAvviso>();
        // Null readings mark every type as not assessable, so Decidi leaves all memory as it is.
        if (l == null) { foreach (var t in TuttiITipi) r.Add(t); return r; }
        if (l.ServiziFermi == null) r.Add(TipoAvviso.Servizio);
        if (l.SpazioLiberoGb < 0 || l.SpazioTotaleGb <= 0) r.Add(TipoAvviso.Spazio);
        // This uses the same staleness rule as CondizioneDisco, so a stale disk measure never
        // clears the disk memory.
        if (l.DiscoMisuraGiorniFa < 0
            || l.DiscoMisuraGiorniFa > DiscoMisuraStantiaGiorni) r.Add(TipoAvviso.Disco);
        // Senza misura dei crash la condizione decade.
        if (!l.CrashMisurato) r.Add(TipoAvviso.Crash);
        return r;
    }

    /// <summary>
    /// Servizi Windows fermi. Parte a 6 ore: molti servizi restano fermi
    /// per poco tempo di proposito.
    /// </summary>
    public static AvvisoDaMostrare? CondizioneServizio(LettureAvvisi l)
    {
        if (l == null || l.ServiziFermi == null) return null;

        var fermi = l.ServiziFermi
            .Where(f => f != null && f.Chiave.Length > 0 && f.OreFermo >= ServizioOreMinime)
            .OrderByDescending(f => f.OreFermo)
            .ToList();
        if (fermi.Count == 0) return null;

        var uno = fermi[0];
        // The hours are floored. For 49.9 hours the title says 2 days, from 49 / 24 = 2.
        int ore = (int)Math.Floor(uno.OreFermo);
        string altri = fermi.Count > 1
            ? " " + (fermi.Count == 2 ? Loc.T("Ce n'è un altro fermo.", "Another one is stopped too.") : Loc.T("Ce ne sono altri {0} fermi.", "{0} others are stopped too.", fermi.Count - 1))
            : "";

        return new AvvisoDaMostrare
        {
            Tipo = TipoAvviso.Servizio,
            Titolo = ore >= 24
                ? Loc.N(ore / 24, "Il servizio {1} è fermo da 1 giorno", "Il servizio {1} è fermo da {0} giorni", "The {1} service has been stopped for 1 day", "The {1} service has been stopped for {0} days", uno.Nome)
                : Loc.T("Il servizio {0} è fermo da {1} ore", "The {0} service has been stopped for {1} hours", uno.Nome, ore),
            Testo = Loc.T("Per impostazione predefinita parte da solo; {0}.{1} BraleTra lo può far ripartire: chiede prima.",
                          "By default it starts on its own; {0}.{1} BraleTra can restart it after asking you.",
                          uno.CosaServe, (string.IsNullOrWhiteSpace(uno.Storia) ? "" : " " + uno.Storia.Trim()) + altri),
            Pagina = "DiagnosticPage",
            Risoluzione = ChiaviRisoluzione.Servizio("servizio.avvia", uno.Chiave),
            Impronta = uno.Chiave,
            Livello = fermi.Count > 1 ? 2 : 1,
        };
    }

    private static void Aggiungi(List<AvvisoDaMostrare> lista, AvvisoDaMostrare? a)
    {
        if (a != null) lista.Add(a);
    }

    /// <summary>
    /// Lo spazio libero è una FRAZIONE, non un numero assoluto.
    /// </summary>
    public static AvvisoDaMostrare? CondizioneSpazio(LettureAvvisi l) => CondizioneSpazio(l, null);

    /// <summary>
    /// La soglia in percentuale viene dal record SoglieSentinella. Il livello severo dello
    /// spazio resta qui, perché è una misura in GB: sotto i 5 GB severo, sotto i 2 critico.
    /// </summary>
    public static AvvisoDaMostrare? CondizioneSpazio(LettureAvvisi l, SoglieSentinella? soglie)
    {
        // A negative free space or a total of zero or less means no reading. It returns null,
        // never a division by zero.
        if (l == null || l.SpazioLiberoGb < 0 || l.SpazioTotaleGb <= 0) return null;
        // The custom threshold is a percentage, so 10 becomes the fraction 0.10.
        double frazioneLimite = soglie != null ? soglie.SpazioPercentoLibero / 100.0 : SpazioFrazioneMinima;
        double frazione = l.SpazioLiberoGb / l.SpazioTotaleGb;
        // The alert never fires with 50 GB or more free, even when the fraction is below the
        // limit. For example, 60 GB free on 1 TB is 6%.
        if (frazione >= frazioneLimite || l.SpazioLiberoGb >= 50) return null;

        bool daSistemare = Soglie.LivelloDisco(l.SpazioLiberoGb, l.SpazioTotaleGb) == "da-sistemare";

        int livello = 1;
        // With a limit of 0.10: below 5% or under 5 GB free gives level 2, and below 2% or under 2
        // GB free gives level 3. Either condition is enough.
        if (frazione < frazioneLimite / 2 || l.SpazioLiberoGb < 5) livello = 2;
        if (frazione < frazioneLimite / 5 || l.SpazioLiberoGb < 2) livello = 3;

        // Se la pulizia è già stata fatta, l'avviso propone il passo successivo
        // o tace quando non resta nulla da togliere.
        var liberabili = new MisureDelleAzioni { ByteDaPulire = InventarioPulizia.SePronta()?.ByteTemporaneiDiSistema };
        // After a cleanup has been done, the alert either suggests the next step with no one-click
        // fix, or returns null when nothing is left to remove.
        if (AzioniFatte.Correnti.GiaFatta("area:spazio", liberabili, out PassoSuccessivo passo, out bool tutto))
            return tutto ? null : new AvvisoDaMostrare
            {
                Tipo = TipoAvviso.Spazio,
                Titolo = Loc.T("Lo spazio sta per finire", "Disk space is running out"),
                Testo = passo.Frase,
                Pagina = passo.Pagina?.Name ?? "PuliziaPage",
                Risoluzione = "",
                Livello = livello,
                DaSistemare = daSistemare,
            };

        return new AvvisoDaMostrare
        {
            Tipo = TipoAvviso.Spazio,
            Titolo = Loc.T("Lo spazio sta per finire", "Disk space is running out"),
            Testo = Loc.T("Sul disco di Windows restano {0} liberi su {1} ({2}%). Con così poco spazio Windows rallenta e gli aggiornamenti possono fallire.",
                          "Only {0} of {1} is free on the Windows drive ({2}%). With so little space, Windows slows down and updates can fail.",
                          TestiVitali.Gb(l.SpazioLiberoGb), Numero(l.SpazioTotaleGb), Math.Round(frazione * 100)),
            Pagina = "PuliziaPage",
            Risoluzione = "spazio.pulizia",
            Livello = livello,
            DaSistemare = daSistemare,
        };
    }

    /// <summary>
    /// Backup che non riesce o che non parte più. Tre casi diversi:
    /// non è mai riuscito, non parte più, e fallisce.
    ///
    /// Un backup "fermo" a -1 giorni viene da un orologio sballato e non è un dato
    /// da cui concludere nulla.
    /// </summary>
    public static AvvisoDaMostrare? CondizioneBackup(LettureAvvisi l)
    {
        // Backup non impostato: si guarda se esiste una copia dei file.
        if (l != null && !l.BackupConfigurato)
            return CondizioneNessunaCopia(l!);

        if (l == null || !l.BackupConfigurato) return null;

        // Protetto da altro: BraleTra non riesce a leggere la copia, ma un altro
        // backup copre i tuoi file. Di' il vero, senza allarme.
        string protettoDa = (l.BackupProtettoDa ?? "").Trim();
        // When another backup covers the data, only a BraleTra failure is reported, and only at
        // level 1. Staleness is ignored.
        if (protettoDa.Length > 0)
        {
            if (!l.BackupUltimoFallito && !l.BackupMaiRiuscito) return null;
            return new AvvisoDaMostrare
            {
                Tipo = TipoAvviso.Backup,
                Titolo = Loc.T("Il backup di BraleTra non riesce", "The BraleTra backup isn't working"),
                Testo = Loc.T("I dati risultano protetti da {0}, ma il backup impostato in BraleTra non riesce. Se si usa solo {0}, si può togliere.",
                              "Your data shows as protected by {0}, but the backup set up in BraleTra isn't working. If you only use {0}, you can remove it.", protettoDa),
                Pagina = "BackupPage",
                Impronta = "altrove-braletra-fermo",
                Livello = 1,
            };
        }

        if (l.BackupUltimoFallito)
        {
            string dettaglio = (l.BackupDettaglioErrore ?? "").Trim();
            // The error detail is cut to 120 characters plus an ellipsis so the alert text stays
            // short.
            if (dettaglio.Length > 120) dettaglio = dettaglio.Substring(0, 120) + "…";
            return new AvvisoDaMostrare
            {
                Tipo = TipoAvviso.Backup,
                Titolo = Loc.T("Il backup non è riuscito", "The backup failed"),
                Testo = dettaglio.Length > 0
                    ? Loc.T("L'ultimo backup si è fermato con un errore: {0}", "The last backup stopped with an error: {0}", dettaglio)
                    : Loc.T("L'ultimo backup si è fermato con un errore. I file non sono al sicuro finché non riesce.", "The last backup stopped with an error. Your files aren't safe until it succeeds."),
                Pagina = "BackupPage",
                Impronta = "fallito",
                Livello = 1,
                DaSistemare = true,
            };
        }

        if (l.BackupMaiRiuscito)
        {
            // Se la causa è nota, la frase parte da lì.
            string causa = (l.BackupCausa ?? "").Trim();
            return new AvvisoDaMostrare
            {
                Tipo = TipoAvviso.Backup,
                Titolo = Loc.T("Il backup non ha mai fatto una copia", "The backup has never made a copy"),
                Testo = (causa.Length > 0 ? char.ToUpper(causa[0]) + causa.Substring(1) + ". " : "")
                        + Loc.T("Finché non riesce, i tuoi file non hanno una copia.", "Until it succeeds, your files have no copy."),
                Pagina = "BackupPage",
                Impronta = "mai-riuscito",
                Livello = 2,
            };
        }

        // An explicit BackupFermo value has priority. Only when it is null does the age of 14 days
        // or more decide.
        if (!(l.BackupFermo ?? l.BackupGiorniFa >= BackupGiorniMax)) return null;
        if (l.BackupGiorniFa < 0) return null;   // lettura guasta (es. orologio sballato): niente falsi positivi

        string ultimaData = l.BackupUltimo != null ? l.BackupUltimo.Value.ToString(Loc.FormatoData("dd/MM/yyyy"), Loc.CulturaDelleDate) : "";
        return new AvvisoDaMostrare
        {
            Tipo = TipoAvviso.Backup,
            Titolo = Loc.N(l.BackupGiorniFa, "Il backup è fermo da 1 giorno", "Il backup è fermo da {0} giorni", "No backup has run for 1 day", "No backup has run for {0} days"),
            Testo = ultimaData.Length > 0
                ? Loc.T("L'ultimo backup riuscito è del {0}. Da allora i file nuovi non hanno una copia.", "The last successful backup was on {0}. Since then, new files have no copy.", ultimaData)
                : Loc.T("Da allora i file nuovi non hanno una copia.", "Since then, new files have no copy."),
            Pagina = "BackupPage",
            Impronta = "fermo",
            Livello = l.BackupGiorniFa < 28 ? 1 : 2,
        };
    }

    /// <summary>
    /// Immagini di sistema che occupano troppo del disco su cui vengono salvate.
    /// </summary>
    public static AvvisoDaMostrare? CondizioneImmagini(LettureAvvisi? l)
    {
        MisuraImmagini? m = l?.Immagini;
        if (m == null) return null;
        SpazioImmagini caso = DoveVannoIBackup.Valuta(m.ByteImmagini, m.TotaleDisco, m.LiberoDisco);
        if (caso == SpazioImmagini.Sufficiente) return null;

        // Network destinations keep the full path, while local ones are reduced to the drive. The
        // fingerprint changes with the destination.
        string lettera = m.InRete ? m.Destinazione : DoveVannoIBackup.Disco(m.Destinazione);
        return new AvvisoDaMostrare
        {
            Tipo = TipoAvviso.Backup,
            Titolo = caso == SpazioImmagini.Riempie
                ? Loc.T("Le immagini di sistema stanno riempiendo il disco {0}", "System images are filling drive {0}", lettera)
                : Loc.T("L'immagine di sistema occupa gran parte del disco {0}", "The system image takes most of drive {0}", lettera),
            Testo = DoveVannoIBackup.AvvisoSpazio(m),
            Pagina = "BackupPage",
            Impronta = "immagini-" + lettera,
            Livello = caso == SpazioImmagini.Riempie ? 2 : 1,
        };
    }

    /// <summary>
    /// "Non risulta una copia del computer": il caso senza ALCUNA copia recente.
    /// </summary>
    public static AvvisoDaMostrare? CondizioneNessunaCopia(LettureAvvisi l)
    {
        FattiCopie? copie = l?.Copie;
        // The function only applies without a configured backup and when the user has not excluded
        // the check.
        if (copie == null || l!.BackupConfigurato || l.CopieEsclusa) return null;

        StradaDiCopia[] strade = new[] { copie.BraleTra, copie.Cronologia, copie.OneDrive };
        // If any source of copies is missing or unread, the function stays silent: an unread copy
        // does not mean there is no copy.
        if (strade.Any(s => s == null || s.Stato == StatoStrada.NonLetta)) return null;
        if (copie.OneDrive.Stato == StatoStrada.Presente) return null;

        // Solo se la voce delle copie toglie punti al punteggio.
        if (!PunteggioNuoviControlli.TogliePunti(CopiaDeiFile.Voce(copie))) return null;

        // The newest date among the sources that are present decides. A source without a date does
        // not count.
        DateTime? ultima = strade
            .Where(s => s.Stato == StatoStrada.Presente && s.Ultima.HasValue)
            .Select(s => s.Ultima).OrderByDescending(d => d).FirstOrDefault();
        // The count is based on calendar days and is clamped at 0 so that a future date never
        // gives a negative number.
        int giorni = ultima.HasValue ? Math.Max(0, (int)(copie.Adesso.Date - ultima.Value.Date).TotalDays) : -1;
        // A copy younger than 30 days suppresses the alert. When no dates are known at all, the
        // alert always fires, without a day count.
        if (ultima.HasValue && giorni < CopieGiorniMax) return null;

        return new AvvisoDaMostrare
        {
            Tipo = TipoAvviso.Backup,
            Titolo = ultima.HasValue
                ? Loc.N(giorni, "Non risulta una copia dei tuoi file da 1 giorno", "Non risulta una copia dei tuoi file da {0} giorni", "No copy of your files for 1 day", "No copy of your files for {0} days")
                : Loc.T("Non risulta una copia dei tuoi file", "No copy of your files found"),
            Testo = Loc.T("Senza una copia, se il disco si rompe o un file si rovina, non c'è modo di riaverlo. Con un disco esterno BraleTra fa la copia in un clic.",
                          "Without a copy, if the drive fails or a file gets damaged, there's no way to get it back. With an external drive, BraleTra makes the copy in one click."),
            Pagina = "BackupPage",
            Risoluzione = "backup.copia",
            Impronta = "nessuna-copia",
            Livello = 1,
            UnaVoltaSola = true,
        };
    }

    /// <summary>
    /// Il punteggio di salute è sceso di molto rispetto ad almeno una settimana fa.
    /// </summary>
    public static AvvisoDaMostrare? CondizioneSalute(LettureAvvisi l) => CondizioneSalute(l, null);

    public static AvvisoDaMostrare? CondizioneSalute(LettureAvvisi l, SoglieSentinella? soglie)
    {
        int calo = soglie != null ? soglie.SaluteCalo : SaluteCaloNetto;
        var h = l?.Salute;
        if (h == null || h.Count < 2) return null;

        var punti = h
            .Where(p => p != null && !string.IsNullOrWhiteSpace(p.Date))
            .OrderBy(p => p.Date, StringComparer.Ordinal)
            .ToList();
        if (punti.Count < 2) return null;

        var ultimo = punti[^1];
        // Only a current score below 75 can trigger the alert, however large the drop.
        if (ultimo.Score >= SaluteSogliaBassa) return null;

        // Il punto più recente che sia almeno a 7 giorni di distanza: il confronto
        // parla di settimane, non del giorno prima.
        HealthPoint? vecchio = null;
        // The loop walks back to the newest point that is at least 7 days older than the last one.
        // If no point is old enough, nothing is compared.
        for (int i = punti.Count - 2; i >= 0; i--)
        {
            if (GiorniTra(punti[i].Date, ultimo.Date) >= SaluteGiorniConfronto)
            {
                vecchio = punti[i];
                break;
            }
        }
        if (vecchio == null) return null;
        // With the default drop of 15, a score that goes from 80 to 65 fires the alert and one
        // that goes from 80 to 66 does not. Below 50 the level is 2.
        if (vecchio.Score - ultimo.Score < calo) return null;

        return new AvvisoDaMostrare
        {
            Tipo = TipoAvviso.Salute,
            Titolo = Loc.T("La salute del computer è scesa", "Your computer's health has dropped"),
            Testo = Loc.T("Il punteggio è passato da {0}/100 a {1}/100 in {2} giorni. Di solito è l'effetto sommato di spazio, avvio o errori.",
                          "The score went from {0}/100 to {1}/100 in {2} days. Usually it's the combined effect of disk space, startup, or errors.",
                          vecchio.Score, ultimo.Score, GiorniTra(vecchio.Date, ultimo.Date)),
            Pagina = "HealthTrendPage",
            Livello = ultimo.Score < 50 ? 2 : 1,
        };
    }

    /// <summary>
    /// Troppi programmi che partono da soli: +5 programmi di avvio in 14 giorni.
    /// Confronta il punto più recente con il più recente che sia ad almeno 14 giorni
    /// di distanza, e nomina quali voci sono arrivate nel frattempo.
    /// </summary>
    public static AvvisoDaMostrare? CondizioneAvvio(LettureAvvisi l) => CondizioneAvvio(l, null);

    public static AvvisoDaMostrare? CondizioneAvvio(LettureAvvisi l, SoglieSentinella? soglie)
    {
        int aumento = soglie != null ? soglie.AvvioAumento : AvvioAumentoMinimo;
        var punti = l?.Diario;
        if (punti == null || punti.Count < 2) return null;

        var ordinati = punti
            .Where(p => p != null && !string.IsNullOrWhiteSpace(p.Date) && p.StartupCount >= 0)
            .OrderBy(p => p.Date, StringComparer.Ordinal)
            .ToList();
        if (ordinati.Count < 2) return null;

        var ultimo = ordinati[^1];
        DiarioPoint? vecchio = null;
        for (int i = ordinati.Count - 2; i >= 0; i--)
        {
            if (GiorniTra(ordinati[i].Date, ultimo.Date) >= AvvioGiorniConfronto)
            {
                vecchio = ordinati[i];
                break;
            }
        }
        if (vecchio == null) return null;
        if (ultimo.StartupCount - vecchio.StartupCount < aumento) return null;

        var nuovi = (ultimo.StartupNames ?? new List<string>())
            .Except(vecchio.StartupNames ?? new List<string>(), StringComparer.OrdinalIgnoreCase)
            .Take(3)
            .ToList();
        string quali = nuovi.Count > 0
            ? " " + Loc.T("Tra i nuovi:", "Among the new ones:") + " " + string.Join(", ", nuovi.Select(ultimo.NomeInAvvio)) + "."
            : "";

        return new AvvisoDaMostrare
        {
            Tipo = TipoAvviso.Avvio,
            Titolo = Loc.T("Più programmi partono da soli", "More programs start on their own"),
            Testo = Loc.T("I programmi che partono con Windows sono passati da {0} a {1} in {2} giorni: l'accensione si allunga.",
                          "Programs starting with Windows went from {0} to {1} in {2} days: boot takes longer.",
                          vecchio.StartupCount, ultimo.StartupCount, GiorniTra(vecchio.Date, ultimo.Date)) + quali,
            Pagina = "StartupPage",
            Livello = (ultimo.StartupCount - vecchio.StartupCount) >= aumento * 2 ? 2 : 1,
        };
    }

    /// <summary>
    /// Il disco cede davvero: segnale di pre-guasto o contatore in aumento.
    /// La misura non vale se è ferma da più di tre settimane.
    /// </summary>
    public static AvvisoDaMostrare? CondizioneDisco(LettureAvvisi l)
    {
        if (l == null) return null;
        // A disk measure that is negative or older than 21 days produces no alert. NonValutabili
        // uses the same bound, so the memory is kept.
        if (l.DiscoMisuraGiorniFa < 0 || l.DiscoMisuraGiorniFa > DiscoMisuraStantiaGiorni) return null;

        string nome = (l.DiscoNome ?? "").Trim();
        if (nome.Length == 0) return null;

        string frase = FraseDellaCopia(l, out string cura);
        if (frase.Length > 0) frase = " " + frase;

        // Il pre-guasto segnalato dal disco stesso.
        if (l.DiscoPreGuasto == 1)
        {
            return new AvvisoDaMostrare
            {
                Tipo = TipoAvviso.Disco,
                Titolo = Loc.T("Il disco segnala un possibile guasto", "The drive reports a possible failure"),
                Testo = Loc.T("{0} ha alzato da solo il segnale di pre-guasto: è il disco a dirlo, non una stima di BraleTra. Conviene copiare subito i dati importanti.",
                              "{0} raised its own pre-failure flag: this comes from the drive itself, not from a BraleTra estimate. Copy your important data right away.", nome) + frase,
                Pagina = "PrevisionePage",
                Risoluzione = cura,
                Impronta = nome + "/pre-guasto",
                Livello = LivelloGrave,
                DaSistemare = true,
            };
        }

        // A previous counter that is negative means there was no earlier figure. An unchanged or
        // lower counter is not a worsening.
        if (l.DiscoContatorePrima < 0) return null;                  // rilettura fatta, senza cifra
        if (l.DiscoContatoreAdesso <= l.DiscoContatorePrima) return null;
        string quale = (l.DiscoContatore ?? "").Trim();
        if (quale.Length == 0) return null;

        string periodo = l.DiscoContatoreGiorni > 0 ? " " + Loc.N(l.DiscoContatoreGiorni, "Aumento misurato in 1 giorno di osservazione.", "Aumento misurato in {0} giorni di osservazione.", "Increase measured over 1 day of observation.", "Increase measured over {0} days of observation.") : "";

        return new AvvisoDaMostrare
        {
            Tipo = TipoAvviso.Disco,
            Titolo = l.DiscoPeggioramentoGrave
                ? Loc.T("Il disco sta peggiorando", "The drive is getting worse")
                : Loc.T("Il collegamento del disco dà errori", "The drive connection is reporting errors"),
            // Si distingue tra disco e collegamento: un peggioramento grave parla del disco,
            // altrimenti il contatore parla del cavo.
            Testo = (l.DiscoPeggioramentoGrave
                ? Loc.T("{0}: {1} erano {2}, oggi sono {3}.{4} È il segnale che precede più spesso una perdita di dati: conviene fare subito una copia dei dati importanti.",
                        "{0}: {1} were {2}, today they're {3}.{4} This is the signal that most often comes before data loss: back up your important data now.", nome, quale.ToLowerInvariant(), l.DiscoContatorePrima, l.DiscoContatoreAdesso, periodo)
                : Loc.T("{0}: {1} erano {2}, oggi sono {3}.{4} Questo contatore parla del cavo dati, non del disco: va controllato prima di pensare a un guasto.",
                        "{0}: {1} were {2}, today they're {3}.{4} This counter is about the data cable, not the drive: check the cable before assuming a failure.", nome, quale.ToLowerInvariant(), l.DiscoContatorePrima, l.DiscoContatoreAdesso, periodo)) + frase,
            Pagina = "PrevisionePage",
            Risoluzione = cura,
            Impronta = nome + "/" + quale,
            Livello = l.DiscoPeggioramentoGrave ? 2 : 1,
        };
    }

    /// <summary>
    /// La frase sulla copia e, fuori, quale strada la cura.
    ///
    /// Con un backup impostato si GIUDICA la destinazione: sul disco che cede, o sullo
    /// stesso disco dei file, la copia non tiene i file al sicuro e lo si dice; su un altro
    /// disco o in rete si parla della copia di salvataggio. Senza backup impostato si dice
    /// che una copia non c'è.
    /// </summary>
    // Internal: anche la notifica della barra porta la stessa frase del disco.
    internal static string FraseDellaCopia(LettureAvvisi? l, out string cura)
    {
        // The default fix is set before any early return, so `cura` always has a value.
        cura = "backup.copia";
        if (l == null) return "";

        // Le lettere dei dischi veri servono a capire dove sta la destinazione.
        var lettereDischi = CopiaDiSalvataggio.Lettere(l.DiscoLettere);
        string destinazione = l.BackupConfigurato ? l.BackupDestinazione ?? "" : "";
        var giudizio = CopiaDiSalvataggio.Giudica(destinazione,
            lettereDischi.Count > 0 ? lettereDischi : null);
        // When the drive is neither reporting pre-failure nor getting much worse, a destination on
        // that drive is described as the same drive as the files, not as the failing one.
        if (l.DiscoPreGuasto != 1 && !l.DiscoPeggioramentoGrave
            && giudizio == GiudizioDestinazione.SulDiscoCheCede)
            giudizio = GiudizioDestinazione.SulloStessoDiscoDeiFile;

        switch (giudizio)
        {
            case GiudizioDestinazione.NonConfigurata:
            case GiudizioDestinazione.SulDiscoCheCede:
            case GiudizioDestinazione.SulloStessoDiscoDeiFile:
                return CopiaDiSalvataggio.Frase(giudizio, destinazione);
            case GiudizioDestinazione.NonSo:
                string lDir = CopiaDiSalvataggio.LetteraDi(destinazione);
                return Loc.T("Non è possibile stabilire se la destinazione del backup ({0}) si trova su questo stesso disco: conviene controllare dove si trova prima di fidarsi di quella copia.",
                             "BraleTra can't tell whether the backup destination ({0}) is on this same drive: check where it is before relying on that copy.",
                             lDir.Length > 0 ? lDir : Loc.T("una cartella", "a folder"));
        }

        // Destinazione su un altro posto: la cura diventa la copia di salvataggio.
        cura = "backup.salvataggio";
        string dove = giudizio == GiudizioDestinazione.Rete
            ? Loc.T("nella cartella di rete", "in the network folder")
            : Loc.T("su {0}", "on {0}", CopiaDiSalvataggio.LetteraDi(destinazione));
        var sal = l!.Salvataggio;
        // A negative age means there is no rescue copy, and the generic sentence is used instead.
        if (sal != null && l.SalvataggioGiorniFa >= 0)
        {
            string quando = l.SalvataggioGiorniFa == 0 ? Loc.T("oggi", "today")
                          : l.SalvataggioGiorniFa == 1 ? Loc.T("ieri", "yesterday")
                          : Loc.T("{0} giorni fa", "{0} days ago", l.SalvataggioGiorniFa);
            return sal.Completa
                ? Loc.T("La copia di salvataggio {0} è di {1}, completa e ricontrollata file per file: rifarla aggiunge solo i file cambiati da allora.",
                        "The rescue copy {0} is from {1}, complete and checked file by file: running it again adds only the files changed since then.", dove, quando)
                : Loc.T("La copia di salvataggio {0} è di {1}, ma {2} file non si erano lasciati copiare: conviene rifarla.",
                        "The rescue copy {0} is from {1}, but {2} files couldn't be copied: run it again.", dove, quando, sal.FileMancanti);
        }

        return Loc.T("Il backup va {0}, cioè su un altro disco: “Sistemalo ora” fa subito una copia di salvataggio, che aggiunge i file senza cancellare nulla e poi li ricontrolla uno per uno.",
                     "The backup goes {0}, which is a different drive: “Fix it now” makes a rescue copy right away. It adds files without deleting anything, then checks them one by one.", dove);
    }

    /// <summary>
    /// Un programma che crasha, con il conteggio degli episodi di Windows: da 5 episodi
    /// in su, e solo se l'ultimo è recente.
    /// </summary>
    public static AvvisoDaMostrare? CondizioneCrash(LettureAvvisi l)
    {
        if (l == null || !l.CrashMisurato) return null;   // potrebbe esserci ma non si sa
        // A zero or negative number of days would make the text meaningless, so it also gives no
        // alert.
        if (l.CrashEpisodi < CrashEpisodiPerAvviso || l.CrashGiorni <= 0) return null;
        // Un crash vecchio non deve diventare un avviso di oggi.
        if (l.CrashUltimoGiorniFa < 0 || l.CrashUltimoGiorniFa > CrashRecenteGiorni) return null;

        string nome = (l.CrashProgramma ?? "").Trim();
        if (nome.Length == 0) return null;
        if (SonoIo.Vale(nome)) return null;   // BraleTra non dà del bugiardo a se stesso

        // Componenti di Windows e software di sicurezza non si aggiornano "dal
        // programma": elenco e cartelle stanno in un solo posto, in ComponentiDiSfondo.
        if (!BraleTra.Cervello.ComponentiDiSfondo.Azionabile(nome, l.CrashPercorso ?? "")) return null;

        string quale = l.CrashUltimoGiorniFa == 0 ? Loc.T("L'ultima volta oggi.", "The last time was today.")
                     : l.CrashUltimoGiorniFa == 1 ? Loc.T("L'ultima volta ieri.", "The last time was yesterday.")
                     : Loc.T("L'ultima volta {0} giorni fa.", "The last time was {0} days ago.", l.CrashUltimoGiorniFa);
        return new AvvisoDaMostrare
        {
            Tipo = TipoAvviso.Crash,
            Titolo = Loc.T("{0} si blocca spesso", "{0} keeps crashing", nome),
            Testo = Loc.N(l.CrashGiorni,
                                "In 1 giorno Windows ha registrato {1} chiusure improvvise o blocchi di {2}. {3} Di solito si risolve reinstallandolo o aggiornandolo.",
                                "In {0} giorni Windows ha registrato {1} chiusure improvvise o blocchi di {2}. {3} Di solito si risolve reinstallandolo o aggiornandolo.",
                                "In 1 day Windows recorded {1} crashes or freezes of {2}. {3} Reinstalling or updating it usually fixes this.",
                                "In {0} days Windows recorded {1} crashes or freezes of {2}. {3} Reinstalling or updating it usually fixes this.",
                                l.CrashEpisodi, nome, quale),
            Pagina = "AssistentePage",
            Risoluzione = "programmi.aggiornamenti",
            Impronta = nome,
            Livello = 1 + (l.CrashEpisodi - CrashEpisodiPerAvviso) / CrashEpisodiPerLivello,
        };
    }

    /// <summary>
    /// Periferica con errore: con il significato del codice di Windows nel testo,
    /// così l'avviso non resta muto.
    /// </summary>
    public static AvvisoDaMostrare? CondizionePeriferica(LettureAvvisi? l)
    {
        if (l == null || l.PerifericheGuaste <= 0) return null;
        // Solo una periferica già vista in errore anche nella lettura precedente.
        if (!l.PerifericaVistaAnchePrima) return null;
        string nome = (l.PerifericaNome ?? "").Trim();
        if (nome.Length == 0) return null;
        string significato = (l.PerifericaSignificato ?? "").Trim();
        // La categoria si mostra nella lingua dell'interfaccia.
        string categoria = PerifericheService.CategoriaNellaLingua((l.PerifericaCategoria ?? "").Trim());
        string oltre = l.PerifericheGuaste > 1 ? " " + Loc.T("In tutto le periferiche in errore sono {0}.", "{0} devices have errors in total.", l.PerifericheGuaste) : "";
        return new AvvisoDaMostrare
        {
            Tipo = TipoAvviso.Periferica,
            Titolo = categoria.Length > 0 ? Loc.T("{0} non funziona", "{0} isn't working", categoria) : Loc.T("Una periferica non funziona", "A device isn't working"),
            Testo = significato.Length > 0
                ? Loc.T("{0}: {1}{2}", "{0}: {1}{2}", nome, significato, oltre)
                : Loc.T("{0} è segnalata in errore da Windows.{1}", "Windows reports an error on {0}.{1}", nome, oltre),
            Pagina = "AssistentePage",
            Risoluzione = "dispositivi.apri",
            Impronta = nome,
            Livello = 1,
        };
    }

    /// <summary>
    /// Batteria molto usurata: sotto il 60% di capacità sulla misura di carica piena,
    /// e mai su una misura sola.
    /// </summary>
    public static AvvisoDaMostrare? CondizioneBatteria(LettureAvvisi? l)
    {
        if (l == null || l.BatteriaSalutePercento < 0) return null;
        if (l.BatteriaMisure < BatteriaMisureMinime) return null;
        if (l.BatteriaSalutePercento >= BatteriaSaluteMinima) return null;
        int salute = (int)Math.Round(l.BatteriaSalutePercento);
        int livello = 1 + (int)((BatteriaSaluteMinima - l.BatteriaSalutePercento) / SpazioGbMinimi);
        if (livello < 1) livello = 1;
        return new AvvisoDaMostrare
        {
            Tipo = TipoAvviso.Batteria,
            Titolo = Loc.T("La batteria è molto consumata", "The battery is heavily worn"),
            Testo = Loc.T("Tiene il {0}% di quando era nuova, misurato su {1} letture. Non è un guasto: è usura, e succede a tutte le batterie. Meglio saperlo prima che la batteria non basti più per la giornata.",
                          "It holds {0}% of its original capacity, measured over {1} readings. This isn't a fault: it's wear, and it happens to every battery. Good to know before the battery stops lasting the day.", salute, l.BatteriaMisure),
            Pagina = "HardwareInfoPage",
            Risoluzione = "batteria.rapporto",
            Livello = livello,
        };
    }

    /// <summary>
    /// Sceglie l'unico avviso da mostrare, oppure null: memoria per avviso e globale,
    /// un avviso per giro, eccezione per il rischio alto.
    /// </summary>
    public static AvvisoDaMostrare? Decidi(LettureAvvisi letture, ImpostazioniAvvisi interruttori,
                                           StatoAvvisi stato, DateTime adessoUtc)
        => Decidi(letture, interruttori, stato, adessoUtc, null);

    public static AvvisoDaMostrare? Decidi(LettureAvvisi letture, ImpostazioniAvvisi interruttori,
                                           StatoAvvisi stato, DateTime adessoUtc, SoglieSentinella? soglie)
        => Decidi(letture, interruttori, stato, adessoUtc, soglie, false, null);

    /// <summary>
    /// `insieme`: quando più avvisi sono pronti allo stesso tempo, se ne fa uno solo
    /// con una frase che li mette dentro.
    /// `taciuto`: un avviso per cui restituisce true non si mostra e non si registra;
    /// null = nessun filtro.
    /// </summary>
    public static AvvisoDaMostrare? Decidi(LettureAvvisi letture, ImpostazioniAvvisi interruttori,
                                           StatoAvvisi stato, DateTime adessoUtc, SoglieSentinella? soglie,
                                           bool insieme, Func<AvvisoDaMostrare, bool>? taciuto)
    {
        // A null state or null switches are replaced by fresh defaults, so Decidi never throws on
        // them and treats every type as never said.
        if (stato == null) stato = new StatoAvvisi();
        if (interruttori == null) interruttori = new ImpostazioniAvvisi();

        var condizioni = Condizioni(letture, soglie);
        var nonSentite = NonValutabili(letture);

        // 1. Prima di tutto si aggiorna la memoria: chi oggi non vale più si rimette a zero.
        //    Una misura MANCANTE non è assenza del problema e non resetta la memoria.
        var condizioneDeiTipi = new Dictionary<TipoAvviso, AvvisoDaMostrare>();
        foreach (var c in condizioni) condizioneDeiTipi[c.Tipo] = c;

        // Step 1 runs over every type, not only the active ones. This is how a condition that
        // ended today gets its memory reset even though it produced no alert.
        foreach (var tipo in TuttiITipi)
        {
            var memoria = stato.Ottieni(tipo);
            bool attiva = condizioneDeiTipi.ContainsKey(tipo);
            // Memory changes when the condition is active, or when it is inactive but its reading
            // exists. An inactive type with a missing reading is left exactly as it was.
            if (attiva || !nonSentite.Contains(tipo))
            {
                // The reset happens only on the switch from active to inactive. Clearing UltimoUtc
                // to MinValue makes the next occurrence skip the per-alert silence and rank first
                // in step 3.
                if (!attiva && memoria.CondizioneAttiva)
                {
                    // Finita davvero: il prossimo avviso è una storia nuova.
                    memoria.UltimoUtc = DateTime.MinValue;
                    memoria.Impronta = "";
                    memoria.Livello = 0;
                }
                memoria.CondizioneAttiva = attiva;
            }
            // ALTRIMENTI: la lettura manca. BraleTra non sa se qualcosa è migliorato:
            // lascia la memoria dov'è, e la prossima lettura vera decide da lì.
        }

        // 2. Filtra: solo condizioni con l'interruttore acceso, non taciute, fuori silenzio o con fatto nuovo.
        var candidati = new List<AvvisoDaMostrare>();
        foreach (var c in condizioni)
        {
            if (!interruttori.Acceso(c.Tipo)) continue;
            if (taciuto != null && taciuto(c)) continue;
            var m = stato.Ottieni(c.Tipo);
            // MinValue means the alert was never said, or was reset, so the silence check is
            // skipped. Otherwise the wait is 7 days, or 2 when FattoNuovo sees a new fingerprint
            // or a higher level.
            if (m.UltimoUtc != DateTime.MinValue
                && (adessoUtc - m.UltimoUtc).TotalDays < GiorniPerRipetere(c, m)) continue;  // ancora zitto
            // Un avviso "una volta sola" si dice una volta: torna solo se la condizione
            // ricomincia o se c'è un fatto nuovo.
            if (c.UnaVoltaSola && m.UltimoUtc != DateTime.MinValue && !FattoNuovo(c, m)) continue;
            candidati.Add(c);
        }
        if (candidati.Count == 0) return null;

        // 3. Vince chi non si sente da più tempo (mai sentito = MinValue = prima in assoluto).
        var scelto = candidati
            .OrderBy(a => stato.Ottieni(a.Tipo).UltimoUtc)
            .ThenBy(a => (int)a.Tipo)
            .First();

        // 4. Attesa globale dopo l'ultimo avviso mostrato: dipende dal tipo e dal fatto
        //    che il problema sia peggiorato. Con `insieme` vale l'attesa più breve.
        int attesaMassima = insieme ? candidati.Min(a => GiorniDiAttesaDopoUnAltroAvviso(a, stato.Ottieni(a.Tipo)))
                                    : GiorniDiAttesaDopoUnAltroAvviso(scelto, stato.Ottieni(scelto.Tipo));
        // The global wait is measured from the last alert of any type. An attesaMassima of 0, for
        // a grave alert never said or for Disco, lets it through at once.
        if (stato.UltimoAvvisoUtc != DateTime.MinValue)
        {
            if ((adessoUtc - stato.UltimoAvvisoUtc).TotalDays < attesaMassima) return null;
        }

        // A single candidate is returned as itself even with `insieme`, so Registra stores it
        // directly with no Insieme wrapper.
        return insieme && candidati.Count > 1 ? Insieme(candidati) : scelto;
    }

    /// <summary>
    /// Avviso unico per quando più cose vanno viste insieme, nell'ordine di TuttiITipi:
    /// tipo e impronta sono quelli del primo.
    /// </summary>
    internal static AvvisoDaMostrare Insieme(List<AvvisoDaMostrare> candidati)
    {
        // Candidates are sorted by their position in TuttiITipi, so the combined alert takes its
        // type and fingerprint from the most urgent member.
        var ordinati = candidati.OrderBy(a => Array.IndexOf(TuttiITipi, a.Tipo)).ToList();
        var primo = ordinati[0];
        string frase = ElencoDiFrasi.Unisci(ordinati.Select(a => a.Titolo).Where(t => !string.IsNullOrWhiteSpace(t)));
        return new AvvisoDaMostrare
        {
            Tipo = primo.Tipo,
            Titolo = Maiuscola(ParoleDegliStati.CoseDaControllare(ordinati.Count)),
            Testo = frase + ".",
            Pagina = "DashboardPage",
            Risoluzione = "",   // niente azione unica: si apre la lista e si sceglie
            Impronta = primo.Impronta,
            Livello = ordinati.Max(a => a.Livello),
            DaSistemare = ordinati.Any(a => a.DaSistemare),
            Insieme = ordinati,
        };
    }

    private static string Maiuscola(string s)
        => string.IsNullOrEmpty(s) ? "" : char.ToUpper(s[0]) + s.Substring(1);

    /// <summary>
    /// C'è un fatto nuovo rispetto all'ultima volta: impronta diversa o livello più alto.
    /// </summary>
    private static bool FattoNuovo(AvvisoDaMostrare avviso, MemoriaAvviso memoria)
    {
        // A stored level of 0 means nothing was said since the last reset. In that case there is
        // no "new fact", and the normal silence applies.
        if (avviso == null || memoria == null || memoria.Livello <= 0) return false;
        // The fingerprint is compared without regard to case, and null is treated as empty on both
        // sides.
        bool impronta = !string.Equals(avviso.Impronta ?? "", memoria.Impronta ?? "",
                                       StringComparison.OrdinalIgnoreCase);
        bool livello = avviso.Livello > memoria.Livello;
        return impronta || livello;
    }

    /// <summary>
    /// Giorni di silenzio per lo stesso avviso: più brevi se il problema peggiora.
    /// </summary>
    private static int GiorniPerRipetere(AvvisoDaMostrare avviso, MemoriaAvviso memoria)
        => FattoNuovo(avviso, memoria) ? GiorniSePeggiora : GiorniDiSilenzio;

    /// <summary>
    /// Attesa dopo l'ultimo avviso mostrato: rapida solo se il problema peggiora, e
    /// limitata dall'attesa massima del tipo. Un avviso grave mai detto non aspetta.
    /// </summary>
    public static int GiorniDiAttesaDopoUnAltroAvviso(AvvisoDaMostrare avviso, MemoriaAvviso memoria)
    {
        if (avviso == null || memoria == null) return GiorniDiSilenzio;
        // A grave alert (level 3 or more) that has never been said once skips the global wait
        // completely.
        if (avviso.Livello >= LivelloGrave && !memoria.DettoAlmenoUnaVolta) return 0;
        // The wait is the smaller of the per-type cap and the silence, so Disco always gets 0, and
        // Servizio and Backup get at most 2 days.
        return Math.Min(AttesaMassimaDelTipo(avviso.Tipo), FattoNuovo(avviso, memoria) ? GiorniSePeggiora : GiorniDiSilenzio);
    }

    /// <summary>
    /// Attesa massima per tipo.
    /// Disco - zero.
    /// Servizio e Backup - due giorni.
    /// Altri - sette (il silenzio di sempre).
    /// </summary>
    public static int AttesaMassimaDelTipo(TipoAvviso tipo) => tipo switch
    {
        TipoAvviso.Disco => 0,
        TipoAvviso.Servizio => GiorniSePeggiora,
        TipoAvviso.Backup => GiorniSePeggiora,
        _ => GiorniDiSilenzio,
    };

    /// <summary>
    /// Memorizza l'avviso mostrato. Da chiamare DOPO che l'avviso è stato mostrato.
    /// L'Insieme si memorizza per ciascun avviso che lo compone, ognuno
    /// con la sua storia: così ognuno può ancora tornare, con il proprio conto alla rovescia.
    /// </summary>
    public static void Registra(StatoAvvisi stato, AvvisoDaMostrare avviso, DateTime adessoUtc)
    {
        if (stato == null || avviso == null) return;
        // A combined alert is never stored as itself. Each member is stored with its own
        // fingerprint and level, and the recursion also sets UltimoAvvisoUtc.
        if (avviso.Insieme != null)
        {
            foreach (var singolo in avviso.Insieme) Registra(stato, singolo, adessoUtc);
            return;
        }
        var m = stato.Ottieni(avviso.Tipo);
        m.UltimoUtc = adessoUtc;
        // CondizioneAttiva is set to true here so that step 1 of the next Decidi can see when the
        // condition ends and reset the memory.
        m.CondizioneAttiva = true;
        m.Impronta = avviso.Impronta ?? "";
        m.Livello = avviso.Livello;
        m.DettoAlmenoUnaVolta = true;
        stato.UltimoAvvisoUtc = adessoUtc;
    }

    /// <summary>
    /// Dates that cannot be parsed give 0 days. Callers then treat such a point as too close to
    /// compare, never as a large jump.
    /// </summary>
    private static int GiorniTra(string daIso, string aIso)
    {
        if (!DateTime.TryParse(daIso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var da)) return 0;
        if (!DateTime.TryParse(aIso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var a)) return 0;
        var d = (a - da).TotalDays;
        // The difference is rounded, not truncated: 6.6 days counts as 7 and passes a 7-day
        // comparison.
        return (int)Math.Round(d);
    }

    private static string Numero(double v) => v.ToString("0.#", CultureInfo.CurrentCulture);   // testo da mostrare

    // Ordine di scelta se scatta più di un avviso alla stessa ora.
    public static readonly TipoAvviso[] TuttiITipi = new[]
    {
        TipoAvviso.Disco, TipoAvviso.Spazio, TipoAvviso.Backup, TipoAvviso.Servizio,
        TipoAvviso.Crash, TipoAvviso.Periferica, TipoAvviso.Batteria,
        TipoAvviso.Salute, TipoAvviso.Avvio,
        TipoAvviso.Lentezza, TipoAvviso.SpazioInCalo, TipoAvviso.Errori, TipoAvviso.BatteriaInCalo,
    };
}
