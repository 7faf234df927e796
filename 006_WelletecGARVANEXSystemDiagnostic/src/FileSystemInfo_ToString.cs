/*
 * Renders Tag followed by each folder's text on its own line. A null Folders makes the foreach
 * throw.
 */
namespace Welletec.GARVANEX.SystemDiagnostic
{
    public partial class FileSystemInfo
    {
        /// <summary>
        /// Возвращает строку с информацией о объекте
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            string Output = "";

            Output += Tag + ":\n";
            foreach (FolderInfo folder in Folders)
            {
                Output += folder + "\n";
            }

            return Output;
        }
    }
}
