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

/// <summary>
/// Legge la salute dei dischi fisici: i contatori SMART dei dischi ATA (WMI, root\wmi), il registro
/// di salute delle unità NVMe (pagina di log 02h chiesta al driver) e, per gli altri, i contatori di
/// affidabilità di Windows. Aggiunge gli errori del disco registrati da Windows.
/// </summary>
public sealed class SmartReadService
{
	/// <summary>I dischi letti adesso; vuoto se Windows non risponde.</summary>
	public List<SmartDisk> Read()
	{
		var dischi = new List<SmartDisk>();
		try
		{
			var lettere = CopiaDiSalvataggio.DiscoPerLettera();
			var media = TipiDiSupporto();
			using (var q = new ManagementObjectSearcher("SELECT Index, Model, PNPDeviceID, InterfaceType, Size FROM Win32_DiskDrive"))
			using (var elenco = q.Get())
				foreach (ManagementBaseObject o in elenco)
				{
					using var _ = o;
					int indice = Convert.ToInt32(o["Index"] ?? -1);
					string pnp = Convert.ToString(o["PNPDeviceID"]) ?? "";
					var d = new SmartDisk
					{
						InstanceName = pnp,
						Indice = indice,
						Model = (Convert.ToString(o["Model"]) ?? "").Trim(),
						Byte = o["Size"] is ulong size ? (long)size : 0,
						Collegamento = Collegamento(pnp, Convert.ToString(o["InterfaceType"])),
						Tipo = media.TryGetValue(indice, out var t) ? t : "",
						Drives = string.Join(", ", lettere.Where(kv => kv.Value == (uint)Math.Max(indice, 0) && indice >= 0)
							.Select(kv => kv.Key).OrderBy(l => l, StringComparer.OrdinalIgnoreCase)),
					};
					dischi.Add(d);
				}
			LeggiSmart(dischi);
			foreach (var d in dischi.Where(x => !x.HasAttributes && x.Indice >= 0))
			{
				if (d.Collegamento == "NVMe" && LeggiNvme(d)) continue;
				LeggiContatoriDiWindows(d);
			}
		}
		catch (Exception e) { Log.Warn("dischi", "SMART non letto: " + e.Message); }
		try { ErroriDiscoDiWindows.Aggiungi(dischi); } catch { }
		return dischi.OrderBy(d => d.Indice).ToList();
	}

	/// <summary>
	/// I gradi da un grezzo SMART (194 o 190): il byte basso; null se non è una temperatura plausibile.
	/// </summary>
	public static int? GradiDalGrezzo(long? grezzo)
		=> grezzo is long g ? GradiPlausibili((int)(g & 0xFF)) : null;

	/// <summary>Una temperatura di disco credibile: sopra 0 e sotto 100 °C.</summary>
	public static int? GradiPlausibili(int? gradi) => gradi is > 0 and < 100 ? gradi : null;

	/// <summary>Ore di accensione credibili: sopra 0 e sotto trent'anni di lavoro continuo.</summary>
	public static long? OrePlausibili(long? ore) => ore is > 0 and < 30L * 365 * 24 ? ore : null;

	private static string Collegamento(string pnp, string? interfaccia)
	{
		var p = pnp.ToUpperInvariant();
		if (p.StartsWith("USBSTOR", StringComparison.Ordinal) || p.Contains("UASP") || interfaccia == "USB") return "USB";
		if (p.Contains("NVME")) return "NVMe";
		if (p.StartsWith("IDE", StringComparison.Ordinal) || p.Contains("SATA") || interfaccia == "IDE") return "SATA";
		if (p.Contains("RAID")) return "RAID";
		return interfaccia ?? "";
	}

	/// <summary>SSD o HDD per numero di disco, secondo lo Storage di Windows.</summary>
	private static Dictionary<int, string> TipiDiSupporto()
	{
		var fuori = new Dictionary<int, string>();
		try
		{
			var scope = new ManagementScope(@"\\.\root\Microsoft\Windows\Storage");
			scope.Connect();
			using var q = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT DeviceId, MediaType FROM MSFT_PhysicalDisk"));
			using var elenco = q.Get();
			foreach (ManagementBaseObject o in elenco)
			{
				using var _ = o;
				if (!int.TryParse(Convert.ToString(o["DeviceId"]), out int n)) continue;
				fuori[n] = Convert.ToInt32(o["MediaType"] ?? 0) switch { 3 => "HDD", 4 => "SSD", 5 => "SCM", _ => "" };
			}
		}
		catch { }
		return fuori;
	}

