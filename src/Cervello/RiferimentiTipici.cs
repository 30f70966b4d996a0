using System.Collections.Generic;
using BraleTra.Helpers;

namespace BraleTra.Cervello;

/// <summary>
/// Una soglia di riferimento: fino a quanto una misura è ancora nella norma e da quanto in poi va guardata. Non è un obiettivo imposto a
/// nessuno. Vale <b>solo su questo computer</b>: la tabella non sa nulla di nessun altro.
/// </summary>
public sealed class Riferimento
{
    /// <summary>Chiave stabile della voce.</summary>
    public string Chiave = "";

    /// <summary>Il nome della misura.</summary>
    public string Nome = "";

    /// <summary>Il segnale da leggere con <see cref="StatoPc.Leggi"/>.</summary>
    public string Segnale = "";

    /// <summary>Vero se più alto è meglio (il disco libero, la batteria), falso se più basso è meglio (la memoria in uso, la temperatura).</summary>
    public bool PiuAltoEMeglio;

    /// <summary>Il valore a cui la misura è inequivocabilmente in regola.</summary>
    public double Buono;

    /// <summary>Il valore da cui la misura comincia a pesare.</summary>
    public double Attenzione;

    /// <summary>Come scrivere i valori di questa voce.</summary>
    public FormatoRiferimento Formato;

    /// <summary>Vero per la misura che c'è solo sui portatili, come la batteria: altrove la tabella non la prova neanche.</summary>
    public bool SoloPortatili;

    /// <summary>La fonte del valore di riferimento.</summary>
    public string Fonte = "";

    /// <summary>La frase di questa voce quando la misura sta meglio del riferimento.</summary>
    public string Meglio = "";

    /// <summary>La frase di questa voce quando la misura è nella norma.</summary>
    public string InLinea = "";

    /// <summary>La frase di questa voce quando la misura sta sotto il riferimento.</summary>
    public string Sotto = "";
}

/// <summary>Un riferimento confrontato con un valore letto su questo computer, da scrivere dentro la frase della voce.</summary>
public sealed class VoceTipico
{
    /// <summary>Il computer sta meglio del riferimento.</summary>
    public const string Meglio = "meglio";
    /// <summary>Nella norma.</summary>
    public const string InLinea = "in-linea";
    /// <summary>Il computer sta sotto il riferimento.</summary>
    public const string Sotto = "sotto";

    public string Chiave = "";
    public string Nome = "";
    public double ValoreTuo;
    public string Tuo = "";
    public string Rif = "";
    public string Verso = InLinea;
    public string Frase = "";
    public string Fonte = "";
}

/// <summary>Il confronto tra questo computer e i riferimenti tipici di <see cref="RiferimentiTipici"/>.</summary>
public sealed class ConfrontoTipicoReport
{
    /// <summary>Il verso in cui sta la maggioranza delle misure di un computer: come <see cref="VoceTipico.Meglio"/> più <see cref="Muto"/> per quando non c'è niente da confrontare.</summary>
    public const string Meglio = "meglio";
    /// <summary>Nel complesso il computer è nella norma.</summary>
    public const string InLinea = "in-linea";
    /// <summary>Il computer sta sotto il riferimento in almeno tante misure quante ne stanno meglio.</summary>
    public const string Sotto = "sotto";
    /// <summary>Nessuna misura da confrontare.</summary>
    public const string Muto = "muto";

    /// <summary>Una sola voce per misura che davvero si è letta su questo computer.</summary>
    public List<VoceTipico> Voci = new();

    /// <summary>Il titolo sopra il confronto, scritto per intero dal motore.</summary>
    public string Titolo = "";

    /// <summary>Verso della maggioranza delle misure, una sola parola da guardare al posto di contarle.</summary>
    public string Verso = Muto;

    /// <summary>La nota fissa sotto il confronto: dice da dove vengono i riferimenti e che nessun computer viene confrontato con quello di qualcun altro.</summary>
    public string Nota = RiferimentiTipici.NotaOnesta;

