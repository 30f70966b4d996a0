using System.Globalization;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>
/// Lo stato del backup com'è adesso (<see cref="BackupService.Stato"/>): l'ultima corsa di BraleTra e
/// il suo esito, l'immagine di Windows, chi altro protegge i dati, il backup automatico. Le date sono
/// ore locali.
/// </summary>
public sealed class StatoDelBackup
{
    /// <summary>L'ultima corsa del backup dei file di BraleTra; null se non ce n'è mai stata una.</summary>
    public DateTime? Quando { get; set; }
    /// <summary>"ok", "warn" o "fail"; vuoto se mai fatto.</summary>
    public string Esito { get; set; } = "";
    public bool MaiFatto => !Quando.HasValue;
    /// <summary>L'ultimo backup dei file riuscito (anche con avvisi).</summary>
    public DateTime? UltimoRiuscito { get; set; }
    /// <summary>Da quando il backup ha destinazione e cartelle.</summary>
    public DateTime? ConfiguratoDa { get; set; }

    public bool AutomaticoAcceso { get; set; }
    /// <summary>L'ultima volta che il backup automatico è partito da solo.</summary>
    public DateTime? AutomaticoUltimaPartenza { get; set; }
    /// <summary>Acceso da più di un giorno e mai partito da solo.</summary>
    public bool AutomaticoMaiPartito { get; set; }

    /// <summary>Un altro programma ha fatto la copia più recente dei dati.</summary>
    public bool ProtettoAltrove { get; set; }
    public string ProtettoDa { get; set; } = "";
    public DateTime? ProtettoDaUltima { get; set; }
    /// <summary>Perché il programma indicato a mano non risulta attivo; vuoto altrimenti.</summary>
    public string MotivoIndicato { get; set; } = "";
    /// <summary>Il nome del programma indicato a mano.</summary>
    public string ProgrammaIndicatoFermo { get; set; } = "";

    public ImmagineDiWindows? Immagine { get; set; }
    /// <summary>Nessun backup dei file, ma un'immagine di Windows riuscita.</summary>
    public bool SoloImmagine => MaiFatto && Immagine?.UltimaRiuscita != null;
    /// <summary>I file ci sono, ma l'ultima immagine di sistema non è riuscita.</summary>
    public bool ImmagineNonRiuscita => !MaiFatto && Immagine?.UltimaNonRiuscita == true;

    /// <summary>La copia va sullo stesso disco fisico dei file.</summary>
    public bool CopiaSulloStessoDisco { get; set; }
    /// <summary>I file aperti in un altro programma saltati nell'ultima corsa.</summary>
    public int SaltatiInUso { get; set; }
    public string NotaInUso { get; set; } = "";
    public string NotaImmagine { get; set; } = "";
    public string NotaVerifica { get; set; } = "";

    /// <summary>La copia più recente di tutte: di BraleTra, dell'immagine di Windows o di un altro programma.</summary>
    public DateTime? UltimoBackupQualsiasi
        => new[] { UltimoRiuscito, ProtettoAltrove ? ProtettoDaUltima : null, Immagine?.UltimaRiuscita }
            .Where(d => d.HasValue).Max();

    public int GiorniDallUltimoRiuscito(DateTime adesso)
        => UltimoBackupQualsiasi is { } d ? Math.Max(0, (int)(adesso.Date - d.Date).TotalDays) : -1;

    /// <summary>L'ultima copia è troppo vecchia (<see cref="Soglie.BackupVecchio"/>).</summary>
    public bool Vecchio(DateTime adesso) => UltimoBackupQualsiasi.HasValue && Soglie.BackupVecchio(GiorniDallUltimoRiuscito(adesso));

    /// <summary>Impostato da qualche giorno e mai riuscito da allora.</summary>
    public bool MaiRiuscitoDaConfigurato(DateTime adesso)
        => ConfiguratoDa is { } da && (adesso - da).TotalDays >= Soglie.BackupGiorniAutomatico
           && (!UltimoRiuscito.HasValue || UltimoRiuscito.Value < da);

    /// <summary>I dati sono protetti altrove, ma il backup impostato in BraleTra non riesce.</summary>
    public bool BraleTraInDifetto(DateTime adesso)
        => ProtettoAltrove && ConfiguratoDa.HasValue
           && (Esito == "fail" || MaiRiuscitoDaConfigurato(adesso)
               || (UltimoRiuscito is { } r && Soglie.BackupVecchio(Math.Max(0, (int)(adesso.Date - r.Date).TotalDays))));

    /// <summary>Vale la pena parlare di un programma di backup: di copie di BraleTra non ce n'è di buone.</summary>
    public bool DaDiscutere(DateTime adesso) => MaiFatto || Esito == "fail" || Vecchio(adesso);

