using System;

namespace BraleTra.Services.Recupero.Fat;

/// <summary>
/// La tabella di allocazione di un volume FAT12/16/32, letta a blocchi dalla prima copia:
/// per ogni cluster dice se è libero e quale lo segue nella catena.
/// </summary>
public sealed class TabellaFat
{
    private const int ByteBlocco = 64 * 1024;

    private readonly ILettoreVolume _lettore;
    private readonly GeometriaFat _g;
    private byte[] _blocco = Array.Empty<byte>();
    private long _bloccoDa = -1;

    public TabellaFat(ILettoreVolume lettore, GeometriaFat geometria)
    {
        _lettore = lettore ?? throw new ArgumentNullException(nameof(lettore));
        _g = geometria ?? throw new ArgumentNullException(nameof(geometria));
    }

    /// <summary>Il valore della voce del cluster; fuori dalla tabella vale come fine catena.</summary>
    public uint Valore(uint cluster)
    {
        switch (_g.Tipo)
        {
            case TipoFilesystem.Fat12:
            {
                // 12 bit per voce: due voci ogni tre byte, i cluster dispari nei 12 bit alti.
                long posizione = cluster + cluster / 2L;
                if (posizione + 2 > _g.ByteFat) return 0xFFF;
                uint v = (uint)(Byte(posizione) | (Byte(posizione + 1) << 8));
                return (cluster & 1) == 0 ? v & 0xFFF : v >> 4;
            }
            case TipoFilesystem.Fat16:
            {
                long posizione = cluster * 2L;
                if (posizione + 2 > _g.ByteFat) return 0xFFFF;
                return (uint)(Byte(posizione) | (Byte(posizione + 1) << 8));
            }
            default:
            {
                long posizione = cluster * 4L;
                if (posizione + 4 > _g.ByteFat) return 0x0FFFFFFF;
                uint v = (uint)(Byte(posizione) | (Byte(posizione + 1) << 8) | (Byte(posizione + 2) << 16) | (Byte(posizione + 3) << 24));
                // I 4 bit alti di FAT32 sono riservati.
                return v & 0x0FFFFFFF;
            }
        }
    }

    /// <summary>Il cluster non appartiene a nessun file: il suo contenuto è di un file cancellato, o di nessuno.</summary>
    public bool Libero(uint cluster) => Valore(cluster) == 0;

    /// <summary>Il cluster che segue nella catena, o 0 se la catena finisce qui (fine, cluster rovinato o non valido).</summary>
    public uint Successivo(uint cluster)
    {
        uint v = Valore(cluster);
        return _g.ClusterValido(v) ? v : 0;
    }

    private int Byte(long posizione)
    {
        if (_bloccoDa < 0 || posizione < _bloccoDa || posizione >= _bloccoDa + _blocco.Length)
        {
            _bloccoDa = posizione - posizione % ByteBlocco;
            int quanti = (int)Math.Min(ByteBlocco, _g.ByteFat - _bloccoDa);
            _blocco = LettureVolume.Blocco(_lettore, _g.InizioFat + _bloccoDa, quanti);
        }
        return _blocco[posizione - _bloccoDa];
    }
}
