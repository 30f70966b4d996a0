namespace BraleTra.Services.Risoluzioni;

/// <summary>Un segnale del dottore di Windows Update: un segnale di guasto come gli altri.</summary>
public sealed class SegnaleWindowsUpdate : SegnaleGuaio
{
}
