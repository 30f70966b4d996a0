namespace BraleTra.Services.Risoluzioni;

/// <summary>La diagnosi del dottore della temperatura: processore, scheda video, ventole e dischi.</summary>
public sealed class DiagnosiTemperatura : DiagnosiGuaio
{
}
