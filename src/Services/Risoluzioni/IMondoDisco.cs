namespace BraleTra.Services.Risoluzioni;

/// <summary>Dove si legge la salute dei dischi.</summary>
public interface IMondoDisco
{
    FattiDisco Leggi();
}
