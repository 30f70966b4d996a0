using System;

namespace BraleTra.Services;

/// <summary>Una versione di un'immagine: il suo identificatore e, se noto, quando è stata fatta.</summary>
public sealed record VersioneImmagine(string Identificatore, DateTime? Quando);
