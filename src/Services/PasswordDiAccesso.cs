using System;
using System.Collections.Generic;
using System.Linq;
using Loc = BraleTra.Helpers.Loc;

namespace BraleTra.Services;

/// <summary>Ciò che Windows dice sull'accesso e sugli amministratori.</summary>
public sealed class FattiPasswordDiAccesso
{
    public bool AccessoLetto { get; set; } = true;
    public bool PasswordInChiaro { get; set; }
    public string UtenteAutomatico { get; set; } = "";
    public bool AccessoAutomatico { get; set; }
    public List<AccountLocale>? Amministratori { get; set; }

    /// <summary>Nullo quando Windows non lo sa dire.</summary>
    public bool? PcGestito { get; set; }
}

public sealed class AccountLocale
{
    public string Nome { get; set; } = "";
    /// <summary>True se Windows non chiede una password: si entra senza scriverne una.</summary>
    public bool PasswordNonRichiesta { get; set; }
    /// <summary>Con l'account di Microsoft la modifica locale non c'è: la password è cambiata online.</summary>
    public bool AccountMicrosoft { get; set; }
    /// <summary>
    /// Such accounts are left out of the no-password list, since a password now exists.
    /// </summary>
    public bool PasswordImpostataDopo { get; set; }
}

/// <summary>
/// Chi entra senza sapere una password. Nient'altro: non si scrive nulla in Windows da qui.
/// </summary>
public static class PasswordDiAccesso
{
    /// <summary>
    /// Si propone di togliere la password in chiaro solo se l'accesso è stato letto e il pc non è gestito.
    /// </summary>
    public static bool SiPuoTogliere(FattiPasswordDiAccesso? f)
        => f is { AccessoLetto: true, PcGestito: false } && f.PasswordInChiaro;

    /// <summary>I nomi degli amministratori per cui Windows non chiede una password.</summary>
    public static List<string> SenzaPasswordRichiesta(FattiPasswordDiAccesso? f)
        => (f?.Amministratori ?? new List<AccountLocale>())
            .Where(a => a.PasswordNonRichiesta && !a.AccountMicrosoft && !a.PasswordImpostataDopo)
            .Select(a => a.Nome)
            .ToList();

    /// <summary>
    /// Vero se dalla prima segnalazione è passato più tempo dell'età della password, con un minuto di margine.
    /// </summary>
    public static bool CambiataDopo(DateTime primaSegnalazione, uint etaSecondi, DateTime adesso)
        => (adesso - primaSegnalazione).TotalSeconds > etaSecondi + 60u;

    /// <summary>Le righe del riquadro. Niente di quello che non è stato letto non passa.</summary>
    public static List<VoceControllo> Voci(FattiPasswordDiAccesso? f)
    {
        var voci = new List<VoceControllo>();
        // On managed PCs, or when management is unknown, the panel shows no rows at all.
        if (f is null || f.PcGestito != false) return voci;
        var area = Loc.T("Sicurezza", "Security");

        // When the sign-in data could not be read, neither plain-text row appears, not even the
        // "ok" one.
        if (f.AccessoLetto && !f.PasswordInChiaro)
            voci.Add(new VoceControllo { Area = area, Titolo = Loc.T("Password in chiaro", "Password in plain text"),
                Gravita = "ok", Esito = Loc.T("Nessuna password scritta in chiaro.", "No password written in plain text."),
                Perche = Loc.T("Letto da Windows.", "Read from Windows.") });

        if (f.AccessoLetto && f.PasswordInChiaro)
        {
            // Without a known automatic user, the sentence names "this computer" instead.
            var chi = f.UtenteAutomatico.Length > 0 ? f.UtenteAutomatico : Loc.T("questo computer", "this computer");
            voci.Add(new VoceControllo { Area = area, Titolo = Loc.T("Password in chiaro", "Password in plain text"),
                Gravita = "verifica",
                Esito = Loc.T("La password di accesso è scritta in chiaro.", "The sign-in password is written in plain text."),
                Perche = (f.AccessoAutomatico
                    ? Loc.T("Serve all'accesso automatico di {0}, ma qualunque programma la può leggere.",
                        "It's used to sign in {0} automatically, but any program can read it.", chi)
                    : Loc.T("È rimasta da un vecchio accesso automatico di {0}, e qualunque programma la può leggere.",
                        "It was left by an old automatic sign-in of {0}, and any program can read it.", chi))
                    + " " + Loc.T("Letto da Windows.", "Read from Windows."),
                // Chiave fuori dalla lingua: non si traduce.
                Risoluzione = "password.togli-chiaro" });
        }

        var senza = SenzaPasswordRichiesta(f);
        // A null administrator list means it was not read, so neither the warning nor the "ok" row
        // is added. An empty list gives the "ok" row.
        if (f.Amministratori != null && senza.Count > 0)
            voci.Add(new VoceControllo { Area = area, Titolo = Loc.T("Account senza password", "Account without password"),
                Gravita = "verifica",
                Esito = senza.Count == 1
                    ? Loc.T("Per l'amministratore {0} Windows non richiede una password.", "Windows doesn't require a password for the administrator {0}.", senza[0])
                    : Loc.T("Per {0} amministratori Windows non richiede una password: {1}.", "Windows doesn't require a password for {0} administrators: {1}.", senza.Count, string.Join(", ", senza)),
                Perche = Loc.T("Senza password chi accende il computer può entrare e cambiare tutto. La password si sceglie da Opzioni di accesso. Letto da Windows.",
                    "Without a password, anyone who turns on the computer can get in and change everything. The password is set in Sign-in options. Read from Windows."),
                Risoluzione = "password.opzioni" });
        else if (f.Amministratori != null)
            voci.Add(new VoceControllo { Area = area, Titolo = Loc.T("Account senza password", "Account without password"), Gravita = "ok",
                Esito = Loc.T("Windows richiede una password a ogni amministratore.", "Windows requires a password for every administrator."),
                Perche = Loc.T("Letto da Windows, senza provare nessun accesso.", "Read from Windows, without trying any sign-in.") });

        return voci;
    }
}
