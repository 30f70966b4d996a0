namespace BraleTra.Cervello;

/// <summary>Il punto della procedura di backup parlata.</summary>
public enum PassoBackup { Fermo, Destinazione, Cartelle, Orario, Riepilogo, Conclusa }
