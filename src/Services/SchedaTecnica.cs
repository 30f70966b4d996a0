using System.Globalization;
using System.Text;
using BraleTra.Helpers;
using BraleTra.Models;

namespace BraleTra.Services;

/// <summary>
/// La scheda tecnica del computer: dalla lettura dell'hardware (<see cref="LetturaHardware"/>) e dal
/// contesto (memoria, volumi, aggiornamenti, sicurezza, temperature della scheda video) le tessere in
/// evidenza, una scheda per componente e lo stesso in un testo da incollare.
/// </summary>
public static class SchedaTecnica
{
    private static readonly string[] NomiFinti =
        { "to be filled by o.e.m.", "system product name", "system manufacturer", "default string", "o.e.m.", "not applicable", "none" };

    private static string Vero(string? s) => s is { } t && t.Trim().Length > 0 && !NomiFinti.Contains(t.Trim().ToLowerInvariant()) ? t.Trim() : "";

    /// <summary>Il nome del computer (produttore e modello), vuoto se quello scritto è di serie.</summary>
    public static string NomeDelComputer(LetturaHardware l)
    {
        var produttore = Vero(l?.ComputerProduttore);
        var modello = Vero(l?.ComputerModello);
        if (modello.StartsWith(produttore, StringComparison.OrdinalIgnoreCase)) produttore = "";
        return (produttore + " " + modello).Trim();
    }

    /// <summary>Il computer si chiama come la sua scheda madre (i computer assemblati): non serve ripeterlo.</summary>
    public static bool ComputerRipeteLaSchedaMadre(LetturaHardware l)
        => l != null && Vero(l.ComputerModello).Length > 0
           && string.Equals(Vero(l.ComputerModello), Vero(l.SchedaMadreModello), StringComparison.OrdinalIgnoreCase);

    /// <summary>Il tipo di disco a parole; vuoto se Windows non lo dice.</summary>
    public static string TipoLeggibile(string? tipo)
    {
        var t = (tipo ?? "").Trim();
        if (t.Length == 0 || t.Equals("Unspecified", StringComparison.OrdinalIgnoreCase)
            || t.Contains("Fixed hard disk", StringComparison.OrdinalIgnoreCase)) return "";
        if (t.Equals("SSD", StringComparison.OrdinalIgnoreCase)) return Loc.T("Unità a stato solido", "Solid state drive");
        if (t.Equals("HDD", StringComparison.OrdinalIgnoreCase)) return Loc.T("Disco meccanico", "Hard disk drive");
        if (t.Contains("Removable", StringComparison.OrdinalIgnoreCase)) return Loc.T("Rimovibile", "Removable");
        return t;
    }

    /// <summary>La capienza come la scrive il produttore, in unità decimali ("512 GB", "2 TB").</summary>
    public static string Capienza(long byteTotali)
    {
        if (byteTotali <= 0) return "";
        double gb = byteTotali / 1e9;
        return gb >= 1000
            ? (gb / 1000).ToString(gb >= 10000 ? "0" : "0.#", Loc.CulturaDeiNumeri) + " TB"
            : gb.ToString(gb >= 10 ? "0" : "0.#", Loc.CulturaDeiNumeri) + " GB";
    }

    /// <summary>La velocità di una scheda di rete: la cifra e l'unità; vuota se non si sa.</summary>
    public static (string Numero, string Unita) Velocita(long bitAlSecondo)
    {
        if (bitAlSecondo <= 0) return ("", "");
        return bitAlSecondo >= 1_000_000_000
            ? ((bitAlSecondo / 1e9).ToString("0.#", Loc.CulturaDeiNumeri), " Gbit/s")
            : ((bitAlSecondo / 1e6).ToString("0", Loc.CulturaDeiNumeri), " Mbit/s");
    }

