using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using BraleTra.Helpers;
using BraleTra.Models;

namespace BraleTra.Services;

/// <summary>
/// La scheda tecnica del computer, dai dati letti: le tessere in evidenza (memoria, volumi,
/// aggiornamenti, sicurezza, scheda video), una scheda per componente e il testo da copiare; e
/// le piccole regole di lettura che la scheda condivide con le altre viste (tipo del disco,
/// capienza, velocità della rete, salute del disco, nome del computer).
/// </summary>
public static class SchedaTecnica
{
    /// <summary>I nomi di riempimento che i produttori lasciano nel firmware: non dicono niente.</summary>
    private static readonly string[] Segnaposto =
    {
        "system product name", "system manufacturer", "to be filled by o.e.m.", "to be filled by oem",
        "default string", "not applicable", "not specified", "o.e.m.", "oem", "none", "all series", "n/d",
    };

    private static bool Vuoto(string? s) => string.IsNullOrWhiteSpace(s) || Segnaposto.Contains(s.Trim().ToLowerInvariant());

    private static string Normale(string? s) => Regex.Replace((s ?? "").ToLowerInvariant(), "[^a-z0-9]", "");

    // ── le regole di lettura ─────────────────────────────────────────────────────────────────

    /// <summary>Il tipo del disco in parole; vuoto quando Windows non lo sa o dice solo «disco fisso».</summary>
    public static string TipoLeggibile(string? tipo)
    {
        var t = (tipo ?? "").Trim();
        return t.ToLowerInvariant() switch
        {
            "ssd" or "unità a stato solido" or "solid state drive" => Loc.T("Unità a stato solido (SSD)", "Solid state drive (SSD)"),
            "hdd" or "disco meccanico" or "hard disk drive" => Loc.T("Disco meccanico (HDD)", "Hard disk drive (HDD)"),
            "nvme" => Loc.T("Unità a stato solido NVMe", "NVMe solid state drive"),
            "external hard disk media" => Loc.T("Disco esterno", "External drive"),
            "removable media" => Loc.T("Supporto rimovibile", "Removable media"),
            "" or "sconosciuto" or "unknown" or "unspecified" or "fixed hard disk media" or "n/d" => "",
            _ => t,
        };
    }

    /// <summary>La capienza come la scrivono i produttori (unità decimali); vuota per zero.</summary>
    public static string Capienza(long byte_)
    {
        if (byte_ <= 0) return "";
        double gb = byte_ / 1e9;
        return gb >= 1000
            ? (gb / 1000).ToString("0.#", CultureInfo.CurrentCulture) + " TB"
            : gb.ToString(gb >= 10 ? "0" : "0.#", CultureInfo.CurrentCulture) + " GB";
    }

    /// <summary>La velocità di una scheda di rete: il numero e l'unità (con lo spazio davanti); vuoti se non si sa.</summary>
    public static (string Numero, string Unita) Velocita(long bitAlSecondo)
    {
        if (bitAlSecondo <= 0) return ("", "");
        var c = CultureInfo.CurrentCulture;
        if (bitAlSecondo >= 1_000_000_000) return ((bitAlSecondo / 1e9).ToString("0.#", c), " Gbit/s");
        if (bitAlSecondo >= 1_000_000) return ((bitAlSecondo / 1e6).ToString("0.#", c), " Mbit/s");
        return ((bitAlSecondo / 1e3).ToString("0.#", c), " kbit/s");
    }

    /// <summary>Il nome di una scheda di rete senza i marchi registrati e gli spazi di troppo.</summary>
    public static string NomePulito(string? nome)
        => Regex.Replace(Regex.Replace(nome ?? "", @"\((R|TM|C)\)|[®™©]", "", RegexOptions.IgnoreCase), @"\s+", " ").Trim();

    /// <summary>Il giudizio sulla salute di un disco come livello: ok, da guardare, da sistemare.</summary>
    public static string LivelloDellaSalute(DiskHealth salute) => salute switch
    {
        DiskHealth.Good => "ok",
        DiskHealth.Warning => "da-guardare",
        DiskHealth.Critical => "da-sistemare",
        _ => "sconosciuto",
    };