    /// <summary>Quante misure stanno meglio del proprio riferimento.</summary>
    public int QuanteMeglio;
    /// <summary>Quante nella norma.</summary>
    public int QuanteInLinea;
    /// <summary>Quante sotto il riferimento.</summary>
    public int QuanteSotto;

    /// <summary>Se c'è almeno una misura da confrontare.</summary>
    public bool HaDati => Voci.Count > 0;
}

/// <summary>
/// Le misure del computer confrontate con i valori di riferimento generali per un computer Windows: le soglie con cui BraleTra
/// giudica un computer e i requisiti minimi di Windows 11.
/// </summary>
internal static class RiferimentiTipici
{
    /// <summary>Tutto il confronto si fa su questo computer, non su dati di nessun altro.</summary>
    public static string NotaOnesta => Loc.T("Confronto con valori di riferimento generali per un computer Windows (le soglie con cui BraleTra giudica un computer e i requisiti minimi di Windows 11), non con dati di altri utenti: questo confronto si fa tutto su questo computer.", "Comparison with general reference values for a Windows computer (the thresholds BraleTra judges a computer by, and the minimum requirements of Windows 11), not with data from other users: this comparison is done entirely on this computer.");


    /// <summary>
    /// Built on each read, so these source texts follow the current language like the table itself.
    /// </summary>
    private static string FontePunteggio => Loc.T("Le soglie con cui BraleTra calcola il punteggio di salute di questo computer.", "The thresholds BraleTra uses to work out this computer's score.");
    private static string FonteWindows11 => Loc.T("Il requisito minimo dichiarato da Microsoft per Windows 11: 4 GB di memoria.", "The minimum requirement Microsoft states for Windows 11: 4 GB of memory.");
    /// <summary>
    /// The 80 and 60 written here are the same numbers as Buono and Attenzione of the battery
    /// entry; change them together.
    /// </summary>
    private static string FonteAvvisiBatteria => Loc.T($"Le soglie con cui BraleTra segnala una batteria consumata ({80:0}%) e ne consiglia la sostituzione ({60:0}%).", $"The thresholds BraleTra uses to flag a worn battery ({80:0}%) and to advise replacing it ({60:0}%).");


