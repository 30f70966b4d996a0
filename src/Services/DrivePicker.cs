/*
 * Records describing a connected drive and the outcome of checking a destination.
 */
namespace BraleTra.Services;

public sealed record DiscoCollegato(string Lettera, bool Rimovibile, bool Pronto, long ByteLiberi);

public readonly record struct ControlloDestinazione(bool Valida, string Problema, string Avviso = "");
