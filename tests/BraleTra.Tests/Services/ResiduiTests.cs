using BraleTra.Services;
using Xunit;

namespace BraleTra.Tests.Services;

public class ResiduiTests
{
    [Fact]
    public void SiTengonoSoloLeCartelleDelProgrammaNonQuelleDiAltriONelleQualiGiraQualcosa()
    {
        var radice = Path.Combine(Path.GetTempPath(), "residui-" + Guid.NewGuid().ToString("N"));
        string Cartella(params string[] parti)
        {
            var c = Path.Combine(new[] { radice }.Concat(parti).ToArray());
            Directory.CreateDirectory(c);
            File.WriteAllText(Path.Combine(c, "impostazioni.dat"), "x");
            return c;
        }
        try
        {
            var dichiarata = Cartella("Programmi", "AcmePlayer");
            var dati = Cartella("Dati", "Acme Player");
            var delProduttore = Cartella("Dati", "Acme Software", "Acme Player");
            var diUnAltro = Cartella("Programmi", "Acme Player Pro");
            var inUso = Cartella("Locale", "AcmePlayer");
            Cartella("Dati", "Tutt'altro");
            var programma = new InstalledProgram { Name = "Acme Player", Publisher = "Acme Software", InstallLocation = dichiarata };
            var altro = new InstalledProgram { Name = "Acme Player Pro", Publisher = "Acme Software", InstallLocation = diUnAltro };

            var tenute = UninstallerService.CartelleRimaste(programma,
                new[] { Path.Combine(radice, "Programmi"), Path.Combine(radice, "Dati"), Path.Combine(radice, "Locale") },
                new[] { altro }, new[] { Path.Combine(inUso, "acme.exe") });

            Assert.Equal(new[] { dati, delProduttore, dichiarata }.OrderBy(p => p), tenute.Select(r => r.Path).OrderBy(p => p));
            // The folder the program declared is the surest of all.
            Assert.Equal(100, tenute.Single(r => r.Path == dichiarata).Affidabilita);
        }
        finally { Directory.Delete(radice, true); }
    }
}
