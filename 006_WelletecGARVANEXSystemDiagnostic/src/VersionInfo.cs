/*
 * Stores a version as text, with null kept as "". IsEquals compares numerically when both sides
 * parse as System.Version, so "01.2" equals "1.2", while "1.2" and "1.2.0" differ because a
 * missing part stays -1. Otherwise it compares the exact strings.
 */
using System;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    /// <summary>
    /// Версия продукта. Текст, который не разбирается как версия, хранится как есть.
    /// </summary>
    public class VersionInfo
    {
        public string Version { get; }

        public VersionInfo(int Major, int Minor, int Build, int Revision) : this(new Version(Major, Minor, Build, Revision).ToString()) { }

        public VersionInfo(string Version) => this.Version = Version ?? "";

        public bool IsEquals(VersionInfo Other) =>
            Other != null && (System.Version.TryParse(Version, out var v1) && System.Version.TryParse(Other.Version, out var v2) ? v1 == v2 : Version == Other.Version);

        public override string ToString() => Version;
    }
}
