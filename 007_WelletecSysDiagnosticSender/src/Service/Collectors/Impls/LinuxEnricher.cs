/*
 * Fills gaps in a cross-platform system snapshot on Linux by parsing kernel pseudo-files. Enrich
 * reads /proc/cpuinfo once and passes that text to the DEP, virtualization, core-count and
 * frequency parsers; each returns null when it cannot decide. It also reads /proc/meminfo and, per
 * drive, /proc/mounts plus sysfs. The result is a new record built with non-destructive `with`
 * copies, so the input snapshot is never mutated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Welletec.SysDiagnostic.Sender.Models;

namespace Welletec.SysDiagnostic.Sender.Service.Collectors.Impls;

/// <summary>
/// Linux-обогащение: DEP из <c>/proc/cpuinfo</c> (NX-бит), признаки виртуальной машины
/// (hypervisor в <c>/proc/cpuinfo</c>, <c>/sys/class/dmi/id/product_name</c>),
/// число физических ядер и частота из <c>/proc/cpuinfo</c> (<c>physical id</c>/<c>core id</c>, <c>cpu MHz</c>),
/// доступная физическая память из <c>/proc/meminfo</c> (<c>MemAvailable</c>), тип диска
/// из <c>/sys/block/&lt;dev&gt;/queue/rotational</c> по точке монтирования
/// из <c>/proc/mounts</c>.
/// Файлы, с которыми невозможно работать, возвращают <c>null</c> — обогащение
/// не затирает кросс-платформенные значения из <c>CommonInfoCollector</c>.
/// </summary>
internal sealed class LinuxEnricher : IOsEnricher
{
	private const string CpuInfoPath = "/proc/cpuinfo";

	public OsFamily Family => OsFamily.Linux;

	public CommonSystemInfo Enrich(CommonSystemInfo common)
	{
		// Stays null when the read throws IOException; the cpuinfo parsers then return null, while
		// virtualization detection still falls back to the DMI product name.
		string? cpuInfo = null;
		try
		{
			cpuInfo = File.ReadAllText(CpuInfoPath);
		}
		catch (IOException)
		{
		}

		DepPolicy? depPolicy = TryReadDepPolicy(cpuInfo);

		bool? isVm = TryDetectVirtualization(cpuInfo);

		// Values already present in the common snapshot win, so /proc/cpuinfo is consulted only
		// when the cross-platform collector left them null.
		int? countPhysical = common.Processor.CountPhysical ?? TryReadPhysicalCoreCount(cpuInfo);
		int? frequencyMHz = common.Processor.FrequencyMHz ?? TryReadCpuFrequencyMHz(cpuInfo);

		ulong? availableMemory = common.Memory.AvailablePhysicalBytes ?? TryReadMemAvailable();

		IReadOnlyList<StorageInfo> drives = EnrichDriveTypes(common.Storage);

		return common with
		{
			Processor = common.Processor with
			{
				CountPhysical = countPhysical,
				FrequencyMHz = frequencyMHz,
			},
			Memory = common.Memory with
			{
				AvailablePhysicalBytes = availableMemory,
			},
			Security = common.Security with
			{
				DepPolicy = depPolicy ?? common.Security.DepPolicy,
				IsVirtualMachine = isVm ?? common.Security.IsVirtualMachine,
			},
			Storage = drives,
		};
	}

	private static DepPolicy? TryReadDepPolicy(string? cpuInfo)
	{
		if (cpuInfo is null) return null;

		try
		{
			// Only the first "flags" line is inspected; on multi-processor machines every
			// processor block repeats it.
			string? flagsLine = cpuInfo.Split('\n')
				.FirstOrDefault(l => l.StartsWith("flags"));
			if (flagsLine is null) return null;

			string[]? tokens = flagsLine.Split(':', 2).ElementAtOrDefault(1)?.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
			// Compared as whole tokens, so a flag that merely contains "nx" does not count. A
			// flags line with no text after the colon gives null tokens and therefore Disabled,
			// not null.
			bool hasNx = tokens?.Contains("nx") == true;

			return hasNx ? DepPolicy.Enabled : DepPolicy.Disabled;
		}
		catch (FormatException)
		{
			return null;
		}
	}

	private static bool? TryDetectVirtualization(string? cpuInfo)
	{
		try
		{
			if (cpuInfo is not null)
			{
				string? flagsLine = cpuInfo.Split('\n')
					.FirstOrDefault(l => l.StartsWith("flags"));
				// Matches the whole token, wherever it stands on the line, including last.
				if (flagsLine is not null && flagsLine.Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains("hypervisor"))
				{
					return true;
				}
			}

			// Used only when the CPU flags show no "hypervisor" token. The lowercased product name
			// is matched by substring against a fixed vendor list, and anything else yields false.
			if (File.Exists("/sys/class/dmi/id/product_name"))
			{
				string product = File.ReadAllText("/sys/class/dmi/id/product_name").Trim().ToLowerInvariant();
				if (!string.IsNullOrWhiteSpace(product))
				{
					if (product.Contains("kvm") || product.Contains("virtualbox") ||
						product.Contains("vmware") || product.Contains("hyper-v") ||
						product.Contains("qemu"))
					{
						return true;
					}
				}
			}

			return false;
		}
		catch (IOException)
		{
			return null;
		}
	}

	private static int? TryReadPhysicalCoreCount(string? cpuInfo)
	{
		if (cpuInfo is null) return null;

		try
		{
			// Уникальные пары (physical_id, core_id)
			HashSet<string> cores = [];
			string? currentPhysicalId = null;
			string? currentCoreId = null;

			foreach (string line in cpuInfo.Split('\n'))
			{
				if (line.StartsWith("physical id"))
				{
					currentPhysicalId = line.Split(':', 2).ElementAtOrDefault(1)?.Trim();
				}
				else if (line.StartsWith("core id"))
				{
					currentCoreId = line.Split(':', 2).ElementAtOrDefault(1)?.Trim();
				}

				// A pair is recorded as soon as both ids are seen within a processor block, then
				// reset so the next block starts fresh. Example: two sockets reporting core id 0
				// give "0-0" and "1-0", so the count is 2. Hyper-threads repeating the same pair
				// are de-duplicated by the set.
				if (currentPhysicalId is not null && currentCoreId is not null)
				{
					cores.Add($"{currentPhysicalId}-{currentCoreId}");
					currentPhysicalId = null;
					currentCoreId = null;
				}
			}

			// Returns null rather than 0 when no ids appear, as happens on systems that omit these
			// fields, so the common value is not overwritten with zero.
			return cores.Count > 0 ? cores.Count : null;
		}
		catch (FormatException)
		{
			return null;
		}
	}

	private static int? TryReadCpuFrequencyMHz(string? cpuInfo)
	{
		if (cpuInfo is null) return null;

		try
		{
			string? freqLine = cpuInfo.Split('\n')
				.FirstOrDefault(l => l.StartsWith("cpu MHz"));
			if (freqLine is null) return null;

			string? value = freqLine.Split(':', 2).ElementAtOrDefault(1)?.Trim();
			if (string.IsNullOrWhiteSpace(value)) return null;

			// Only the first processor's reading is used. Example: "2893.204" parses invariantly
			// and rounds to 2893. Math.Round's default banker's rounding turns 2500.5 into 2500.
			return (int)Math.Round(double.Parse(value, System.Globalization.CultureInfo.InvariantCulture));
		}
		catch (FormatException)
		{
			return null;
		}
	}

	private static ulong? TryReadMemAvailable()
	{
		try
		{
			// Example: "MemAvailable:  8562260 kB" yields 8562260 × 1024 = 8767754240 bytes. If
			// the line is missing or unparsable, the result is null.
			return File.ReadLines("/proc/meminfo")
				.Where(line => line.StartsWith("MemAvailable:"))
				.Select(line => ParseMeminfoKb(line) is { } kb ? kb * 1024 : (ulong?)null)
				.FirstOrDefault();
		}
		catch (IOException)
		{
			return null;
		}
	}

	private static ulong? ParseMeminfoKb(string line)
	{
		string[] parts = line.Split(':', 2);
		if (parts.Length != 2) return null;

		string valueStr = parts[1].Trim(); // "  8562260 kB"
		// Only the leading digit run is kept, which drops the " kB" unit. NumberStyles.None
		// rejects signs and separators, and an empty run fails the parse.
		if (!ulong.TryParse(new string([.. valueStr.TakeWhile(char.IsDigit)]),
			System.Globalization.NumberStyles.None,
			System.Globalization.CultureInfo.InvariantCulture, out ulong value))
		{
			return null;
		}

		return value;
	}

	private static IReadOnlyList<StorageInfo> EnrichDriveTypes(IReadOnlyList<StorageInfo> drives)
	{
		List<StorageInfo> result = [];
		result.AddRange(drives.Select(d =>
		{
			// Drives whose type is already known pass through unchanged; only Unknown ones are
			// probed, and order is preserved.
			if (d.DriveType != DriveTypeInfo.Unknown) return d;

			DriveTypeInfo? detected = TryDetectDriveType(d.MountPoint);
			return detected is not null
				? d with { DriveType = detected.Value }
				: d;
		}));

		return result;
	}

	private static DriveTypeInfo? TryDetectDriveType(string mountPoint)
	{
		if (string.IsNullOrWhiteSpace(mountPoint)) return null;

		try
		{
			// Находим устройство из /proc/mounts
			string? device = File.ReadAllLines("/proc/mounts")
				.Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
				.Where(parts => parts.Length >= 3)
				.Where(parts => parts[1] == mountPoint || parts[1] == mountPoint.TrimEnd('/'))
				.Select(parts => parts[0])
				.FirstOrDefault();

			if (string.IsNullOrWhiteSpace(device)) return null;

			// /dev/sda1 → sda, /dev/nvme0n1p1 → nvme0n1
			string? blockDevice = GetBaseBlockDevice(Path.GetFileName(device));
			if (blockDevice is null) return null;

			string rotationalPath = $"/sys/block/{blockDevice}/queue/rotational";
			if (!File.Exists(rotationalPath)) return null;

			string content = File.ReadAllText(rotationalPath).Trim();
			// The kernel writes "0" for non-rotational media; any other content is treated as a
			// hard disk.
			return content == "0" ? DriveTypeInfo.SolidState : DriveTypeInfo.HardDisk;
		}
		catch (IOException)
		{
			return null;
		}
	}

	/// <summary>
	/// Извлекает имя базового блочного устройства из имени раздела:
	/// sda1 → sda, nvme0n1p1 → nvme0n1, mmcblk0p1 → mmcblk0.
	/// </summary>
	private static string? GetBaseBlockDevice(string partitionName)
	{
		// NVMe/MMC: nvme0n1p1 → nvme0n1, mmcblk0p1 → mmcblk0 (partition number after 'p')
		if (partitionName.StartsWith("nvme") || partitionName.StartsWith("mmcblk"))
		{
			// The last 'p' separates the partition number. Example: nvme0n1p1 has its last 'p' at
			// index 7, giving nvme0n1. A whole-disk name such as nvme0n1 has no 'p', so it is
			// returned unchanged.
			int pIndex = partitionName.LastIndexOf('p');
			return pIndex > 0 ? partitionName[..pIndex] : partitionName;
		}

		// SATA/SCSI: sda1 → sda (remove trailing digits)
		string baseDevice = partitionName.TrimEnd("0123456789".ToCharArray());
		// An all-digit name trims to empty and yields null.
		return !string.IsNullOrEmpty(baseDevice) ? baseDevice : null;
	}
}
