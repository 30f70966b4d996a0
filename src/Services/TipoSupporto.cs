namespace BraleTra.Services;

/// <summary>Che disco fisico sta sotto un'unità.</summary>
public enum TipoSupporto { Sconosciuto, Rimovibile, StatoSolido, Meccanico }
