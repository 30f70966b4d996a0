using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>Un servizio di Windows, con il nome e a cosa serve, in italiano e in inglese.</summary>
public sealed class VoceServizio
{
    private readonly string _nomeIt, _nomeEn, _cosaIt, _cosaEn;
    /// <summary>
    /// When set, the service applies only when a printer is present.
    /// </summary>
    public bool SoloConUnaStampante;
    public string Nome => Loc.T(_nomeIt, _nomeEn);
    public string CosaServe => Loc.T(_cosaIt, _cosaEn);
    public string Chiave = "";

    /// <summary>
    /// Both language versions are stored, and Loc.T picks one each time Nome or CosaServe is read.
    /// </summary>
    public VoceServizio(string chiave, string nomeIt, string nomeEn, string cosaIt, string cosaEn, bool soloConUnaStampante = false)
    {
        Chiave = chiave;
        _nomeIt = nomeIt;
        _nomeEn = nomeEn;
        _cosaIt = cosaIt;
        _cosaEn = cosaEn;
        SoloConUnaStampante = soloConUnaStampante;
    }
}