    /// <summary>I riferimenti, un segnale per ciascuno, scritti nella lingua corrente.</summary>
    public static Riferimento[] Tabella => new[]
    {
        new Riferimento
        {
            // Each key is stable and used by Componi; "memoria-montata" is matched by name there,
            // so renaming it changes which reference is written.
            Chiave = "avvio-programmi",
            Nome = Loc.T("Programmi che partono con Windows", "Programs that start with Windows"), Segnale = "avvio.programmi", PiuAltoEMeglio = false, Buono = 7, Attenzione = 12, Formato = FormatoRiferimento.Intero,
            Fonte = FontePunteggio + Loc.T(" Da 7 programmi in su l'accensione comincia a rallentare, da 12 in su rallenta molto.", " From 7 programs up startup begins to slow down, from 12 up it slows down a lot."),
            Meglio = Loc.T("Il tuo avvio è più leggero del riferimento (programmi che partono con Windows: {tuo}); l'accensione comincia a rallentare da {rif} programmi in su.", "Your startup is lighter than the reference (programs that start with Windows: {tuo}); startup begins to slow down from {rif} programs up."),
            InLinea = Loc.T("Il tuo avvio è nella norma: partono {tuo} programmi con Windows.", "Your startup is normal: {tuo} programs start with Windows."),
            Sotto = Loc.T("Il tuo avvio è più carico del riferimento: partono {tuo} programmi con Windows, contro i {rif} da cui l'accensione comincia a rallentare.", "Your startup is heavier than the reference: {tuo} programs start with Windows, against the {rif} from which startup begins to slow down.")
        },
        new Riferimento
        {
            Chiave = "spazio-libero", Nome = Loc.T("Spazio libero sul disco", "Free space on the drive"), Segnale = "spazio.percento-libero", PiuAltoEMeglio = true, Buono = 20, Attenzione = 10, Formato = FormatoRiferimento.Percento,
            Fonte = FontePunteggio + Loc.T($" Sotto il {20}% di spazio libero lo spazio comincia a scarseggiare, sotto il {10}% il disco è pieno.", $" Below {20}% of free space, space starts running low; below {10}% the drive is full."),
            Meglio = Loc.T("Hai più spazio libero del riferimento: {tuo} del disco, contro il {rif} sotto cui lo spazio comincia a scarseggiare.", "You have more free space than the reference: {tuo} of the drive, against the {rif} below which space starts running low."),
            InLinea = Loc.T("Lo spazio libero è nella norma: {tuo} del disco.", "The free space is normal: {tuo} of the drive."),
            Sotto = Loc.T("Hai meno spazio libero del riferimento: {tuo} del disco, mentre sotto il {rif} lo spazio comincia a scarseggiare.", "You have less free space than the reference: {tuo} of the drive, while below {rif} space starts running low.")
        },
        new Riferimento
        {
            Chiave = "memoria-uso", Nome = Loc.T("Memoria occupata", "Memory in use"), Segnale = "ram.percento", PiuAltoEMeglio = false, Buono = 75, Attenzione = 90, Formato = FormatoRiferimento.Percento,
            Fonte = FontePunteggio + Loc.T($" Dal {75:0}% di memoria occupata il computer comincia a rallentare, dal {90:0}% diventa molto lento.", $" From {75:0}% of memory in use the computer starts to slow down, from {90:0}% it becomes very slow."),
            Meglio = Loc.T("La memoria è più libera del riferimento: ne hai occupata il {tuo}, e si comincia a rallentare dal {rif} in su.", "The memory is freer than the reference: {tuo} of it is in use, and the slowdown starts from {rif} up."),
            InLinea = Loc.T("La memoria occupata è nella norma: {tuo}.", "The memory in use is normal: {tuo}."),
            Sotto = Loc.T("La memoria è più occupata del riferimento: {tuo}, contro il {rif} da cui un computer comincia a rallentare.", "The memory is more used than the reference: {tuo}, against the {rif} from which a computer starts to slow down.")
        },
        new Riferimento
        {
            Chiave = "memoria-montata", Nome = Loc.T("Memoria installata", "Installed memory"), Segnale = "ram.totale-gb", PiuAltoEMeglio = true, Buono = 8, Attenzione = 4, Formato = FormatoRiferimento.Giga,
            Fonte = FonteWindows11 + Loc.T(" Il riferimento comodo è il doppio del minimo, 8 GB.", " The comfortable amount is double the minimum, 8 GB."),
            Meglio = Loc.T("Di memoria ne hai in abbondanza: {tuo} installati, contro i 4 GB che Windows 11 chiede come minimo.", "You have plenty of memory: {tuo} installed, against the 4 GB Windows 11 asks for as a minimum."),
            InLinea = Loc.T("La memoria installata basta: {tuo}, sopra i 4 GB minimi di Windows 11.", "The installed memory is enough: {tuo}, above the 4 GB minimum of Windows 11."),
            Sotto = Loc.T("Hai poca memoria installata: {tuo}, cioè sotto i {rif} che Windows 11 chiede come minimo.", "You have little memory installed: {tuo}, that is below the {rif} Windows 11 asks for as a minimum.")
        },
        new Riferimento
        {
            Chiave = "temperatura", Nome = Loc.T("Temperatura del processore", "Processor temperature"), Segnale = "temperatura.cpu", PiuAltoEMeglio = false, Buono = 85, Attenzione = 95, Formato = FormatoRiferimento.Gradi,
            Fonte = FontePunteggio + Loc.T($" Da {85:0} gradi in su conviene controllare ventole e polvere, da {95:0} il processore rallenta da solo.", $" From {85:0} degrees up, fans and dust need checking; from {95:0} the processor slows itself down."),
            Meglio = Loc.T("Il processore sta più fresco del riferimento: {tuo}, e la temperatura è alta da {rif} in su.", "The processor runs cooler than the reference: {tuo}, and a temperature counts as high from {rif} up."),
            InLinea = Loc.T("La temperatura del processore è nella norma: {tuo}.", "The processor temperature is normal: {tuo}."),
            Sotto = Loc.T("Il processore sta più caldo del riferimento: {tuo}, contro i {rif} da cui una temperatura è alta.", "The processor runs hotter than the reference: {tuo}, against the {rif} from which a temperature counts as high.")
        },
        new Riferimento
        {
            Chiave = "da-pulire", Nome = Loc.T("File da pulire", "Files to clean up"), Segnale = "spazio.recuperabile-byte", PiuAltoEMeglio = false, Buono = 1024d * 1024 * 1024, Attenzione = 5d * 1024 * 1024 * 1024, Formato = FormatoRiferimento.GigaDaByte,
            Fonte = FontePunteggio + Loc.T(" Da 1 GB di file inutili in su conviene pulire, da 5 GB in su è parecchio.", " From 1 GB of useless files up a cleanup pays off, from 5 GB up it's a lot."),
            Meglio = Loc.T("Hai meno file inutili del riferimento: {tuo} da eliminare, mentre conviene pulire da {rif} in su.", "You have fewer useless files than the reference: {tuo} to delete, while a cleanup pays off from {rif} up."),
            InLinea = Loc.T("I file inutili sono nella norma: {tuo} da eliminare.", "The useless files are normal: {tuo} to delete."),
            Sotto = Loc.T("Hai più file inutili del riferimento: {tuo} da eliminare, contro i {rif} da cui conviene pulire.", "You have more useless files than the reference: {tuo} to delete, against the {rif} from which a cleanup pays off.")
        },
        new Riferimento
        {
            Chiave = "batteria", Nome = Loc.T("Salute della batteria", "Battery health"), Segnale = "batteria.salute", PiuAltoEMeglio = true, Buono = 80, Attenzione = 60, Formato = FormatoRiferimento.Percento, SoloPortatili = true,
            Fonte = FonteAvvisiBatteria,
            Meglio = Loc.T("La batteria è in condizioni migliori del riferimento: tiene ancora il {tuo} di quando era nuova, e si parla di usura sotto l'{rif}.", "The battery is in better shape than the reference: it still holds {tuo} of when it was new, and it counts as worn below {rif}."),
            InLinea = Loc.T("La batteria ha l'usura che ci si aspetta: tiene il {tuo} di quando era nuova.", "The battery has the wear you would expect: it holds {tuo} of when it was new."),
            Sotto = Loc.T("La batteria è più consumata del riferimento: tiene il {tuo} di quando era nuova, contro il {rif} sotto cui conviene pensare a sostituirla.", "The battery is more worn than the reference: it holds {tuo} of when it was new, against the {rif} below which it is worth thinking about replacing it.")
        },
    };

