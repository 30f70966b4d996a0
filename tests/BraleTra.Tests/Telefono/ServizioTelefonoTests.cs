using System.Net.Http;
using System.Text.Json.Nodes;
using BraleTra.Services.Telefono;
using BraleTra.Stubs;
using Xunit;

namespace BraleTra.Tests.Telefono;

/// <summary>
/// Un giro del ponte contro il ponte di prova su 127.0.0.1. Il PC è già registrato sul ponte:
/// l'abbinamento vero chiude il gettone con DPAPI, che c'è solo su Windows.
/// </summary>
public class ServizioTelefonoTests
{
    [Fact]
    public async Task UnGiroLeggeIlCampanello()
    {
        using var ponte = new PonteDiProva();
        Environment.SetEnvironmentVariable(IndirizzoPonte.Impostazione, ponte.Indirizzo);
        using var http = new HttpClient { BaseAddress = new Uri(ponte.Indirizzo) };
        var reg = JsonNode.Parse(await (await http.PostAsync("api/pc/registra", new StringContent("{\"codice\":\"ABCDEFGHJK\"}"))).Content.ReadAsStringAsync())!;
        var etag = (await http.GetAsync((string)reg["campanello"]!)).Headers.ETag!.ToString();

        var archivio = Archivio((string)reg["pc"]!, (string)reg["campanello"]!);
        var servizio = new ServizioTelefono(Ponte(archivio));

        servizio.Avvia(TimeSpan.Zero);
        for (int i = 0; i < 100 && archivio.Leggi().EtagCampanello.Length == 0; i++) await Task.Delay(100);

        Assert.Equal(etag, archivio.Leggi().EtagCampanello);
    }

    [Fact]
    public async Task UnPcCheIlPonteNonConoscePiuSiFerma()
    {
        using var ponte = new PonteDiProva();
        Environment.SetEnvironmentVariable(IndirizzoPonte.Impostazione, ponte.Indirizzo);
        var archivio = Archivio("pc1", "c/nessuno");

        await Ponte(archivio).Giro();

        Assert.True(archivio.Leggi().DimenticatoDalServer);
        Assert.True(archivio.Leggi().Registro.Single().Rifiutato);
    }

    /// <summary>Un PC già registrato sul ponte, con l'archivio in una cartella di prova.</summary>
    private static ArchivioTelefono Archivio(string pc, string campanello)
    {
        var archivio = new ArchivioTelefono(Path.Combine(Path.GetTempPath(), "braletra-" + Guid.NewGuid().ToString("N"), "telefono.json"));
        archivio.Modifica(d => { d.Acceso = true; d.Pc = pc; d.GettoneProtetto = "x"; d.Campanello = campanello; d.UltimoBattito = DateTime.Now; });
        return archivio;
    }

    /// <summary>
    /// Il ponte come lo mette insieme ServiceConfig; azioni e stato servono solo con un telefono
    /// abbinato, e qui non ce n'è.
    /// </summary>
    private static PonteTelefono Ponte(ArchivioTelefono archivio) => new(archivio, new PonteHttpVero(), null!, null!, new IdentitaPerPonteVera());
}
