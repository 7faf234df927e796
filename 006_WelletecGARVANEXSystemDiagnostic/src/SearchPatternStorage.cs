namespace Welletec.GARVANEX.SystemDiagnostic
{
    /// <summary>
    /// Describes one file search: which names to look for, where to look, and which extra facts to
    /// gather for each match.
    /// </summary>
    public class SearchPatternStorage
    {
        /// <summary>
        /// Массив с названиями искомых файлов
        /// </summary>
        public string[] Mask { get; private set; }
        /// <summary>
        /// Конечный путь, внутри которого будет осуществляться поиск
        /// </summary>
        public string Path { get; private set; }
        /// <summary>
        /// Указывает на то, будет ли осуществляться поиск по Path рекурсивно
        /// </summary>
        public bool IsRecursive { get; private set; }
        /// <summary>
        /// Указывает, возвращать ли содержимое файла (файлов)
        /// </summary>
        public bool GetContent { get; private set; }
        /// <summary>
        /// Указывает, возвращать ли версию файла (файлов), если это возможно
        /// </summary>
        public bool GetVersion { get; private set; }
        /// <summary>
        /// Указывает, возвращать ли последнюю дату записи в файл (файлы)
        /// </summary>
        public bool GetChangeDate { get; private set; }

        /// <summary>
        /// Конструктор объекта SearchPatternStorage
        /// </summary>
        /// <param name="Mask">Массив с названиями искомых файлов</param>
        /// <param name="Path">Конечный путь, внутри которого будет осуществляться поиск</param>
        /// <param name="IsRecursive">Указывает на то, будет ли осуществляться поиск по Path рекурсивно</param>
        public SearchPatternStorage(string[] Mask, string Path, bool IsRecursive = false)
        {
            // The mask array is copied, so later changes to the caller's array do not affect this
            // search. A null mask throws here.
            this.Mask = new string[Mask.Length];
            Mask.CopyTo(this.Mask, 0);
            this.Path = Path;
            this.IsRecursive = IsRecursive;
            this.GetContent = false;
            this.GetVersion = false;
            this.GetChangeDate = false;
        }

        /// <summary>
        /// Конструктор объекта SearchPatternStorage
        /// </summary>
        /// <param name="Mask">Массив с названиями искомых файлов</param>
        /// <param name="Path">Конечный путь, внутри которого будет осуществляться поиск</param>
        /// <param name="IsRecursive">Указывает на то, будет ли осуществляться поиск по Path рекурсивно</param>
        /// <param name="GetContent">Указывает, возвращать ли содержимое файла (файлов)</param>
        /// <param name="GetVersion">Указывает, возвращать ли версию файла (файлов), если это возможно</param>
        /// <param name="GetChangeDate">Указывает, возвращать ли последнюю дату записи в файл (файлы)</param>
        public SearchPatternStorage(string[] Mask, string Path, bool IsRecursive, bool GetContent, bool GetVersion = false, bool GetChangeDate = false) : this(Mask, Path, IsRecursive)
        {
            this.GetContent = GetContent;
            this.GetVersion = GetVersion;
            this.GetChangeDate = GetChangeDate;
        }
    }
}
