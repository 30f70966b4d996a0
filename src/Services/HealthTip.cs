namespace BraleTra.Services;
/// <summary>
/// Un suggerimento per mantenere bene il PC: il testo, la gravità e l'area a cui si riferisce.
/// </summary>
public class HealthTip
{
    public HealthTip()
    {
    }

    public string Text { get; set; } = "";
    public string Severity { get; set; } = "ok";
    public string Area { get; set; } = "";
    /// <summary>
    /// Only "warning" and "critical" count as alerts; any other severity string, including the
    /// default "ok", does not.
    /// </summary>
    public bool IsAlert => Severity == "warning" || Severity == "critical";
    public string GravitaPrima { get; set; } = "";
    public bool DopoUnAzione { get; set; }
}
