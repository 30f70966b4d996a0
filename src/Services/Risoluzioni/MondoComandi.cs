using System;
using System.IO;
using System.Net;
using Microsoft.Win32;
using BraleTra.Helpers;

namespace BraleTra.Services.Risoluzioni;

/// <summary>Il modo in cui un comando di Windows si lancia e dice che cosa è successo, un numero in una chiave del registro, se c'è un file, quanto pesa — così un ripristino si prova senza toccare il sistema. Tutto qui è delega pura.</summary>
public interface IMondoComandi
{
    EsitoComando Esegui(string exe, string[] argomenti, int millisecondi);

    int? LeggiNumero(string chiave, string nome);

    bool ScriviNumero(string chiave, string nome, int valore);

    bool FileEsiste(string percorso);

    long GrandezzaFile(string percorso);

    /// <summary>Apre un file come se l'avesse aperto l'utente.</summary>
    void Apri(string percorso) { }

    /// <summary>Se il computer risolve un nome noto.</summary>
    bool? RisolveUnNome() => null;
}

public sealed class MondoComandiVero : IMondoComandi
{
    internal const string NomeDiProva = "www.msftconnecttest.com";

    public EsitoComando Esegui(string exe, string[] argomenti, int millisecondi)
    {
        // Only executables from the system directory are launched, whatever folder the caller
        // passes.
        ProcessResult r = ProcessRunner.Run(Path.Combine(Environment.SystemDirectory, exe), argomenti, millisecondi);
        return new EsitoComando
        {
            Avviato = !r.StartFailed,
            // Scaduto: come non aver risposto, -1.
            Codice = r.TimedOut ? -1 : r.ExitCode,
            Uscita = (r.StdOut + "\n" + r.StdErr).Trim(),
        };
    }

    public int? LeggiNumero(string chiave, string nome)
    {
        try
        {
            using var rk = Registry.LocalMachine.OpenSubKey(chiave);
            // Only a DWORD value comes back as int. A missing key, a value of another type, or an
            // access error all give null.
            return rk?.GetValue(nome) is int v ? v : (int?)null;
        }
        catch { return null; }
    }

    public bool ScriviNumero(string chiave, string nome, int valore)
    {
        try
        {
            // Opening with write access can fail without admin rights. That failure is logged and
            // returned as false.
            using var rk = Registry.LocalMachine.OpenSubKey(chiave, true);
            if (rk is null)
            {
                return false;
            }
            rk.SetValue(nome, valore, RegistryValueKind.DWord);
            return true;
        }
        catch (Exception ex)
        {
            Log.Warn("cure-di-windows", "registro: " + ex.Message);
            return false;
        }
    }

    public bool FileEsiste(string percorso)
    {
        try { return File.Exists(percorso); }
        catch { return false; }
    }

    public long GrandezzaFile(string percorso)
    {
        // -1 stands for an unreadable or missing file, so it never gets confused with a
        // zero-length file.
        try { return new FileInfo(percorso).Length; }
        catch { return -1; }
    }

    public void Apri(string percorso)
    {
        try { BraleTra.Helpers.Apri.File(percorso); }
        catch (Exception ex) { Log.Warn("cure-di-windows", "apertura: " + ex.Message); }
    }

    public bool? RisolveUnNome()
    {
        try
        {
            // Otto secondi e poi no: una cura non resta bloccata su un DNS che non risponde.
            return LavoroLasciato.Entro(Dns.GetHostAddressesAsync(NomeDiProva), 8000, "cure-di-windows", out var stelle) && stelle is { Length: > 0 };
        }
        catch { return false; }
    }
}