    /// <summary>
    /// Mette le misure di <paramref name="stato"/> nei riferimenti, una per voce, e ricava il verso in cui sta il computer nella maggioranza delle misure.
    /// Le misure che il computer non ha non finiscono nel report, così un PC senza batteria non la vede nemmeno tra le voci vuote.
    /// </summary>
    public static ConfrontoTipicoReport Confronta(StatoPc stato)
    {
        // Voci starts empty and Verso starts as Muto, so a report returned early already reads as
        // "nothing to compare".
        var report = new ConfrontoTipicoReport();
        // A missing state gives an empty report with only the title set; Concludi is not run.
        if (stato == null) { report.Titolo = TitoloMuto; return report; }

        // Tabella builds a new array on every access, so the texts are always in the current
        // language; read it once per loop, not per item.
        foreach (var r in Tabella)
        {
            // Battery only on laptops: on a desktop the entry is skipped even if a value exists,
            // so it never counts as a reading.
            if (r.SoloPortatili && !stato.Portatile) continue;
            // A signal that was never measured is left out entirely rather than counted as in
            // line, so the counts cover only real readings.
            if (!stato.Misurato(r.Segnale)) continue;

            var voce = Componi(r, stato.Leggi(r.Segnale).Valore);
            // Componi returns null only for a null reference, which the table never holds; the
            // check keeps the counts matched to Voci.
            if (voce == null) continue;

            report.Voci.Add(voce);
            // Each entry lands in exactly one counter, so QuanteMeglio + QuanteInLinea +
            // QuanteSotto always equals Voci.Count.
            if (voce.Verso == VoceTipico.Meglio) report.QuanteMeglio++;
            else if (voce.Verso == VoceTipico.Sotto) report.QuanteSotto++;
            else report.QuanteInLinea++;
        }

        // Concludi needs the finished counts, so it runs only after every entry has been added.
        Concludi(report);
        return report;
    }

