using Welletec.SysDiagnostic.Sender.Models;

namespace Welletec.SysDiagnostic.Sender.Service.Collectors.Impls;

/// <summary>
/// Пустая реализация <see cref="IOsEnricher"/> — возвращает входные данные без
/// изменений.
/// </summary>
internal sealed class NoOpEnricher : IOsEnricher
{
	/// <summary>
	/// Unknown family lets this act as the fallback when no platform enricher matches.
	/// </summary>
	public OsFamily Family => OsFamily.Unknown;

	/// <summary>
	/// Returns the same instance, so the cross-platform values pass through untouched.
	/// </summary>
	public CommonSystemInfo Enrich(CommonSystemInfo common) => common;
}
