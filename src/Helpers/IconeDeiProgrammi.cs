using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using System.Windows.Media;
using Microsoft.Win32;

namespace BraleTra.Helpers;

public static class IconeDeiProgrammi
{
    private static IReadOnlyList<Installato>? _installati;
    private static DateTime _lettiAlle;

    private static IReadOnlyList<Installato> Installati()
    {
        if (_installati != null && (DateTime.UtcNow - _lettiAlle).TotalMinutes < 5)
            return _installati;

        var lista = new List<Installato>();
        var radici = new[]
        {
            (Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
            (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
            (Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
        };
        foreach (var (radice, sotto) in radici)
        {
            try
            {
                using var cartella = radice.OpenSubKey(sotto);
                if (cartella is null) continue;
                foreach (var sub in cartella.GetSubKeyNames())
                {
                    // An unreadable entry is skipped without losing the rest of the key; the outer
                    // catch does the same for a whole root that cannot be opened.
                    try
                    {
                        using var k = cartella.OpenSubKey(sub);
                        var nome = (k?.GetValue("DisplayName") as string)?.Trim() ?? "";
                        // Entries without a display name cannot be matched against text, so they
                        // are left out.
                        if (nome.Length == 0) continue;
                        lista.Add(new Installato(nome,
                            k?.GetValue("DisplayIcon") as string,
                            k?.GetValue("UninstallString") as string,
                            k?.GetValue("InstallLocation") as string));
                    }
                    catch { }
                }
            }
            catch { }
        }
        _installati = lista;
        _lettiAlle = DateTime.UtcNow;
        // Text lookups were matched against the old list, so they are dropped whenever the list is
        // read again, otherwise they could keep icons of programs no longer installed.
        PerTesto.Clear();
        return lista;
    }

    /// <summary>
    /// L'icona del programma di uno dei processi indicati: il primo il cui exe ha una voce "App Paths" nel registro.
    /// </summary>
    public static ImageSource? PerProcessi(IEnumerable<string>? processi)
    {
        if (processi == null) return null;
        // The cache key is the process names joined in order, ignoring case, so the same names in
        // another order are a separate entry. A cached null is kept too, so a process without an
        // icon is not looked up again.
        var coda = string.Join("|", processi);
        if (coda.Length == 0) return null;
        return PerProcesso.GetOrAdd(coda, _ =>
        {
            try
            {
                var riconosciuto = PercorsoDelProcesso(processi, LeggiAppPaths);
                // The path is put in quotes so that a path with spaces is read as a single
                // command.
                return riconosciuto == null ? null : IconExtractor.ForCommand("\"" + riconosciuto + "\"");
            }
            catch
            {
                return null;
            }
        });
    }

    /// <summary>
    /// Dove il sistema tiene il programma: la voce "App Paths" del registro, prima dell'utente e poi della macchina.
    /// </summary>
    private static string? LeggiAppPaths(string exe)
    {
        foreach (var radice in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            try
            {
                using var k = radice.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exe);
                // The unnamed default value of the "App Paths" key holds the program path.
                var percorso = k?.GetValue("") as string;
                if (percorso != null && percorso.Trim().Length > 0) return percorso;
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Il percorso del programma per una serie di nomi di processo, provandoli nell'ordine. <paramref name="appPaths"/>
    /// dice dove sta un exe.
    /// </summary>
    public static string? PercorsoDelProcesso(IEnumerable<string>? processi, Func<string, string?> appPaths)
    {
        if (processi == null || appPaths == null) return null;
        foreach (var processo in processi)
        {
            var exe = (processo ?? "").Trim();
            if (exe.Length == 0) continue;
            // "App Paths" keys are named with the extension, so "chrome" is looked up as
            // "chrome.exe".
            if (!exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) exe += ".exe";
            // Outer spaces and quotes are stripped so a value like " \"C:\\x\\a.exe\" " gives
            // C:\x\a.exe; a value of only quotes counts as empty and the next process is tried.
            var percorso = (appPaths(exe) ?? "").Trim().Trim('"').Trim();
            if (percorso.Length > 0) return percorso;
        }
        return null;
    }

    /// <summary>
    /// L'icona del programma che appare, per nome, nel testo: il programma si cerca tra quelli installati e la sua
    /// icona si ricava dai dati della sua voce di disinstallazione.
    /// </summary>
    public static ImageSource? NelTesto(string? testo)
    {
        if (string.IsNullOrWhiteSpace(testo)) return null;
        // The installed list is read before the cache is used, because reading it again clears the
        // cache.
        var installati = Installati();
        return PerTesto.GetOrAdd(testo, t =>
        {
            try
            {
                var cercato = ProgrammaNelTesto(t, installati.Select(i => i.Nome));
                if (cercato == null) return null;
                var programma = installati.First(i => string.Equals(i.Nome, cercato, StringComparison.Ordinal));
                return IconExtractor.ForProgram(programma.Icona, programma.Disinstalla, programma.Cartella);
            }
            catch
            {
                return null;
            }
        });
    }

    private static readonly ConcurrentDictionary<string, ImageSource?> PerTesto = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, ImageSource?> PerProcesso = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Il nome del programma più lungo che il testo nomina per intero. I nomi senza spazi devono avere almeno 5
    /// caratteri, quelli con spazi almeno 4. Un nome di una sola parola senza maiuscole dopo la prima lettera conta
    /// solo se comincia con la maiuscola e non sta a inizio frase.
    /// </summary>
    public static string? ProgrammaNelTesto(string testo, IEnumerable<string> nomi)
    {
        if (string.IsNullOrWhiteSpace(testo) || nomi == null) return null;
        string? migliore = null;
        foreach (var grezzo in nomi)
        {
            var n = grezzo?.Trim() ?? "";
            var conSpazi = n.Any(char.IsWhiteSpace);
            if (n.Length < (conSpazi ? 4 : 5)) continue;
            // Only a strictly longer name can replace the best one, so of two names of equal
            // length the first in the list wins.
            if (migliore != null && n.Length <= migliore.Length) continue;
            var nomeSenzaSpazi = FattoComeUnaParola(n);
            // A plain lowercase word such as "steam" is never taken; "Steam" is taken only in the
            // middle of a sentence, to avoid matching ordinary words.
            if (nomeSenzaSpazi && !char.IsUpper(n[0])) continue;
            // Trovato se compare per intero e non fa parte di una parola più grande attorno.
            var da = 0;
            while (true)
            {
                var pos = testo.IndexOf(n, da, StringComparison.Ordinal);
                if (pos < 0) break;
                // A match is kept only if letters or digits do not continue it on either side, so
                // "Word" does not match inside "WordPad".
                var primaOk = pos == 0 || !char.IsLetterOrDigit(testo[pos - 1]);
                var dopo = pos + n.Length;
                var doponOk = dopo >= testo.Length || !char.IsLetterOrDigit(testo[dopo]);
                if (primaOk && doponOk && (!nomeSenzaSpazi || !AInizioFrase(testo, pos)))
                {
                    migliore = n;
                    break;
                }
                // The search starts again one character further on, so a later occurrence with
                // proper borders can still be found.
                da = pos + 1;
            }
        }
        return migliore;
    }

    /// <summary>Il nome è una parola sola, di sole lettere, senza maiuscole dopo la prima.</summary>
    internal static bool FattoComeUnaParola(string nome)
    {
        if (string.IsNullOrEmpty(nome)) return false;
        for (var i = 0; i < nome.Length; i++)
        {
            if (!char.IsLetter(nome[i]) || (i > 0 && char.IsUpper(nome[i]))) return false;
        }
        return true;
    }

    /// <summary>La posizione è a inizio frase: prima ci sono solo spazi e poi l'inizio del testo o la fine di una frase.</summary>
    internal static bool AInizioFrase(string testo, int posizione)
    {
        var p = posizione - 1;
        while (p >= 0 && (testo[p] == ' ' || testo[p] == '\t')) p--;
        if (p < 0) return true;
        var c = testo[p];
        return c == '.' || c == '!' || c == '?' || c == '…' || c == '\n' || c == '\r';
    }

    public sealed record Installato(string Nome, string? Icona, string? Disinstalla, string? Cartella);
}

/// <summary>Usa <see cref="IconeDeiProgrammi.NelTesto"/>.</summary>
public sealed class IconaDelProgrammaNelTestoConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A binding error must not break the view, so any failure shows no icon.
        try { return IconeDeiProgrammi.NelTesto(value as string); } catch { return null; }
    }
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}
