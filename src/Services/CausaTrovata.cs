namespace BraleTra.Services;

/// <summary>Il cambiamento trovato e il testo da scrivere: la causa, cosa fare e il rimedio.</summary>
public sealed record CausaTrovata(Cambiamento Cambiamento, string Causa, string CosaFare, string Rimedio, bool Legata);