    /// <summary>Il confronto di un solo valore con il suo riferimento, o <c>null</c> se il riferimento <paramref name="r"/> non c'è.</summary>
    public static VoceTipico Componi(Riferimento r, double valore)
    {
        // No reference means no entry; the caller skips it.
        if (r == null) return null;
        string verso = Verso(r, valore);
        // The written threshold depends on the verdict: a value below the reference is compared
        // with Attenzione, the other cases with Buono. For free space, 8% shows "10%", 25% shows
        // "20%".
        double limite = verso == VoceTipico.Sotto ? r.Attenzione : r.Buono;
        // Per la memoria installata il riferimento scritto è sempre il minimo di Windows 11.
        if (r.Chiave == "memoria-montata") limite = r.Attenzione;

        // Tuo and Rif use the entry's format, so "{tuo}" and "{rif}" in the sentence carry the
        // same units as the reading.
        var voce = new VoceTipico
        {
            Chiave = r.Chiave, Nome = r.Nome,
            ValoreTuo = valore,
            Tuo = Scrivi(valore, r.Formato),
            Rif = Scrivi(limite, r.Formato),
            Verso = verso, Fonte = r.Fonte
        };
        // The three sentences match the three verdicts; a null sentence becomes empty rather than
        // failing.
        string frase = verso == VoceTipico.Meglio ? r.Meglio : verso == VoceTipico.Sotto ? r.Sotto : r.InLinea;
        // Only the placeholders "{tuo}" and "{rif}" are replaced; any other brace text stays as
        // written.
        voce.Frase = (frase ?? "").Replace("{tuo}", voce.Tuo).Replace("{rif}", voce.Rif);
        return voce;
    }

    /// <summary>Il verso in cui sta un valore rispetto al suo riferimento: <see cref="VoceTipico.Meglio"/>, <see cref="VoceTipico.InLinea"/> o <see cref="VoceTipico.Sotto"/>.</summary>
    public static string Verso(Riferimento r, double valore)
    {
        // With no reference the value is treated as in line.
        if (r == null) return VoceTipico.InLinea;
        if (r.PiuAltoEMeglio)
        {
            // Both bounds are strict, so a value exactly on Buono or on Attenzione is in line.
            // Free space: 25 better, 20 in line, 10 in line, 9 below.
            if (valore > r.Buono) return VoceTipico.Meglio;
            if (valore < r.Attenzione) return VoceTipico.Sotto;
            return VoceTipico.InLinea;
        }
        // Lower is better, so the comparisons flip. Startup programs: 6 better, 7 to 12 in line,
        // 13 below. This assumes Buono is below Attenzione here and above it when higher is
        // better.
        if (valore < r.Buono) return VoceTipico.Meglio;
        if (valore > r.Attenzione) return VoceTipico.Sotto;
        return VoceTipico.InLinea;
    }

    private static string TitoloMuto => Loc.T("Non ho ancora abbastanza misure di questo computer per fare un confronto.", "I don't have enough readings of this computer yet to make a comparison.");

