/*
 * Sets EspPaddingPercent to 0 for a full EFI partition and lets the change be undone.
 * RiparazioneEfi goes through IRegistroEfi, and RegistroEfiVero reads and writes the value under
 * HKLM. Applica reads the old value, writes 0, reads again, and judges success only from that
 * second read. When the value really changed and a RegistroCure is present, it records a VoceCura
 * that holds the old value. Annulla can be reached through CuraServizi.Annullatori only after
 * CollegaAnnulla; it writes the saved value back and checks it by reading again.
 */
using System;
using Microsoft.Win32;
using BraleTra.Helpers;
using BraleTra.Services;

namespace BraleTra.Services.Risoluzioni;

/// <summary>
/// A null value means the setting is absent: Leggi returns null for it, and Scrivi(null) asks for
/// the value to be removed.
/// </summary>
public interface IRegistroEfi
{
    int? Leggi();
    bool Scrivi(int? valore);
}

/// <summary>Il valore vero nel registro di sistema.</summary>
public sealed class RegistroEfiVero : IRegistroEfi
{
    public const string Chiave = @"SYSTEM\CurrentControlSet\Control\Bfsvc";
    public const string Valore = "EspPaddingPercent";

    public int? Leggi()
    {
        using var k = Registry.LocalMachine.OpenSubKey(Chiave);
        // A DWORD comes back as int; a missing key, a missing value or a value of any other type
        // gives null.
        return k?.GetValue(Valore) is int v ? v : (int?)null;
    }

    public bool Scrivi(int? valore)
    {
        try
        {
            // Opens the key for writing and creates it if needed.
            using var k = Registry.LocalMachine.CreateSubKey(Chiave, true)!;
            // Deleting with false does not throw when the value is already missing, so undoing to
            // "absent" works either way.
            if (valore is { } v) k.SetValue(Valore, v, RegistryValueKind.DWord);
            else k.DeleteValue(Valore, false);
            return true;
        }
        catch (Exception ex)
        {
            // Failures are logged and reported as false, not thrown, so Applica and Annulla see
            // them through their reread checks.
            Log.Warn("wu-0922", $"registro: {ex.Message}");
            return false;
        }
    }
}

/// <summary>
/// Soluzione di Microsoft per la partizione EFI piena: EspPaddingPercent a 0, riletto dopo la scrittura e annullabile.
/// </summary>
public sealed class RiparazioneEfi
{
    /// <summary>
    /// This is the undo id for CuraServizi.Annullatori and VoceCura.Ripristino, with a hyphen; it
    /// is distinct from the cure key windows-update.efi.
    /// </summary>
    public const string Ripristino = "windows-update-efi";

    public EsitoRiparazioneGuaio? UltimaRiparazione { get; private set; }

    private readonly IRegistroEfi _registroEfi;
    /// <summary>
    /// This field is not readonly so that CollegaAnnulla can fill it in when the constructor got
    /// null.
    /// </summary>
    private RegistroCure? _registro;

    public RiparazioneEfi(IRegistroEfi registroEfi, RegistroCure? registro)
    {
        _registroEfi = registroEfi;
        _registro = registro;
    }

    /// <summary>Registra l’annullamento tra le cure; se manca il registro delle riparazioni, lo prende da lì.</summary>
    public void CollegaAnnulla(CuraServizi cure)
    {
        // A registry passed to the constructor is kept; the one from cure.Registro is used only
        // when none was given.
        _registro ??= cure.Registro;
        // Replaces any handler already registered under the same id.
        cure.Annullatori[Ripristino] = Annulla;
    }