    public string FraseProtezione(DateTime adesso)
    {
        if (!ProtettoAltrove) return "";
        if (ProtettoDaUltima is not { } d) return FraseProtettoDa(ProtettoDa);
        int giorni = Math.Max(0, (int)(adesso.Date - d.Date).TotalDays);
        return Loc.T("I dati risultano protetti da {0}: l'ultima copia è {1}.", "The data shows as protected by {0}: the last copy is {1}.",
            ProtettoDa, QuandoInParole(giorni));
    }

    public static string FraseProtettoDa(string? nome)
        => Loc.T("I dati risultano protetti da {0}.", "The data shows as protected by {0}.", string.IsNullOrWhiteSpace(nome) ? Loc.T("un altro programma", "another program") : nome);

    public string FraseSoloImmagine()
        => Immagine?.UltimaRiuscita is { } d
            ? Loc.T("c'è solo l'immagine di Windows del {0}: i file nuovi da allora non hanno una copia",
                    "there is only the Windows image from {0}: files new since then have no copy", d.ToString(Loc.FormatoData("dd/MM"), Loc.CulturaDelleDate))
            : Loc.T("c'è solo l'immagine di Windows: i file non hanno una copia", "there is only the Windows image: the files have no copy");

    /// <summary>L'ultimo backup in breve, per il menu vicino all'orologio.</summary>
    public string TestoBreve
    {
        get
        {
            if (Quando is not { } q) return Loc.T("mai fatto", "never done");
            var quando = q.ToString(Loc.FormatoData("dd/MM HH:mm"), Loc.CulturaDelleDate);
            return Esito switch
            {
                "fail" => Loc.T("{0}, non riuscito", "{0}, failed", quando),
                "warn" => Loc.T("{0}, con avvisi", "{0}, with warnings", quando),
                _ => Loc.T("{0}, riuscito", "{0}, succeeded", quando),
            };
        }
    }

    private static string QuandoInParole(int giorni) => giorni switch
    {
        0 => Loc.T("di oggi", "from today"),
        1 => Loc.T("di ieri", "from yesterday"),
        _ => Loc.T("di {0} giorni fa", "{0} days old", giorni),
    };

    /// <summary>
    /// Lo stato dalle impostazioni, dalle corse, dall'immagine di Windows e dagli altri programmi:
    /// tutto quello che serve arriva da chi chiama, così il giudizio non tocca il computer.
    /// </summary>
    public static StatoDelBackup Componi(BackupConfig c, IReadOnlyList<BackupService.Corsa>? storico, ImmagineDiWindows? immagine,
        AltroBackup? altro, string motivoIndicato, string programmaIndicato, bool stessoDisco, DateTime adesso)
    {
        c ??= new BackupConfig();
        var s = new StatoDelBackup
        {
            Quando = c.LastRunUtc?.ToLocalTime(),
            Esito = c.LastRunUtc.HasValue ? Prima(c.LastResult) : "",
            UltimoRiuscito = c.UltimoRiuscitoUtc?.ToLocalTime(),
            ConfiguratoDa = c.ConfiguratoDaUtc?.ToLocalTime(),
            AutomaticoAcceso = c.Enabled && c.ScheduledKnown != false && !string.IsNullOrWhiteSpace(c.TargetPath),
            Immagine = immagine,
            CopiaSulloStessoDisco = stessoDisco,
            SaltatiInUso = c.SaltatiInUso,
            MotivoIndicato = motivoIndicato ?? "",
            ProgrammaIndicatoFermo = programmaIndicato ?? "",
        };
        // Un esito letto senza riuscite registrate: quello buono vale come riuscito.
        if (s.UltimoRiuscito == null && s.Esito is "ok" or "warn") s.UltimoRiuscito = s.Quando;
        var automatiche = (storico ?? Array.Empty<BackupService.Corsa>()).Where(x => x.Origine == "orario").ToList();
        if (automatiche.Count > 0) s.AutomaticoUltimaPartenza = automatiche.Max(x => x.InizioUtc).ToLocalTime();
        s.AutomaticoMaiPartito = s.AutomaticoAcceso && automatiche.Count == 0
                                 && c.AutomaticoDaUtc is { } da && (adesso - da.ToLocalTime()).TotalDays >= 1;

        if (altro != null && !string.IsNullOrWhiteSpace(altro.Nome) && altro.UltimaRiuscita is { } suo && !altro.Vecchia(adesso)
            && (s.UltimoRiuscito is not { } mio || suo > mio))
        {
            s.ProtettoAltrove = true;
            s.ProtettoDa = altro.Nome;
            s.ProtettoDaUltima = suo;
        }

        if (s.SaltatiInUso > 0)
            s.NotaInUso = Loc.N(s.SaltatiInUso, "1 file era aperto in un altro programma ed è stato saltato: entra al prossimo backup",
                "{0} file erano aperti in un altro programma e sono stati saltati: entrano al prossimo backup",
                "1 file was open in another program and was skipped: it goes in at the next backup",
                "{0} files were open in another program and were skipped: they go in at the next backup");
        if (c.IncludeSystemImage && Prima(c.LastImageResult) is "fail" or "warn" && c.LastImageResult.IndexOf('|') is int i and >= 0)
            s.NotaImmagine = c.LastImageResult[(i + 1)..].Trim();
        if (EsitoVerificaBackup.Decodifica(c.UltimaVerifica) is { } verifica)
            s.NotaVerifica = VerificaDelBackup.Frase(verifica);
        return s;
    }

