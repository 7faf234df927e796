namespace Welletec.Coredump.Watcher.UI.Models.Service;using Welletec.SysDiagnostic.Sender;using System;
/// <summary>
/// Сервис, предоставляющий уникальный ID компьютера.
/// </summary>
internal static class IdentificationProvider{
/// <summary>
/// Метод для получения уникального ID компьютера.
/// </summary>
/// <returns>Значение уникального ID.</returns>
public static Guid GetAgentId()=>DependencyFactory.GetUUIDProvider().GetAgentId();}