	/// <summary>I contatori SMART dei dischi che li danno (ATA, e i ponti USB che li lasciano passare).</summary>
	private static void LeggiSmart(List<SmartDisk> dischi)
	{
		var scope = new ManagementScope(@"\\.\root\wmi");
		try { scope.Connect(); } catch { return; }
		SmartDisk? Disco(string? istanza) => istanza == null ? null
			: dischi.FirstOrDefault(d => d.InstanceName.Length > 0 && istanza.StartsWith(d.InstanceName, StringComparison.OrdinalIgnoreCase));

		Per(scope, "SELECT InstanceName, PredictFailure FROM MSStorageDriver_FailurePredictStatus", o =>
		{
			if (Disco(Convert.ToString(o["InstanceName"])) is not { } d) return;
			d.SmartDisponibile = true;
			d.PredictFailure = o["PredictFailure"] is true;
		});
		Per(scope, "SELECT InstanceName, VendorSpecific FROM MSStorageDriver_FailurePredictData", o =>
		{
			if (Disco(Convert.ToString(o["InstanceName"])) is not { } d || o["VendorSpecific"] is not byte[] v) return;
			d.SmartDisponibile = true;
			d.DaPonteUsb = d.Collegamento == "USB";
			// 2 byte di intestazione, poi 30 voci di 12 byte: id, 2 di stato, attuale, peggiore, 6 di grezzo.
			for (int i = 2; i + 12 <= v.Length; i += 12)
			{
				int id = v[i];
				if (id == 0) continue;
				long grezzo = 0;
				for (int b = 5; b >= 0; b--) grezzo = (grezzo << 8) | v[i + 5 + b];
				d.Attributes[id] = new SmartAttribute { Id = id, Name = NomeAttributo(id), Current = v[i + 3], Worst = v[i + 4], Raw = grezzo };
			}
		});
		Per(scope, "SELECT InstanceName, VendorSpecific FROM MSStorageDriver_FailurePredictThresholds", o =>
		{
			if (Disco(Convert.ToString(o["InstanceName"])) is not { } d || o["VendorSpecific"] is not byte[] v) return;
			for (int i = 2; i + 12 <= v.Length; i += 12)
				if (v[i] != 0 && d.Attributes.TryGetValue(v[i], out var a)) a.Threshold = v[i + 1];
		});
	}

	private static void Per(ManagementScope scope, string query, Action<ManagementBaseObject> fai)
	{
		try
		{
			using var q = new ManagementObjectSearcher(scope, new ObjectQuery(query));
			using var elenco = q.Get();
			foreach (ManagementBaseObject o in elenco) { using var _ = o; fai(o); }
		}
		catch { /* il driver non dà quella classe: il disco resta senza */ }
	}

	/// <summary>I contatori di affidabilità che Windows tiene per il disco, messi negli stessi id SMART.</summary>
	private static void LeggiContatoriDiWindows(SmartDisk d)
	{
		try
		{
			var scope = new ManagementScope(@"\\.\root\Microsoft\Windows\Storage");
			scope.Connect();
			using var q = new ManagementObjectSearcher(scope, new ObjectQuery(
				$"ASSOCIATORS OF {{MSFT_PhysicalDisk.ObjectId='{OggettoDelDisco(scope, d.Indice)}'}} WHERE ResultClass = MSFT_StorageReliabilityCounter"));
			using var elenco = q.Get();
			foreach (ManagementBaseObject o in elenco)
			{
				using var _ = o;
				void Metti(int id, object? valore, bool attuale = false)
				{
					if (valore == null) return;
					long n = Convert.ToInt64(valore);
					d.Attributes[id] = new SmartAttribute { Id = id, Name = NomeAttributo(id), Raw = attuale ? 0 : n, Current = attuale ? (int)n : 0 };
				}
				if (o["Wear"] != null) Metti(177, 100 - Convert.ToInt32(o["Wear"]), attuale: true);
				Metti(194, o["Temperature"]);
				Metti(9, o["PowerOnHours"]);
				Metti(12, o["StartStopCycleCount"]);
				if (o["ReadErrorsUncorrected"] != null || o["WriteErrorsUncorrected"] != null)
					Metti(187, Convert.ToInt64(o["ReadErrorsUncorrected"] ?? 0L) + Convert.ToInt64(o["WriteErrorsUncorrected"] ?? 0L));
			}
			if (d.HasAttributes) { d.DaContatoreDiWindows = true; d.SmartDisponibile = true; }
		}
		catch { }
	}

