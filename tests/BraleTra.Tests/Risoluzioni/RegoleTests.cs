using System.Text;
using BraleTra.Services.Risoluzioni;
using Xunit;

namespace BraleTra.Tests.Risoluzioni;

public class RegoleTests
{
    private static List<MisuraDiMemoria> Serie(DateTime adesso, params double[] mb) =>
        mb.Select((m, i) => new MisuraDiMemoria { Pid = 7, Avvio = 100, Nome = "editor", QuandoUtc = adesso.AddHours(-(mb.Length - 1 - i) * 2), Mb = m, Handle = 500 }).ToList();

    [Fact]
    public void CrescePerOreSenzaRestituireEViaSenzaRiavvio()
    {
        var adesso = new DateTime(2025, 3, 1, 12, 0, 0, DateTimeKind.Utc);

        var cresce = GiudiceMemoriaNelTempo.Valuta(Serie(adesso, 400, 600, 800, 1000, 1300, 1600), 16384, adesso);
        var restituisce = GiudiceMemoriaNelTempo.Valuta(Serie(adesso, 400, 900, 500, 1000, 1300, 1600), 16384, adesso);
        var pochiDati = GiudiceMemoriaNelTempo.Valuta(Serie(adesso, 400, 1600), 16384, adesso);

        var p = Assert.Single(cresce);
        Assert.Equal(CosaCresce.Memoria, p.Cosa);
        Assert.Equal(120, p.MbAllOra, 1);
        Assert.Empty(restituisce);
        Assert.Empty(pochiDati);
    }

    private const string Au = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU";

    [Fact]
    public void ICriteriLocaliSiLeggonoDalFileDeiCriteri()
    {
        var b = new List<byte>(Encoding.ASCII.GetBytes("PReg")) { 1, 0, 0, 0 };
        void Testo(string s) => b.AddRange(Encoding.Unicode.GetBytes(s));
        Testo("[" + Au + "\0;NoAutoUpdate\0;");
        b.AddRange(BitConverter.GetBytes(4)); Testo(";");
        b.AddRange(BitConverter.GetBytes(4)); Testo(";");
        b.AddRange(BitConverter.GetBytes(1)); Testo("]");

        var criteri = CriteriLocali.Leggi(b.ToArray());

        Assert.True(CriteriLocali.Contiene(criteri, Au, "noautoupdate"));
        Assert.False(CriteriLocali.Contiene(criteri, @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate", "NoAutoUpdate"));
        Assert.Empty(CriteriLocali.Leggi(Encoding.ASCII.GetBytes("nulla")));
    }
}