    /// <summary>Il nome di un componente senza marchi e sigle di troppo.</summary>
    public static string NomePulito(string? nome)
    {
        var n = NomiLeggibili.SenzaMarchiRegistrati((nome ?? "").Trim());
        return string.Join(" ", n.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>Il livello della salute di un disco, con le parole di tutta l'app.</summary>
    public static string LivelloDellaSalute(DiskHealth salute) => salute switch
    {
        DiskHealth.Good => "ok",
        DiskHealth.Warning => "da-guardare",
        DiskHealth.Critical => "da-sistemare",
        _ => "sconosciuto",
    };

    /// <summary>Il volume che dice la salute di un disco fisico: fra le sue lettere, quello giudicato peggio.</summary>
    public static DiskInfo? VolumeDelGiudizio(DiscoFisico disco, IEnumerable<DiskInfo>? volumi)
    {
        var lettere = CopiaDiSalvataggio.Lettere(disco?.Lettere);
        return (volumi ?? Enumerable.Empty<DiskInfo>())
            .Where(v => v != null && lettere.Contains(CopiaDiSalvataggio.LetteraDi(v.Name)))
            .OrderByDescending(v => v.Health).FirstOrDefault();
    }

    // --- la scheda intera -----------------------------------------------------------------------------

    public static SchedaTecnicaVista Componi(LetturaHardware l, ContestoScheda? c)
    {
        c ??= new ContestoScheda();
        var v = new SchedaTecnicaVista { Letta = l?.Letta == true };
        if (l == null || !l.Letta)
        {
            v.Titolo = Loc.T("Questo computer", "This computer");
            v.Riassunto = Loc.T("L'hardware non si è potuto leggere.", "The hardware couldn't be read.");
            return v;
        }
        var nome = NomeDelComputer(l);
        v.Titolo = nome.Length > 0 ? nome : Loc.T("Questo computer", "This computer");
        v.LettoAlle = Loc.T("letto alle {0}", "read at {0}", l.Quando.ToString(Loc.FormatoData("HH:mm"), Loc.CulturaDelleDate));
        var ramGb = l.Banchi.Sum(b => b.Gb);
        if (ramGb <= 0 && c.MemoriaTotaleGb > 0) ramGb = c.MemoriaTotaleGb;
        v.Riassunto = string.Join(" · ", new[]
        {
            NomePulito(l.Processore.Nome),
            ramGb > 0 ? Loc.T("{0} di memoria", "{0} of memory", TestiVitali.Gb(ramGb)) : "",
            l.Dischi.Count > 0 ? Loc.N(l.Dischi.Count, "1 disco", "{0} dischi", "1 drive", "{0} drives") : "",
            l.WindowsNome,
        }.Where(x => x.Length > 0));

        Tessere(v, l, c, ramGb);
        Schede(v, l, c);
        for (int i = 0; i < v.Schede.Count; i++) v.Schede[i].Colonna = i % 2;
        v.TestoDaCopiare = Testo(v);
        return v;
    }

    private static void Tessere(SchedaTecnicaVista v, LetturaHardware l, ContestoScheda c, double ramGb)
    {
        if (l.Processore.Nome.Length > 0)
            v.Tessere.Add(new TesseraHardware
            {
                Chiave = "cpu", Etichetta = Loc.T("Processore", "Processor"), Icona = "DeveloperBoard20",
                Valore = l.Processore.Core > 0 ? l.Processore.Core.ToString(CultureInfo.CurrentCulture) : "",
                Unita = l.Processore.Core > 0 ? " " + Loc.T("core", "cores") : "",
                Dettaglio = NomePulito(l.Processore.Nome), Livello = l.Processore.Funziona == false ? "da-sistemare" : "ok",
            });
        if (c.MemoriaTotaleGb > 0 && c.MemoriaUsataGb >= 0)
            v.Tessere.Add(new TesseraHardware
            {
                Chiave = "ram", Etichetta = Loc.T("Memoria", "Memory"), Icona = "Ram20",
                Valore = TestiVitali.NumeroGb(c.MemoriaUsataGb), Unita = " / " + TestiVitali.Gb(c.MemoriaTotaleGb),
                Dettaglio = c.NotaMemoria, Livello = c.LivelloMemoria,
            });
        else if (ramGb > 0)
            v.Tessere.Add(new TesseraHardware { Chiave = "ram", Etichetta = Loc.T("Memoria", "Memory"), Icona = "Ram20", Valore = TestiVitali.Gb(ramGb) });
        foreach (var d in c.Volumi.Where(x => x != null && x.TotalGb > 0))
            v.Tessere.Add(new TesseraHardware
            {
                Chiave = "volume-" + d.Name.TrimEnd('\\'), Etichetta = Loc.T("Volume {0}", "Volume {0}", d.Name.TrimEnd('\\')), Icona = "Storage24",
                Valore = TestiVitali.NumeroGb(d.FreeGb), Unita = " " + Loc.T("liberi", "free"),
                Dettaglio = Loc.T("su {0}", "of {0}", TestiVitali.Gb(d.TotalGb)),
                Livello = d.Health >= DiskHealth.Warning ? LivelloDellaSalute(d.Health) : HealthScoreService.LivelloDelDisco(d.FreeGb, d.TotalGb),
            });
        if (c.GpuNucleo > 0)
            v.Tessere.Add(new TesseraHardware
            {
                Chiave = "gpu", Etichetta = Loc.T("Scheda video", "Graphics card"), Icona = "Video48",
                Valore = Math.Round(c.GpuNucleo).ToString(CultureInfo.CurrentCulture), Unita = " °C",
                Livello = Math.Max(c.GpuNucleo, Math.Max(c.GpuPuntoCaldo, c.GpuMemoria)) >= 95 ? "da-guardare" : "ok",
            });
        if (l.WindowsNome.Length > 0)
            v.Tessere.Add(new TesseraHardware
            {
                Chiave = "windows", Etichetta = "Windows", Icona = "Desktop24", Valore = l.WindowsVersione, Dettaglio = l.WindowsNome,
                Livello = c.AggiornamentiWindows > 0 ? "da-guardare" : c.AggiornamentiWindows == 0 ? "ok" : "sconosciuto",
            });
        foreach (var t in v.Tessere) t.Parola = ParoleDegliStati.Parola(t.Livello);
    }

    private static void Schede(SchedaTecnicaVista v, LetturaHardware l, ContestoScheda c)
    {
        var p = l.Processore;
        if (p.Nome.Length > 0)
        {
            var s = Scheda("cpu", Loc.T("Processore", "Processor"), NomePulito(p.Nome), "DeveloperBoard20");
            if (p.Core > 0) s.Righe.Add(new RigaScheda(Loc.T("Core", "Cores"), p.Thread > 0 ? Loc.T("{0} ({1} thread)", "{0} ({1} threads)", p.Core, p.Thread) : p.Core.ToString(CultureInfo.CurrentCulture)));
            if (p.MhzMassimi > 0) s.Righe.Add(new RigaScheda(Loc.T("Frequenza massima", "Max frequency"), TestiVitali.Frequenza(p.MhzMassimi)));
            if (p.Produttore.Length > 0) s.Tecnici.Add(new RigaScheda(Loc.T("Produttore", "Manufacturer"), p.Produttore));
            v.Schede.Add(s);
        }
        if (l.Banchi.Count > 0)
        {
            var s = Scheda("ram", Loc.T("Memoria", "Memory"), TestiVitali.Gb(l.Banchi.Sum(b => b.Gb)), "Ram20");
            if (l.SlotTotali > 0) s.Righe.Add(new RigaScheda(Loc.T("Slot usati", "Slots used"), TestiVitali.SlotUtilizzati(l.Banchi.Count, l.SlotTotali)));
            foreach (var b in l.Banchi)
                s.Tecnici.Add(new RigaScheda(b.Posto.Length > 0 ? b.Posto : Loc.T("Banco", "Module"),
                    TestiVitali.Gb(b.Gb) + (b.Mhz > 0 ? " · " + b.Mhz.ToString("0", CultureInfo.CurrentCulture) + " MHz" : "") + (b.Produttore.Length > 0 ? " · " + b.Produttore : "")));
            v.Schede.Add(s);
        }
        foreach (var g in l.Video.Where(x => x.Nome.Length > 0))
        {
            var s = Scheda("gpu", Loc.T("Scheda video", "Graphics card"), NomePulito(g.Nome), "Video48");
            if (g.MemoriaByte > 0) s.Righe.Add(new RigaScheda(Loc.T("Memoria video", "Video memory"), TestiVitali.Gb(g.MemoriaByte / (1024d * 1024 * 1024))));
            if (g.CodiceProblema > 0) s.Righe.Add(new RigaScheda(Loc.T("Stato", "Status"), Loc.T("Windows segnala un problema (codice {0})", "Windows reports a problem (code {0})", g.CodiceProblema)));
            if (g.DriverVersione.Length > 0) s.Tecnici.Add(new RigaScheda(Loc.T("Versione driver", "Driver version"), g.DriverVersione));
            v.Schede.Add(s);
        }
        foreach (var d in l.Dischi)
        {
            var s = Scheda("disco-" + d.Indice, Loc.T("Disco {0}", "Drive {0}", d.Indice >= 0 ? d.Indice : l.Dischi.IndexOf(d)), d.Modello, "Storage24");
            if (Capienza(d.Byte) is { Length: > 0 } cap) s.Righe.Add(new RigaScheda(Loc.T("Capienza", "Capacity"), cap));
            if (TipoLeggibile(d.Tipo) is { Length: > 0 } tipo) s.Righe.Add(new RigaScheda(Loc.T("Tipo", "Type"), tipo));
            if (d.Lettere.Length > 0) s.Righe.Add(new RigaScheda(Loc.T("Unità", "Volumes"), d.Lettere));
            if (VolumeDelGiudizio(d, c.Volumi) is { } vol && vol.Health != DiskHealth.Unknown)
                s.Righe.Add(new RigaScheda(Loc.T("Salute", "Health"), vol.HealthStatus, vol.MotivoSalute));
            if (d.Interfaccia.Length > 0) s.Tecnici.Add(new RigaScheda(Loc.T("Interfaccia", "Interface"), d.Interfaccia));
            if (d.Seriale.Length > 0) s.Tecnici.Add(new RigaScheda(Loc.T("Numero di serie", "Serial number"), d.Seriale));
            v.Schede.Add(s);
        }
        foreach (var r in l.Rete.Where(x => x.Nome.Length > 0))
        {
            var s = Scheda("rete", r.SenzaFili == true ? "Wi-Fi" : Loc.T("Scheda di rete", "Network adapter"), NomePulito(r.Nome), "NetworkCheck24");
            var (numero, unita) = Velocita(r.BitAlSecondo);
            if (r.Collegata is { } col) s.Righe.Add(new RigaScheda(Loc.T("Collegata", "Connected"), col ? Loc.T("sì", "yes") : Loc.T("no", "no")));
            if (numero.Length > 0) s.Righe.Add(new RigaScheda(Loc.T("Velocità", "Speed"), numero + unita));
            if (r.Mac.Length > 0) s.Tecnici.Add(new RigaScheda(Loc.T("Indirizzo MAC", "MAC address"), r.Mac));
            v.Schede.Add(s);
        }
        if (Vero(l.SchedaMadreModello).Length > 0 || l.BiosVersione.Length > 0)
        {
            var s = Scheda("scheda-madre", Loc.T("Scheda madre", "Motherboard"), (Vero(l.SchedaMadreProduttore) + " " + Vero(l.SchedaMadreModello)).Trim(), "Board20");
            if (l.BiosVersione.Length > 0) s.Righe.Add(new RigaScheda("BIOS", (l.BiosProduttore + " " + l.BiosVersione).Trim()));
            if (l.BiosData is { } data) s.Tecnici.Add(new RigaScheda(Loc.T("Data BIOS", "BIOS date"), data.ToString(Loc.FormatoData("dd/MM/yyyy"), Loc.CulturaDelleDate)));
            if (c.Sicurezza is { TpmLetto: true } tpm)
                s.Tecnici.Add(new RigaScheda("TPM", tpm.TpmPresente ? (tpm.TpmAttivo ? Loc.T("attivo", "active") : Loc.T("presente, non attivo", "present, not active")) + (tpm.TpmVersione.Length > 0 ? " · " + tpm.TpmVersione : "") : Loc.T("assente", "missing")));
            if (c.Sicurezza is { AvvioProtettoLetto: true } sb)
                s.Tecnici.Add(new RigaScheda(Loc.T("Avvio protetto", "Secure Boot"), sb.AvvioProtettoAttivo ? Loc.T("acceso", "on") : Loc.T("spento", "off")));
            v.Schede.Add(s);
        }
    }

    private static SchedaComponente Scheda(string chiave, string titolo, string sottotitolo, string icona)
        => new() { Chiave = chiave, Titolo = titolo, Sottotitolo = sottotitolo ?? "", Icona = icona };

    /// <summary>Tutta la scheda in un testo semplice, da incollare in una richiesta d'aiuto.</summary>
    private static string Testo(SchedaTecnicaVista v)
    {
        var sb = new StringBuilder();
        sb.AppendLine(v.Titolo);
        if (v.Riassunto.Length > 0) sb.AppendLine(v.Riassunto);
        foreach (var s in v.Schede)
        {
            sb.AppendLine();
            sb.AppendLine(s.Titolo + (s.Sottotitolo.Length > 0 ? ": " + s.Sottotitolo : ""));
            foreach (var r in s.Righe.Concat(s.Tecnici))
                sb.AppendLine("  " + r.Etichetta + ": " + r.Valore + (r.HaNota ? " (" + r.Nota + ")" : ""));
        }
        return sb.ToString().TrimEnd();
    }
}
