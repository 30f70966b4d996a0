using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using BraleTra.Helpers;

namespace BraleTra.Services;

/// <summary>Un attributo SMART, in tutte le sue letture (normalizzato, grezzo, soglia).</summary>
public sealed class SmartAttribute
{
	public int Id { get; set; }
	public string Name { get; set; } = "";
	/// <summary>
	/// The normalized value from 1 to 253 falls as the disk wears. VitaResidua reads it as a
	/// percentage only when it is between 0 and 100.
	/// </summary>
	public int Current { get; set; }                   // 1..253
	public int Worst { get; set; }                     // 1..253
	public int Threshold { get; set; }                 // sotto questa, il disco dice di cambiarlo
	public long Raw { get; set; }                      // nella forma di lettura del produttore
}

/// <summary>
/// La salute di un disco: SMART, NVMe e gli errori registrati da Windows.
/// </summary>
public sealed class SmartDisk
{
	public string InstanceName { get; set; } = "";
	public string ChiavePrima { get; set; } = "";
	public string Model { get; set; } = "";
	public string Drives { get; set; } = "";
	public string Tipo { get; set; } = "";              // MediaType di Windows: SSD o HDD
	/// <summary>
	/// -1 means no physical drive number is known.
	/// </summary>
	public int Indice { get; set; } = -1;               // numero di \\.\PhysicalDriveN
	public string Collegamento { get; set; } = "";      // nel percorso del disco: nvme, sata, usbstor, scsi...
	public bool PredictFailure { get; set; }
	public long Byte { get; set; }
	public bool SmartDisponibile { get; set; }
	public SaluteNvme? Nvme { get; set; }
	public bool DaContatoreDiWindows { get; set; }      // letto dal contatore del disco di Windows
	public bool DaPonteUsb { get; set; }                // il disco sta dietro un ponte USB
	public IReadOnlyDictionary<string, int>? ErroriLetturaPerGiorno { get; set; }
	public IReadOnlyDictionary<string, int>? RitentativiPerGiorno { get; set; }

	/// <summary>Il nome del disco da mostrare, con le lettere delle unità se ci sono.</summary>
	public string Label
	{
		get
		{
			var nome = string.IsNullOrWhiteSpace(Model) ? InstanceName : Model;
			// Falls back to InstanceName when there is no model, and adds the drive letters only
			// when there are some.
			return string.IsNullOrWhiteSpace(Drives) ? nome : nome + " (" + Drives + ")";
		}
	}

	/// <summary>Ci sono errori di lettura del disco che Windows ha registrato?</summary>
	public bool HaErroriDiWindows => (ErroriLetturaPerGiorno?.Count ?? 0) > 0 || (RitentativiPerGiorno?.Count ?? 0) > 0;

	public bool HasAttributes => Attributes.Count > 0;

	public Dictionary<int, SmartAttribute> Attributes { get; set; } = new();

	/// <summary>Il valore grezzo (nella forma di lettura del produttore) di un attributo, o null.</summary>
	public long? Raw(int id) => Attributes.TryGetValue(id, out var a) ? a.Raw : null;

	/// <summary>La lettura normalizzata (1..253, dove cala man mano che il disco si consuma) di un attributo, o null.</summary>
	public int? Current(int id) => Attributes.TryGetValue(id, out var a) ? a.Current : null;

	/// <summary>La temperatura letta via SMART: si tenta prima il 194, se il suo grezzo
	/// non è plausibile si torna al 190.</summary>
	public int? TemperaturaSmart()
		=> SmartReadService.GradiDalGrezzo(Raw(194)) ?? SmartReadService.GradiDalGrezzo(Raw(190));
	public string Genere
	{
		get
		{
			// NVMe is checked first, by its health data or by "nvme" in the connection path. This
			// comes before the attribute checks, so an NVMe disk is never classed as a spinning
			// one.
			if (Nvme is not null || (Collegamento ?? "").IndexOf(GenereNvme, StringComparison.OrdinalIgnoreCase) >= 0) return GenereNvme;
			// Attributes 3 and 10 mark a spinning disk. An empty result means the type could not
			// be determined.
			if (Attributes.ContainsKey(3) || Attributes.ContainsKey(10)) return GenereMeccanico;
			if (ContatoriDellaVita.Any(Attributes.ContainsKey)) return GenereSsd;
			return "";
		}
	}

	// I generi del disco, ricavati dalle letture stesse del disco.
	public const string GenereMeccanico = "meccanico";
	public const string GenereSsd = "ssd";
	public const string GenereNvme = "nvme";

	/// <summary>La vita residua e l'attributo da cui è venuta: il contatore dichiarato,
	/// altrimenti il primo della famiglia di ciascun produttore.</summary>
	public (int? Percentuale, int Attributo) VitaResidua()
	{
		// Un NVMe o il contatore del disco di Windows: la vita residua c'è gia pronta.
		if (Nvme is not null || DaContatoreDiWindows) return (Current(177), 177);

		var meccanico = Attributes.ContainsKey(3) || Attributes.ContainsKey(10);
		foreach (int id in ContatoriDellaVita)
		{
			// On a spinning disk the ids other than 177 are skipped, so only 177 can give the
			// remaining life.
			if (meccanico && id != 177) continue;  // su un disco meccanico vale solo il 177
			var v = Current(id);
			// Values outside 0..100 are not percentages, so the next attribute in the list is
			// tried. If none fits, the result is null, reported as 177.
			if (v is >= 0 and <= 100) return (v, id);
		}
		return (null, 177);
	}

	// I contatori della vita del disco, in ordine di preferenza.
	public static readonly int[] ContatoriDellaVita = { 202, 231, 233, 169, 177 };

}
