/*
 * Contract exposing the current Codice and Versione, with async calls that ensure a Codice exists
 * or replace it, each returning the resulting string.
 */
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Win32;
using System.Security.Cryptography;
using Binder = Microsoft.CSharp.RuntimeBinder.Binder;

namespace BraleTra.Services.Telefono;

public interface IIdentitaPerPonte
{
    string Codice { get; }
    Task<string> AssicuraCodice();
    Task<string> CambiaCodice();
    string Versione { get; }
}
