using System.Diagnostics;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Chi sia un processo, fotografato nell’istante. <see cref="Nessuno"/> — nessun processo con quel numero — e chi c’è ma non si è lasciato interrogare non diventano mai la stessa cosa.
/// </summary>
public readonly record struct IdentitaProcesso(bool Vivo, string Nome, System.DateTime? Avvio)
{
    /// <summary>
    /// No process has this pid. A process that exists but can't be read is instead Vivo with an
    /// empty name and a null start.
    /// </summary>
    public static readonly IdentitaProcesso Nessuno = new(false, "", null);

    public static IdentitaProcesso Leggi(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            // A process that has already exited counts as gone, not as alive.
            if (p.HasExited) return Nessuno;
            System.DateTime? avvio = null;
            // StartTime can throw for processes of other accounts. Avvio then stays null and is
            // not compared.
            try { avvio = p.StartTime; } catch { }
            return new IdentitaProcesso(true, p.ProcessName, avvio);
        }
        catch (System.ArgumentException) { return Nessuno; }
        catch (System.InvalidOperationException) { return Nessuno; }
        catch { return new IdentitaProcesso(true, "", null); }
    }
}

/// <summary>Il programma indicato, di cui si avvisa prima di chiudere.</summary>
public sealed class BersaglioChiusura
{
    public int Pid { get; set; }
    public string Nome { get; set; } = "";
    public string NomeInChiaro { get; set; } = "";

    /// <summary>L’avvio, per riconoscere che è ancora LUI: il numero da solo non basta.</summary>
    public System.DateTime? Avvio { get; set; }
    public System.DateTime FissatoAlle { get; set; } = System.DateTime.Now;
    public double CpuPercento { get; set; }
}

/// <summary>
/// Chiudere un programma indicato prima. Il numero non è identificativo da solo:
/// se nel frattempo il processo è finito e il numero è stato riusato, chiudere sul numero nudo colpirebbe il
/// programma sbagliato.
/// </summary>
public static class ChiusuraDiUnProgramma
{
    /// <summary>
    /// È ancora LUI? Vivo, stesso nome se leggibile e — se misurabile da entrambe le parti — stesso avvio entro un secondo.
    /// Un pid vivo da solo non lo prova: Windows lo riusa.
    /// </summary>
    public static bool EAncoraLui(BersaglioChiusura b, IdentitaProcesso ora)
    {
        if (b is null || !ora.Vivo) return false;
        // An empty current name skips the name check. Names compare without ".exe" and case.
        if (ora.Nome.Length > 0 && Normale(ora.Nome) != Normale(b.Nome)) return false;
        // Start times are compared only when both are known. 10:00:00.4 against 10:00:01.2 is 0.8
        // s apart, so it still matches.
        if (b.Avvio.HasValue && ora.Avvio.HasValue
            && System.Math.Abs((b.Avvio.Value - ora.Avvio.Value).TotalSeconds) > 1) return false;
        return true;
    }

    public static string Normale(string nome)
    {
        var n = (nome ?? "").Trim();
        // "Notepad.EXE " becomes "notepad".
        if (n.EndsWith(".exe", System.StringComparison.OrdinalIgnoreCase)) n = n[..^4];
        return n.ToLowerInvariant();
    }

    /// <summary>
    /// Aspetta un poco che il processo esca. Un processo che non si lascia leggere conta come ancora vivo, non come chiuso.
    /// </summary>
    public static bool Uscito(BersaglioChiusura b, System.Func<int, IdentitaProcesso> identita,
                              System.Action<int> aspetta, int tentativi = 10, int ms = 300)
    {
        // The defaults wait about 10 × 300 ms = 3 s. tentativi ≤ 0 returns false at once. True
        // also covers a pid reused by another program.
        for (int i = 0; i < tentativi; i++)
        {
            IdentitaProcesso ora;
            try { ora = identita(b.Pid); }
            catch { ora = new IdentitaProcesso(true, "", null); }
            if (!EAncoraLui(b, ora)) return true;
            // If aspetta throws, the next check follows without waiting.
            try { aspetta(ms); } catch { }
        }
        return false;
    }

    /// <summary>Per quanto vale un’indicazione prima di doverla rifare.</summary>
    public static readonly System.TimeSpan ValiditaDellaConferma = System.TimeSpan.FromMinutes(5);
}
