using CommunityToolkit.Mvvm.ComponentModel;
using System;
using BraleTra.Services;

namespace BraleTra.ViewModels;

/// <summary>
/// Una riga del riquadro dei doppioni: una copia di un file che esiste in almeno due punti.
/// Una sola di esse per gruppo va tenuta, scelta nel modello del gruppo, e non si
/// seleziona mai; le altre si possono segnare.
/// </summary>
public sealed class RigaDoppione : ObservableObject
{
    private readonly Action _quandoCambia;
    private bool _selezionato;

    public RigaDoppione(DuplicateFile modello, bool daTenere, Action quandoCambia)
    {
        Modello = modello;
        DaTenere = daTenere;
        // The callback may be null; the setter then only updates the field.
        _quandoCambia = quandoCambia;
    }

    public DuplicateFile Modello { get; }

    /// <summary>La copia che resta al suo posto, quella scelta dal gruppo.</summary>
    public bool DaTenere { get; }

    /// <summary>La copia da tenere non si spunta.</summary>
    public bool Selezionabile => !DaTenere;

    public string FullPath => Modello.FullPath;
    public string Name => Modello.Name;
    public string Folder => Modello.Folder;
    public string LastWriteReadable => Modello.LastWriteReadable;

    /// <summary>Se la riga è spuntata; la copia da tenere resta sempre fuori.</summary>
    public bool Selezionato
    {
        get => _selezionato;
        set
        {
            // The keeper is forced to false before storing, so any attempt to tick it is treated
            // as an untick and the row can never end up selected.
            if (DaTenere) value = false;
            // The callback runs only when the stored value actually changes, so repeating the same
            // value or ticking the keeper raises nothing.
            if (SetProperty(ref _selezionato, value))
                _quandoCambia?.Invoke();
        }
    }
}