    private static string Prima(string? esito)
    {
        var e = (esito ?? "").Split('|')[0].Trim().ToLowerInvariant();
        return e is "ok" or "warn" or "fail" ? e : "";
    }

    // --- l'elenco dei backup di questo computer ---------------------------------------------------

    /// <summary>Un backup di questo computer: di BraleTra, l'immagine di Windows o un altro programma.</summary>
    public sealed class BackupNoto
    {
        public string Nome { get; set; } = "";
        public string Dove { get; set; } = "";
        public DateTime? UltimaRiuscita { get; set; }
        public bool UltimoNonRiuscito { get; set; }
        public bool DiBraleTra { get; set; }
    }

    /// <summary>I backup di questo computer che si conoscono.</summary>
    public static List<BackupNoto> ElencoDeiBackup(StatoDelBackup? s, string? dove, AltroBackup? altro)
    {
        var elenco = new List<BackupNoto>();
        if (s != null && (!s.MaiFatto || s.ConfiguratoDa.HasValue))
            elenco.Add(new BackupNoto
            {
                Nome = Loc.T("Backup dei file di BraleTra", "BraleTra file backup"), Dove = dove ?? "",
                UltimaRiuscita = s.UltimoRiuscito, UltimoNonRiuscito = s.Esito == "fail", DiBraleTra = true,
            });
        if (s?.Immagine is { CeQualcosa: true } img)
            elenco.Add(new BackupNoto
            {
                Nome = Loc.T("Immagine di Windows", "Windows image"), Dove = img.Disco,
                UltimaRiuscita = img.UltimaRiuscita, UltimoNonRiuscito = img.UltimaNonRiuscita,
            });
        if (altro != null && !string.IsNullOrWhiteSpace(altro.Nome))
            elenco.Add(new BackupNoto
            {
                Nome = altro.Nome, Dove = altro.Destinazione ?? "",
                UltimaRiuscita = altro.UltimaRiuscita, UltimoNonRiuscito = altro.UltimoNonRiuscito,
            });
        return elenco;
    }

    /// <summary>Le righe da mostrare: prima chi protegge davvero i dati, poi le altre dalla più recente.</summary>
    public static List<BackupNoto> RigheDaMostrare(List<BackupNoto>? elenco, bool protettoAltrove)
        => (elenco ?? new List<BackupNoto>())
            .OrderBy(r => protettoAltrove ? (r.DiBraleTra ? 1 : 0) : (r.DiBraleTra ? 0 : 1))
            .ThenByDescending(r => r.UltimaRiuscita ?? DateTime.MinValue)
            .ToList();

    public static string DettaglioDelBackup(BackupNoto r, DateTime adesso)
    {
        if (r == null) return "";
        var dove = r.Dove.Length > 0 ? " " + Loc.T("su {0}", "on {0}", CopiaDiSalvataggio.DoveInBreve(r.Dove)) : "";
        if (r.UltimaRiuscita is not { } d)
            return r.UltimoNonRiuscito
                ? Loc.T("l'ultimo tentativo non è riuscito", "the last attempt failed")
                : Loc.T("nessuna copia ancora", "no copy yet") + dove;
        int giorni = Math.Max(0, (int)(adesso.Date - d.Date).TotalDays);
        var frase = Loc.T("ultima copia {0}", "last copy {0}", QuandoInParole(giorni)) + dove;
        return r.UltimoNonRiuscito ? frase + ", " + Loc.T("ma l'ultimo tentativo non è riuscito", "but the last attempt failed") : frase;
    }

    public static string TitoloDeiBackup(List<BackupNoto>? righe) => (righe?.Count ?? 0) switch
    {
        0 => "",
        1 => Loc.T("Il backup di questo computer", "This computer's backup"),
        _ => Loc.T("I backup di questo computer", "This computer's backups"),
    };

    public static DateTime? PiuRecente(List<BackupNoto>? elenco)
        => (elenco ?? new List<BackupNoto>()).Where(r => r.UltimaRiuscita.HasValue).Select(r => r.UltimaRiuscita).Max();
}