	private static string OggettoDelDisco(ManagementScope scope, int indice)
	{
		using var q = new ManagementObjectSearcher(scope, new ObjectQuery($"SELECT ObjectId FROM MSFT_PhysicalDisk WHERE DeviceId = '{indice}'"));
		using var elenco = q.Get();
		foreach (ManagementBaseObject o in elenco) using (o) return (Convert.ToString(o["ObjectId"]) ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
		return "";
	}

	// --- NVMe: la pagina di log della salute, chiesta con IOCTL_STORAGE_QUERY_PROPERTY ----------

	[System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
	private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string nome, uint accesso, uint condivisione,
		IntPtr sicurezza, uint creazione, uint attributi, IntPtr modello);

	[System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
	private static extern bool DeviceIoControl(Microsoft.Win32.SafeHandles.SafeFileHandle disco, uint codice, byte[] dentro, int quantiDentro,
		byte[] fuori, int quantiFuori, out int resi, IntPtr sovrapposto);

	private static bool LeggiNvme(SmartDisk d)
	{
		try
		{
			using var h = CreateFile(@"\\.\PhysicalDrive" + d.Indice, 0, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
			if (h.IsInvalid) return false;
			// STORAGE_PROPERTY_QUERY (8) + STORAGE_PROTOCOL_SPECIFIC_DATA (40) + i 512 byte del log.
			var buf = new byte[8 + 40 + 512];
			void Int(int at, int v) => BitConverter.GetBytes(v).CopyTo(buf, at);
			Int(0, 50);        // StorageDeviceProtocolSpecificProperty
			Int(4, 0);         // PropertyStandardQuery
			Int(8, 3);         // ProtocolTypeNvme
			Int(12, 2);        // NVMeDataTypeLogPage
			Int(16, 2);        // log 02h: SMART / salute
			Int(24, 40);       // dove iniziano i dati, dall'inizio della parte del protocollo
			Int(28, 512);
			if (!DeviceIoControl(h, 0x2D1400, buf, buf.Length, buf, buf.Length, out _, IntPtr.Zero)) return false;
			var log = buf.AsSpan(48).ToArray();
			long Conta(int at) => (long)Math.Min(BitConverter.ToUInt64(log, at), long.MaxValue);
			int kelvin = BitConverter.ToUInt16(log, 1);
			var n = new SaluteNvme
			{
				AvvisoCritico = log[0],
				TemperaturaC = kelvin > 0 ? kelvin - 273 : null,
				Riserva = log[3],
				SogliaRiserva = log[4],
				PercentualeUsata = log[5],
				DatiScrittiByte = Conta(48) > long.MaxValue / 512000 ? long.MaxValue : Conta(48) * 512000,
				Accensioni = Conta(112),
				OreAccensione = Conta(128),
				ErroriDeiDati = Conta(160),
			};
			d.Nvme = n;
			d.SmartDisponibile = true;
			d.PredictFailure = n.AvvisoCritico != 0;
			void Metti(int id, long grezzo, int attuale = 0, int soglia = 0)
				=> d.Attributes[id] = new SmartAttribute { Id = id, Name = NomeAttributo(id), Raw = grezzo, Current = attuale, Threshold = soglia };
			Metti(177, 0, Math.Max(0, 100 - n.PercentualeUsata));
			Metti(232, 0, n.Riserva, n.SogliaRiserva);
			Metti(9, n.OreAccensione);
			Metti(12, n.Accensioni);
			Metti(187, n.ErroriDeiDati);
			if (n.TemperaturaC is int c) Metti(194, c);
			return true;
		}
		catch { return false; }
	}

	/// <summary>Il nome dei contatori più comuni; gli altri col solo numero.</summary>
	public static string NomeAttributo(int id) => id switch
	{
		1 => "Raw Read Error Rate",
		3 => "Spin-Up Time",
		4 => "Start/Stop Count",
		5 => "Reallocated Sectors Count",
		7 => "Seek Error Rate",
		9 => "Power-On Hours",
		10 => "Spin Retry Count",
		12 => "Power Cycle Count",
		169 => "Remaining Life",
		177 => "Wear Leveling Count",
		187 => "Reported Uncorrectable Errors",
		190 => "Airflow Temperature",
		194 => "Temperature",
		196 => "Reallocation Event Count",
		197 => "Current Pending Sector Count",
		198 => "Offline Uncorrectable",
		199 => "UltraDMA CRC Error Count",
		202 => "Percent Lifetime Remaining",
		231 => "SSD Life Left",
		232 => "Available Reserved Space",
		233 => "Media Wearout Indicator",
		_ => "SMART " + id,
	};
}
