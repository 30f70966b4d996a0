namespace BraleTra.Services.Risoluzioni;

/// <summary>Gli schermi: quelli in uso, i monitor collegati, la scheda video.</summary>
public interface IMondoSchermi
{
    List<SchermoInUso> SchermiInUso();
    List<MonitorCollegato> MonitorCollegati();
    (string nome, int codiceErrore, DateTime? data) SchedaVideo();
    bool Portatile();
}
