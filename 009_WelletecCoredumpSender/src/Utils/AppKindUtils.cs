/*
 * Maps a process name to an application kind by case-insensitive substring matching, and throws
 * when the name is blank or matches no kind.
 */
namespace Welletec.Coredump.Sender.Utils
{
    using System;

    public static class AppKindUtils
    {
        public static AppKindEnum GetAppKindByProcName(string procName)
        {
            if (string.IsNullOrWhiteSpace(procName))
            {
                throw new ArgumentException("Process name is empty.", nameof(procName));
            }

            procName = procName.ToLowerInvariant();
            // The first matching arm wins, so a name containing both "invisible" and "kompas"
            // yields ksinvisible.
            return procName switch
            {
                _ when procName.Contains("invisible") => AppKindEnum.ksinvisible,
                _ when procName.Contains("viewer") => AppKindEnum.viewer,
                _ when procName.Contains("kompas") => AppKindEnum.kompas,
                _ => throw new InvalidOperationException($"Unknown app kind for process name '{procName}'.")
            };
        }
    }
}
