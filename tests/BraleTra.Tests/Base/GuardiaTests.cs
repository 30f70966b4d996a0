/*
 * Checks SafetyGuard.Motivo, which classifies a path against the Windows, program, profile and
 * own-program folders. It returns the reason the path must be left alone, or Nessuno when it may
 * be touched. Luoghi fixes those locations, so the results do not depend on the machine that runs
 * the tests.
 */
using BraleTra.Helpers;
using BraleTra.Services;
using BraleTra.ViewModels;
using Xunit;

namespace BraleTra.Tests.Base;

public class GuardiaTests
{
    internal static readonly CartelleNote Luoghi = new()
    {
        Windows = @"C:\Windows", Programmi = @"C:\Program Files", Programmi32 = @"C:\Program Files (x86)",
        DatiComuni = @"C:\ProgramData", Profili = @"C:\Users", Profilo = @"C:\Users\anna",
    };

    private static MotivoProtezione Perche(string percorso, bool cartella = false)
        => SafetyGuard.Motivo(percorso, cartella, Luoghi, new[] { @"C:\BraleTra" });

    [Fact]
    public void NonSiToccanoWindowsIProgrammiGliAltriUtentiEBraleTra()
    {
        // The drive root and files directly inside it count as Windows. A blank path falls back to
        // NelDubbio instead of being allowed.
        Assert.Equal(MotivoProtezione.Windows, Perche(@"C:\"));
        Assert.Equal(MotivoProtezione.Windows, Perche(@"C:\Windows\System32\kernel32.dll"));
        Assert.Equal(MotivoProtezione.Windows, Perche(@"C:\pagefile.sys"));
        Assert.Equal(MotivoProtezione.Programma, Perche(@"C:\Program Files\Gioco\gioco.exe"));
        Assert.Equal(MotivoProtezione.AltroUtente, Perche(@"C:\Users\marco\Downloads\film.mkv"));
        Assert.Equal(MotivoProtezione.BraleTra, Perche(@"C:\BraleTra\dati.json"));
        // The Documents folder itself is protected as a whole, while a subfolder inside it is
        // allowed in the next test.
        Assert.Equal(MotivoProtezione.Windows, Perche(@"C:\Users\anna\Documents", cartella: true));
        Assert.Equal(MotivoProtezione.NelDubbio, Perche(" "));
    }

    [Fact]
    public void SiPuoToccareCioCheEDellUtenteEDelleCartellePubbliche()
    {
        Assert.Equal(MotivoProtezione.Nessuno, Perche(@"C:\Users\anna\Downloads\film.mkv"));
        Assert.Equal(MotivoProtezione.Nessuno, Perche(@"C:\Users\anna\Documents\Vecchi", cartella: true));
        Assert.Equal(MotivoProtezione.Nessuno, Perche(@"C:\Users\Public\foto.jpg"));
        // A path on another drive lies outside every listed location, so nothing blocks it.
        Assert.Equal(MotivoProtezione.Nessuno, Perche(@"D:\Archivio\vecchio.zip"));
    }
}