    /// <summary>
    /// Il volume che dà il giudizio al disco fisico: fra i suoi volumi, quello dal giudizio peggiore;
    /// null se il disco non ne ha.
    /// </summary>
    public static DiskInfo? VolumeDelGiudizio(DiscoFisico disco, IEnumerable<DiskInfo>? volumi)
    {
        if (disco == null || volumi == null) return null;
        var lettere = (disco.Lettere ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => x.TrimEnd(':', '\\').ToUpperInvariant()).ToHashSet();
        return volumi.Where(v => v != null && (disco.Indice >= 0 && v.NumeroDiscoFisico == disco.Indice
                                               || lettere.Contains((v.Name ?? "").Trim().TrimEnd(':', '\\').ToUpperInvariant())))
            .OrderByDescending(v => v.Health).FirstOrDefault();
    }

    /// <summary>
    /// Il computer dice solo quello che dice già la scheda madre: il modello è uguale al suo, o è un
    /// nome di riempimento (come fanno i computer montati a mano).
    /// </summary>
    public static bool ComputerRipeteLaSchedaMadre(LetturaHardware l)
        => l == null || Vuoto(l.ComputerModello) || Normale(l.ComputerModello) == Normale(l.SchedaMadreModello);

    /// <summary>Il nome del computer (produttore e modello); vuoto se ripete la scheda madre.</summary>
    public static string NomeDelComputer(LetturaHardware l)
        => ComputerRipeteLaSchedaMadre(l) ? ""
            : ((Vuoto(l.ComputerProduttore) ? "" : l.ComputerProduttore.Trim() + " ") + l.ComputerModello.Trim()).Trim();

    // ── la scheda ────────────────────────────────────────────────────────────────────────────

    /// <summary>I dettagli che vanno sotto «Dettagli tecnici» invece che nelle righe principali.</summary>
    private static readonly HashSet<string> Tecnici = new(StringComparer.Ordinal)
    {
        "core-logici", "cache-l2", "cache-l3", "bios-versione", "bios-data", "versione-driver", "mac", "interfaccia", "tipo", "versione",
    };

    /// <summary>La scheda da mostrare, dalla lettura del computer e dal suo contesto.</summary>
    public static SchedaTecnicaVista Componi(LetturaHardware? l, ContestoScheda? c)
    {
        var v = new SchedaTecnicaVista { Letta = l?.Letta == true };
        if (l == null || !v.Letta) return v;
        c ??= new ContestoScheda();

        var schedaMadre = (l.SchedaMadreProduttore + " " + l.SchedaMadreModello).Trim();
        var nome = NomeDelComputer(l);
        v.Titolo = nome.Length > 0 ? nome : schedaMadre.Length > 0 ? schedaMadre : Loc.T("Questo computer", "This computer");
        v.LettoAlle = l.Quando.ToString(Loc.FormatoData("HH:mm"), Loc.CulturaDelleDate);

        var riassunto = new List<string>();
        if (l.Processore.Nome.Length > 0) riassunto.Add(l.Processore.Nome.Trim());
        double ram = l.Banchi.Sum(b => b.Gb);
        if (ram > 0) riassunto.Add(Loc.T("{0} di memoria", "{0} of memory", TestiVitali.Gb(Math.Round(ram))));
        foreach (var d in l.Dischi.Where(d => d.Byte > 0))
            riassunto.Add((TipoCorto(d.Tipo) + " " + Capienza(d.Byte)).Trim());
        if (l.WindowsNome.Length > 0) riassunto.Add(l.WindowsNome.Trim());
        v.Riassunto = string.Join(" · ", riassunto);

        v.Tessere = Tessere(c);

        int colonna = 0;
        foreach (var sezione in HardwareInfoService.Sezioni(l).Where(s => s.Details.Count > 0))
        {
            var scheda = new SchedaComponente
            {
                Chiave = sezione.Chiave, Titolo = sezione.Title, Sottotitolo = sezione.Subtitle, Icona = sezione.Icon,
                Colonna = colonna++ % 2,
            };
            foreach (var d in sezione.Details)
                (Tecnici.Contains(d.Chiave) ? scheda.Tecnici : scheda.Righe).Add(new RigaScheda(d.Label, d.Value, "", d.ApreBlocco));
            v.Schede.Add(scheda);
        }

        v.TestoDaCopiare = TestoDaCopiare(v);
        return v;
    }

    private static string TipoCorto(string? tipo) => TipoLeggibile(tipo) switch
    {
        var t when t.Contains("SSD") || t.Contains("NVMe") => "SSD",
        var t when t.Contains("HDD") => "HDD",
        _ => "",
    };