    private static void Concludi(ConfrontoTipicoReport report)
    {
        // No readings at all: the report says so and no counts are used.
        if (report.Voci.Count == 0) { report.Verso = ConfrontoTipicoReport.Muto; report.Titolo = TitoloMuto; return; }

        int quante = report.Voci.Count;
        // Better only when nothing is below and at least one is better; the title says whether
        // every reading is better or some are just in line.
        if (report.QuanteSotto == 0 && report.QuanteMeglio > 0)
        {
            report.Verso = ConfrontoTipicoReport.Meglio;
            // Loc.N picks singular or plural on the count; with a single reading that is better
            // the singular sentence is used.
            report.Titolo = report.QuanteMeglio == quante
                ? Loc.N(quante, "Il computer è in buone condizioni: l'unica misura che ho sta meglio del riferimento.", "Il computer è in buone condizioni: tutte le {0} misure che ho stanno meglio del riferimento.",
                    "The computer is in good shape: the only reading I have is better than the reference.", "The computer is in good shape: all {0} readings I have are better than the reference.")
                : Loc.T($"Il computer è in buone condizioni: {Numeri.Conta(report.QuanteMeglio, Loc.T("misura sta", "reading is"), Loc.T("misure stanno", "readings are"))} meglio del riferimento, il resto è nella norma.", $"The computer is in good shape: {Numeri.Conta(report.QuanteMeglio, Loc.T("misura sta", "reading is"), Loc.T("misure stanno", "readings are"))} better than the reference, the rest is normal.");
            return;
        }
        // Nothing below and nothing better means every reading is in line.
        if (report.QuanteSotto == 0)
        {
            report.Verso = ConfrontoTipicoReport.InLinea;
            report.Titolo = Loc.T("Questo computer è nella norma: nessuna delle misure che ho è sotto il riferimento.", "This computer is normal: none of the readings I have is below the reference.");
            return;
        }
        // A mix where more readings are better than below still counts as in line overall, with
        // both counts written in the title. Example: 3 better and 1 below gives in line.
        if (report.QuanteMeglio > report.QuanteSotto)
        {
            report.Verso = ConfrontoTipicoReport.InLinea;
            report.Titolo = Loc.T($"Nel complesso il computer è in buone condizioni: {Numeri.Conta(report.QuanteMeglio, Loc.T("misura sta", "reading is"), Loc.T("misure stanno", "readings are"))} meglio del riferimento, {Numeri.Conta(report.QuanteSotto, Loc.T("resta sotto", "is below"), Loc.T("restano sotto", "are below"))}.", $"On the whole the computer is in good shape: {Numeri.Conta(report.QuanteMeglio, Loc.T("misura sta", "reading is"), Loc.T("misure stanno", "readings are"))} better than the reference, {Numeri.Conta(report.QuanteSotto, Loc.T("resta sotto", "is below"), Loc.T("restano sotto", "are below"))}.");
            return;
        }
        // Reached when at least one reading is below and below readings are at least as many as
        // better ones: 2 better and 2 below gives below.
        report.Verso = ConfrontoTipicoReport.Sotto;
        // The first number is the count below, used for singular or plural; the second is the
        // total of readings, filling "{1}".
        report.Titolo = Loc.N(report.QuanteSotto,
            "C'è 1 misura sotto il riferimento, su {1}: qui sotto trovi il dettaglio.",
            "Ci sono {0} misure sotto il riferimento, su {1}: qui sotto trovi il dettaglio di ciascuna.",
            "There's 1 reading below the reference, out of {1}: the details are below.",
            "There are {0} readings below the reference, out of {1}: the details for each one are below.", quante);
    }

    /// <summary>
    /// GigaDaByte takes bytes and lets Numeri.Byte pick the unit; Giga takes a value already in GB.
    /// Any other format, Intero included, prints a whole number with thousands separators.
    /// </summary>
    private static string Scrivi(double valore, FormatoRiferimento formato) => formato switch
    {
        FormatoRiferimento.Percento => Numeri.Percento(valore),
        FormatoRiferimento.Giga => Numeri.Gb(valore),
        FormatoRiferimento.GigaDaByte => Numeri.Byte(valore),
        FormatoRiferimento.Gradi => Numeri.Gradi(valore),
        _ => Numeri.Intero(valore)
    };

    /// <summary>Le chiavi della tabella, nell'ordine in cui compaiono.</summary>
    public static List<string> Chiavi()
    {
        // Keys come out in table order, which is also the order of the entries in a report.
        var chiavi = new List<string>();
        foreach (var r in Tabella) chiavi.Add(r.Chiave);
        return chiavi;
    }
}
