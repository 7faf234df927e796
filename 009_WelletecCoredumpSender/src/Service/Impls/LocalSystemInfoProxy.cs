/*
 * Supplies the agent's identifier and writes a system report. GetAgentId reads a GUID from a
 * system-wide text file, then from a per-user text file. If neither has one, it creates a GUID and
 * saves it to the user file. The result is kept in a static cache shared by every instance, so
 * later calls do no I/O. WriteSystemReportToFile takes a report from the injected
 * ISystemInfoService, stamps it with that agent ID and serializes it as XML or JSON depending on
 * the path's extension.
 */
using Welletec.Coredump.Sender.Models;
using Welletec.Coredump.Sender.Utils;
using Serilog;
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace Welletec.Coredump.Sender.Service.Impls
{
    /// <summary>
    /// Информация о системе, в которой работает агент.
    /// </summary>
    internal class LocalSystemInfoProxy : ISystemInfoProxy
    {
        private readonly ISystemInfoService SystemInfoService;


        static readonly ILogger _logger = Log.ForContext<LocalSystemInfoProxy>();
        static readonly string GARVANEXAgentSystemGuidFile = Path.Combine("/etc", "welletec", "garvanex", "agent", "agent.json");

        /// <summary>
        /// The system-wide GUID file is checked before the per-user one and so takes priority.
        /// </summary>
        static readonly string AgentSystemGuidFile = Path.Combine("/usr", "local", "share", "welletec", "coredump-watcher", "agentGUID.txt");

        // Путь к домашней директории пользователя
        static readonly string HomeDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        // Путь к пользовательскому GUID-файлу
        static readonly string AgentUserGuidFile = Path.Combine(HomeDirectory, ".config", "welletec", "coredump-watcher", "agentGUID.txt");

        // Кэшированный GUID агента
        private static Guid? _cachedAgentId = null;

        public LocalSystemInfoProxy(ISystemInfoService service)
        {
            SystemInfoService = service;
        }

        /// <summary>
        /// Возвращает GUID агента из файлов в порядке приоритета.
        /// Создает новый GUID, если подходящие файлы не найдены.
        /// </summary>
        /// <returns>GUID агента</returns>
        public async Task<Guid> GetAgentId()
        {
            // After the first successful lookup the same GUID is returned for the rest of the
            // process.
            if (_cachedAgentId != null)
                return _cachedAgentId.Value;

            try
            {
                // A missing file yields Guid.Empty. Unparseable content throws from Guid.Parse and
                // lands in the catch below.
                Guid agentId = await ParseAgentIdFromTxt(AgentSystemGuidFile);

                if (agentId == Guid.Empty)
                    agentId = await ParseAgentIdFromTxt(AgentUserGuidFile);

                // When neither file holds an ID, a new GUID is persisted to the user file so that
                // later runs reuse it.
                if (agentId == Guid.Empty)
                {
                    agentId = Guid.NewGuid();
                    var directory = Path.GetDirectoryName(AgentUserGuidFile);
                    if (!Directory.Exists(directory))
                        Directory.CreateDirectory(directory);
                    await File.WriteAllTextAsync(AgentUserGuidFile, agentId.ToString());
                }
                // Only a successful lookup is cached. The catch path returns a fresh random GUID
                // each time, so repeated failures give different IDs.
                _cachedAgentId = agentId;

                return agentId;
            }
            catch (Exception ex)
            {
                _logger.Warning($"Error while retrieving agent ID: {ex.Message}");
                return Guid.NewGuid();
            }
        }


        public async Task WriteSystemReportToFile(string path)
        {
            // The argument is rejected before any directory is created or any report is built.
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("Path cannot be empty or null.");

            // For a bare file name, GetDirectoryName gives an empty string and no directory is
            // created.
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            SystemInfoReport systemInfo = SystemInfoService.MakeSystemInfoReport();
            Guid agentID = await GetAgentId();
            systemInfo.Identification.AgentId = agentID.ToString();

            // The extension check ignores case, so "report.JSON" takes the JSON branch.
            if (path.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            {
                string xml = SerializationHelper.SerializeToXml(systemInfo);
                await File.WriteAllTextAsync(path, xml);
            }
            else if (path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                string json = SerializationHelper.SerializeToJson(systemInfo);
                await File.WriteAllTextAsync(path, json);
            }
            else
            {
                // Any other extension throws after the report has been built, and nothing is
                // written.
                throw new ArgumentException("Invalid file format. The file must have a .xml or .json extension.");
            }
        }


        private static async Task<Guid> ParseAgentIdFromTxt(string filePath)
        {
            if (File.Exists(filePath))
            {
                string content = await File.ReadAllTextAsync(filePath);
                // Surrounding whitespace, such as a trailing newline, is trimmed before parsing.
                return Guid.Parse(content.Trim());
            }
            return Guid.Empty;
        }

        /// <summary>
        /// Reads AgentConfig with case-insensitive property names. It returns Guid.Empty when the
        /// JSON deserializes to null or has no AgentSettings object.
        /// </summary>
        private static async Task<Guid> ParseAgentIdFromJson(string filePath)
        {
            string jsonFileText = await File.ReadAllTextAsync(filePath);
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };
            var agentJson = JsonSerializer.Deserialize<AgentConfig>(jsonFileText, options);
            if (agentJson == null || agentJson.AgentSettings?.AgentId == null)
                return Guid.Empty;
            return agentJson.AgentSettings.AgentId;
        }
    }
}