    private static List<TesseraHardware> Tessere(ContestoScheda c)
    {
        var tessere = new List<TesseraHardware>();
        if (c.MemoriaTotaleGb > 0)
            tessere.Add(Tessera("memoria", Loc.T("Memoria", "Memory"), "Ram20", TestiVitali.NumeroGb(c.MemoriaUsataGb),
                Loc.T("GB in uso su {0}", "GB in use of {0}", TestiVitali.Gb(c.MemoriaTotaleGb)), c.NotaMemoria, c.LivelloMemoria, "ProcessesPage"));

        foreach (var vol in c.Volumi.Where(x => x != null && x.TotalGb > 0)
                     .OrderByDescending(x => (x.Name ?? "").StartsWith(c.LetteraDiWindows.ToString(), StringComparison.OrdinalIgnoreCase)).Take(4))
        {
            var lettera = (vol.Name ?? "").Trim().TrimEnd('\\');
            tessere.Add(Tessera("volume", Loc.T("Volume {0}", "Volume {0}", lettera), "Storage24", TestiVitali.NumeroGb(vol.FreeGb),
                Loc.T("GB liberi", "GB free"), Loc.T("su {0}", "of {0}", TestiVitali.Gb(vol.TotalGb)),
                HealthScoreService.LivelloDelDisco(vol.FreeGb, vol.TotalGb), "PuliziaPage"));
        }

        if (c.AggiornamentiWindows >= 0)
            tessere.Add(Tessera("aggiornamenti", Loc.T("Aggiornamenti di Windows", "Windows updates"), "ArrowDownload24",
                c.AggiornamentiWindows.ToString(CultureInfo.CurrentCulture), Loc.T("da installare", "to install"), "",
                c.AggiornamentiWindows > 0 ? "da-guardare" : "ok", "UpdatesPage"));

        if (c.Sicurezza is { TpmLetto: true } s)
        {
            bool protetto = s.TpmPresente && s.TpmAttivo && (!s.AvvioProtettoLetto || s.AvvioProtettoAttivo);
            var parti = new List<string> { s.TpmPresente ? "TPM " + s.TpmVersione.Trim() : Loc.T("senza TPM", "no TPM") };
            if (s.AvvioProtettoLetto) parti.Add(s.AvvioProtettoAttivo ? Loc.T("avvio protetto acceso", "Secure Boot on") : Loc.T("avvio protetto spento", "Secure Boot off"));
            tessere.Add(Tessera("sicurezza", Loc.T("Sicurezza del computer", "Computer security"), "ShieldCheckmark24",
                protetto ? Loc.T("Attiva", "On") : Loc.T("Da guardare", "Check"), "", string.Join(", ", parti).Trim(),
                protetto ? "ok" : "da-guardare", "DiagnosticPage"));
        }

        double gpu = Math.Max(c.GpuNucleo, c.GpuPuntoCaldo);
        if (gpu > 0)
            tessere.Add(Tessera("scheda-video", Loc.T("Scheda video", "Graphics card"), "Video48", Math.Round(gpu).ToString(CultureInfo.CurrentCulture), "°C",
                c.GpuMemoria > 0 ? Loc.T("memoria a {0} °C", "memory at {0} °C", Math.Round(c.GpuMemoria)) : "",
                gpu >= 95 ? "da-sistemare" : gpu >= 85 ? "da-guardare" : "ok", ""));
        return tessere;
    }

    private static TesseraHardware Tessera(string chiave, string etichetta, string icona, string valore, string unita,
        string dettaglio, string livello, string destinazione) => new()
    {
        Chiave = chiave, Etichetta = etichetta, Icona = icona, Valore = valore, Unita = unita, Dettaglio = dettaglio ?? "",
        Livello = livello, Parola = ParoleDegliStati.Parola(livello), Destinazione = destinazione,
    };

    private static string TestoDaCopiare(SchedaTecnicaVista v)
    {
        var sb = new StringBuilder();
        sb.AppendLine(v.Titolo);
        if (v.Riassunto.Length > 0) sb.AppendLine(v.Riassunto);
        foreach (var s in v.Schede)
        {
            sb.AppendLine().AppendLine(s.Sottotitolo.Length > 0 ? s.Titolo + ": " + s.Sottotitolo : s.Titolo);
            foreach (var r in s.Righe.Concat(s.Tecnici))
                sb.AppendLine("  " + r.Etichetta + (r.Valore.Length > 0 ? ": " + r.Valore : ""));
        }
        return sb.ToString().TrimEnd();
    }
}
