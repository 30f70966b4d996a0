using Microsoft.Win32;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Il Bluetooth vero: i dispositivi della classe Bluetooth di Gestione dispositivi (via WMI), la
/// modalità aereo dal registro, pnputil per riattivare o riavviare un adattatore.
/// </summary>
public sealed class MondoBluetoothVero : IMondoBluetooth
{
    /// <summary>
    /// Gli adattatori stanno sul bus (USB, PCI…); quelli associati li crea la pila Bluetooth
    /// (BTHENUM, BTHLE…). I pezzi software di Microsoft (BTH\MS_…) non sono né l'uno né l'altro.
    /// </summary>
    public List<DispositivoBluetooth> Dispositivi()
    {
        var lista = new List<DispositivoBluetooth>();
        WmiATempo.Leggi("SELECT Name, PNPDeviceID, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE PNPClass = 'Bluetooth'", o =>
        {
            var id = o["PNPDeviceID"]?.ToString() ?? "";
            if (id.StartsWith(@"BTH\MS_", StringComparison.OrdinalIgnoreCase) || id.StartsWith(@"SWD\", StringComparison.OrdinalIgnoreCase)) return;
            var d = new DispositivoBluetooth
            {
                Nome = o["Name"]?.ToString() ?? "?",
                Id = id,
                Adattatore = !id.StartsWith("BTH", StringComparison.OrdinalIgnoreCase),
            };
            try { d.CodiceErrore = o["ConfigManagerErrorCode"] == null ? 0 : Convert.ToInt32(o["ConfigManagerErrorCode"]); } catch { }
            lista.Add(d);
        });
        return lista;
    }

    /// <summary>SystemRadioState vale 1 con la modalità aereo accesa; null se il valore non c'è.</summary>
    public bool? ModalitaAereo()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\RadioManagement");
            return k?.GetValue("SystemRadioState") is int v ? v == 1 : null;
        }
        catch { return null; }
    }

    public EsitoComando Pnputil(params string[] argomenti) => Services.Risoluzioni.Pnputil.Esegui(argomenti);
    public void Aspetta(int millisecondi) => Thread.Sleep(millisecondi);
}
