namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// L'USB vero: controller, hub e dispositivi USB come li vede Gestione dispositivi (via WMI), la
/// sospensione selettiva del piano attivo, pnputil per riattivare, riavviare o reinstallare.
/// </summary>
public sealed class MondoUsbVero : IMondoUsb
{
    public List<DispositivoUsb> Dispositivi()
    {
        var lista = new List<DispositivoUsb>();
        WmiATempo.Leggi(@"SELECT Name, PNPDeviceID, PNPClass, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE PNPClass = 'USB' OR PNPDeviceID LIKE 'USB\\%'", o =>
        {
            var id = o["PNPDeviceID"]?.ToString() ?? "";
            var nome = o["Name"]?.ToString() ?? "?";
            var d = new DispositivoUsb { Nome = nome, Id = id, Controller = Controller(id, nome, o["PNPClass"]?.ToString() ?? "") };
            try { d.CodiceErrore = o["ConfigManagerErrorCode"] == null ? 0 : Convert.ToInt32(o["ConfigManagerErrorCode"]); } catch { }
            lista.Add(d);
        });
        return lista;
    }

    /// <summary>Un controller (sul bus PCI) o un hub: dietro di lui ci sono le porte.</summary>
    internal static bool Controller(string id, string nome, string classe)
        => string.Equals(classe, "USB", StringComparison.OrdinalIgnoreCase)
           && (id.StartsWith(@"PCI\", StringComparison.OrdinalIgnoreCase)
               || id.Contains("ROOT_HUB", StringComparison.OrdinalIgnoreCase)
               || nome.Contains("hub", StringComparison.OrdinalIgnoreCase)
               || nome.Contains("controller", StringComparison.OrdinalIgnoreCase));

    public (int? Corrente, int? Batteria) SospensioneSelettiva()
    {
        var piano = PianoDiWindows.Attivo() ?? throw new InvalidOperationException("piano energetico non letto");
        var (ca, cc) = PianoDiWindows.Leggi(piano, PianoDiWindows.GruppoUsb, PianoDiWindows.SospensioneSelettivaUsb);
        return ((int?)ca, (int?)cc);
    }

    public bool ImpostaSospensione(int corrente, int batteria)
        => PianoDiWindows.Attivo() is { } piano
           && PianoDiWindows.Scrivi(piano, PianoDiWindows.GruppoUsb, PianoDiWindows.SospensioneSelettivaUsb, (uint)Math.Max(0, corrente), (uint)Math.Max(0, batteria));

    public EsitoComando Pnputil(params string[] argomenti) => Services.Risoluzioni.Pnputil.Esegui(argomenti);
    public void Aspetta(int millisecondi) => Thread.Sleep(millisecondi);
}