    /// <summary>Relegge il registro dopo aver scritto: il messaggio di successo come quello di errore si affidano a evidenze rilette, non alla promessa della riga di comando.</summary>
    public EsitoRiparazioneGuaio Applica(Action<string>? avanzamento = null)
    {
        var esito = new EsitoRiparazioneGuaio();
        // Errors thrown by the progress callback are swallowed so that they cannot stop the fix.
        try { avanzamento?.Invoke(Loc.T("Applicazione della soluzione di Microsoft per la partizione EFI…", "Applying Microsoft's fix for the EFI partition…")); } catch { }

        int? prima = null;
        // If the first read throws, prima stays null and is handled like an absent value, which
        // counts as different from 0.
        try { prima = _registroEfi.Leggi(); } catch { }

        bool scritto = _registroEfi.Scrivi(0);

        int? dopo = null;
        try { dopo = _registroEfi.Leggi(); } catch { }

        // For example, prima 5, the write succeeds and the reread gives 0: the fix succeeded and a
        // restart is needed. If prima is 0, it still succeeds, but no restart is needed and
        // nothing is recorded. If the reread is not 0, it fails even when Scrivi returned true.
        esito.Riuscita = scritto && dopo == 0;
        esito.ServeRiavvio = esito.Riuscita && prima != 0;

        if (esito.Riuscita && prima == 0)
            esito.Testo = Loc.T("La soluzione di Microsoft era già applicata (riletta): niente è " +
                                "cambiato. Se l'aggiornamento fallisce ancora dopo un riavvio, la causa è un'altra: " +
                                "installa l'aggiornamento più recente, perché Microsoft ha corretto il problema " +
                                "dal 26/05/2026.", "Microsoft's fix was already applied (checked again): nothing changed. If the update still fails after a restart, the cause is something else: install the latest update, since " +
                                "Microsoft fixed the problem as of May 26, 2026.");
        else
        {
            // A record is made only when the value really changed, so there is something to undo.
            if (esito.Riuscita && prima != 0)
            {
                try
                {
                    // With no registry, Voce stays null, and the undo sentence below is not added.
                    esito.Voce = _registro?.Registra(new VoceCura
                    {
                        Chiave = "windows-update.efi",
                        Cosa = Loc.T("Windows Update: soluzione di Microsoft per la partizione EFI piena (EspPaddingPercent a 0)", "Windows Update: Microsoft's fix for the full EFI partition (EspPaddingPercent to 0)"),
                        Ripristino = Ripristino,
                        Dati = new() { ["prima"] = prima?.ToString() ?? "" },
                        Riuscita = true,
                    });
                }
                catch (Exception ex) { Log.Warn("wu-0922", $"registro delle riparazioni: {ex.Message}"); }
            }
            esito.Testo = esito.Riuscita
                ? Loc.T("Riletto: la soluzione di Microsoft è applicata. Serve un riavvio, poi Windows Update riprova l'aggiornamento; se va, la scheda lo dice. Nessun file della partizione EFI è stato toccato.", "Checked again: Microsoft's fix is applied. A restart is needed, then Windows Update tries the update again; if it works, the card says so. No file in the EFI partition was touched.")
                : Loc.T("La soluzione di Microsoft non si è potuta applicare: niente è cambiato.", "Microsoft's fix couldn't be applied: nothing changed.");
        }

        // The text is finished before being copied to the record, so the record keeps the full
        // message, undo hint included.
        if (esito.Voce is not null)
            esito.Testo += " " + Loc.T("Da “Cosa è cambiato” si rimette com'era.", "It can be put back from “What changed”.");
        if (esito.Voce is not null) esito.Voce.Esito = esito.Testo;

        UltimaRiparazione = esito;
        // Only failures are logged here; successes are kept only in UltimaRiparazione and the
        // returned result.
        if (!esito.Riuscita) Log.Warn("wu-0922", esito.Testo);

        return esito;
    }

    public EsitoCura Annulla(VoceCura voce)
    {
        // Records for another undo id, or without a saved "prima", are refused without touching
        // the registry.
        if (voce is null || voce.Ripristino != Ripristino || !voce.Dati.TryGetValue("prima", out var prima))
            return new EsitoCura { Rifiutata = true, Riuscita = false, Testo = Loc.T("Niente da annullare.", "Nothing to undo.") };

        // If prima was absent, the saved text is empty and fails to parse, so valore is null and
        // Scrivi deletes the value; this restores its absence instead of writing a number.
        int? valore = int.TryParse(prima, out var v) ? v : (int?)null;
        bool scritto = _registroEfi.Scrivi(valore);

        int? riletto = null;
        try { riletto = _registroEfi.Leggi(); } catch { }

        // When valore is null, a reread of null after deletion also counts as success.
        bool ok = scritto && riletto == valore;
        return new EsitoCura
        {
            Riuscita = ok,
            Testo = ok ? Loc.T("Impostazione della partizione EFI rimessa com'era (riletta).", "EFI partition setting put back as it was (checked again).") : Loc.T("L'impostazione della partizione EFI non è tornata com'era.", "The EFI partition setting didn't go back as it was."),
        };
    }
}
