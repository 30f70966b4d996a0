namespace BraleTra.Services;

/// <summary>Il passo della guida al backup da fare adesso: cosa salvare, dove, quando; poi è pronto.</summary>
public enum PassoDelBackup { Cosa, Dove, Quando, Pronto }
