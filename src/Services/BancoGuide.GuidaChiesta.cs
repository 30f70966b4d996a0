/*
 * Event arguments holding one string, Schermata, fixed at construction and read-only.
 */
using System;

namespace BraleTra.Services;

public sealed class GuidaChiesta : EventArgs
{
    public string Schermata { get; }
    public GuidaChiesta(string schermata) => Schermata = schermata;
}
