using System.Collections.Generic;
using System.Linq;
using System.Management;
using Microsoft.Win32;
using BraleTra.Cervello;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// Un dispositivo di cattura: nome, identificativo, e se è disabilitato o no.
/// </summary>
public sealed class DispositivoDiCattura
{
    /// <summary>
    /// Empty by default, so a device that has not been read never holds null.
    /// </summary>
    public string Nome { get; set; } = "";
    public string Id { get; set; } = "";
    /// <summary>Lo stato del dispositivo; 1 se non si sa altro.</summary>
    public int Stato { get; set; } = 1;

    /// <summary>
    /// Il codice del problema di Gestione dispositivi: 22 = disabilitato, 10 = non si avvia,
    /// e via così.
    /// </summary>
    public int CodiceErrore { get; set; }
    /// <summary>
    /// True se è una webcam, false se è un microfono.
    /// </summary>
    public bool Webcam { get; set; }
    /// <summary>
    /// Lo stato grezzo dei driver. Null vuol dire «non letto».
    /// </summary>
    public int? StatoGrezzo { get; set; }

    /// <summary>
    /// Lo stato grezzo; se non è stato letto, vale <c>Stato</c>.
    /// </summary>
    public int ValoreGrezzo => StatoGrezzo ?? Stato;
}

/// <summary>
/// I fatti su microfoni e webcam: i dispositivi, i permessi e chi li sta usando.
/// </summary>
public sealed class FattiMicrofonoWebcam
{
    public List<DispositivoDiCattura> Dispositivi { get; set; } = new List<DispositivoDiCattura>();
    /// <summary>
    /// Both views are filtered live from Dispositivi, so changes to the list appear in them without
    /// copying.
    /// </summary>
    public IEnumerable<DispositivoDiCattura> Webcam => Dispositivi.Where(d => d.Webcam);
    public IEnumerable<DispositivoDiCattura> Microfoni => Dispositivi.Where(d => !d.Webcam);
    /// <summary>
    /// Both read flags start true; only a failed read sets them false.
    /// </summary>
    public bool Letti { get; set; } = true;
    /// <summary>
    /// Se è andata giù la sola lettura delle webcam; i microfoni restano validi.
    /// </summary>
    public bool WebcamLette { get; set; } = true;
    /// <summary>
    /// Se c'è un criterio aziendale sui dispositivi di cattura.
    /// </summary>
    public bool CriterioAziendale { get; set; }
    // I consensi al microfono e alla webcam: generali, per dispositivo e per le app desktop.
    public string PermessoMicrofono { get; set; } = "";
    /// <summary>
    /// An empty string means the permission was not read.
    /// </summary>
    public string PermessoWebcam { get; set; } = "";
    public string PermessoMicrofonoDispositivo { get; set; } = "";
    public string PermessoWebcamDispositivo { get; set; } = "";
    public string PermessoMicrofonoDesktop { get; set; } = "";
    public string PermessoWebcamDesktop { get; set; } = "";
    /// <summary>
    /// I programmi che in questo momento hanno aperto il microfono o la webcam.
    /// </summary>
    public List<UsoDiCattura> InUso { get; set; } = new List<UsoDiCattura>();
}

/// <summary>Un programma che in questo momento ha aperto il microfono o la webcam.</summary>
public sealed class UsoDiCattura
{
    public string Programma { get; set; } = "";
    public bool Webcam { get; set; }
}

/// <summary>Una diagnosi su microfono e webcam, con i fatti letti.</summary>
public sealed class DiagnosiMicrofonoWebcam : DiagnosiGuaio
{
    /// <summary>
    /// Whether the fix needs the privacy settings, alongside the facts that were read.
    /// </summary>
    public bool ServePrivacy { get; set; }
    public FattiMicrofonoWebcam Fatti { get; set; } = new FattiMicrofonoWebcam();
}

/// <summary>
/// Lo sguardo sui dispositivi di cattura: la policy, i driver, i permessi dell'app.
/// </summary>
public interface IMondoMicrofonoWebcam
{
    List<DispositivoDiCattura> Dispositivi();
    /// <summary>Consenso al microfono e alla webcam (chiave <c>Value</c>), e se lo nega una policy.</summary>
    (string permessoMicrofono, string permessoWebcam, bool vietatoDaPolicy) Permessi();
    /// <summary>
    /// I permessi al microfono e alla webcam, generali e per dispositivo.
    /// </summary>
    (string microfono, string webcam, string microfonoDispositivo, string webcamDispositivo)
        PermessiEstesi() => ("", "", "", "");
    EsitoComando Pnputil(params string[] argomenti);
    bool ImpostaStatoMicrofono(string id, int stato);
    /// <summary>La pausa tra un passo e l'altro.</summary>
    void Aspetta(int millisecondi);
    /// <summary>I programmi che in questo momento hanno aperto il microfono o la webcam.</summary>
    List<UsoDiCattura> InUso() => new List<UsoDiCattura>();
    /// <summary>
    /// Se interrogare le webcam (<c>pnputil</c>) ha funzionato. Falso vuol dire «non l'ho potuto
    /// guardare», non «non ci sono»: i microfoni restano.
    /// </summary>
    bool WebcamLette() => true;
}
