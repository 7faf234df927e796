/*
 * Defines equality for two inventories. Two nulls are equal and one null is unequal. Otherwise the
 * folder counts are compared, then the folders sorted by Name are compared pairwise with
 * FolderInfo's operator, then Tag. Files is compared only through the folders. Each mismatch is
 * logged as a warning, and != also logs its result when the folders match.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Welletec.GARVANEX.SystemDiagnostic
{
    public partial class FileSystemInfo
    {
        public static bool operator ==(FileSystemInfo f1, FileSystemInfo f2)
        {
            // The object casts are needed: comparing with null as FileSystemInfo would call this
            // operator again and recurse without end.
            if ((object)f2 == null)
            {
                return ((object)f1 == null);
            }

            if ((object)f1 == null)
            {
                return ((object)f2 == null);
            }

            // Both null Folders count as equal here, and the loop below then compares none.
            if (f1.Folders?.Count != f2.Folders?.Count)
            {
                ReportLogger.SendLogMessage($"FileSystemInfo operator == :  Folders1.Count != Folders2.Count\n", MessageTypes.Warning);
                return false;
            }

            // Sorting by Name makes the pairwise comparison independent of the order in which each
            // side built its folders.
            List<FolderInfo> Folders1 = f1.Folders?.OrderBy(c => c.Name).ToList();
            List<FolderInfo> Folders2 = f2.Folders?.OrderBy(c => c.Name).ToList();

            for (int i = 0; i < Folders1?.Count(); ++i)
            {
                if (Folders1[i] != Folders2[i])
                {
                    ReportLogger.SendLogMessage($"FileSystemInfo operator != :  Folder1[({Folders1[i].ToString().Left(15)}] != Folder2[{Folders2[i].ToString().Left(15)}]\n", MessageTypes.Warning);
                    return false;
                }
            }

            if (f1.Tag != f2.Tag) ReportLogger.SendLogMessage($"FileSystemInfo operator == :  Tag1({f1.Tag.Left(15)}) != Tag2({f2.Tag.Left(15)})\n", MessageTypes.Warning);

            // Reached only when the folder counts and all folder pairs match, so Tag alone decides
            // the result.
            return f1.Tag == f2.Tag;
        }

        /// <summary>
        /// Mirrors == but returns the negated result at every step.
        /// </summary>
        public static bool operator !=(FileSystemInfo f1, FileSystemInfo f2)
        {
            if ((object)f2 == null)
            {
                return ((object)f1 != null);
            }

            if ((object)f1 == null)
            {
                return ((object)f2 != null);
            }

            // Both null Folders compare equal here. The comparison then lifts to null and is
            // false, so the loop below runs zero times.
            if (f1.Folders?.Count != f2.Folders?.Count)
            {
                ReportLogger.SendLogMessage($"FileSystemInfo operator != :  Folders1.Count !=  Folders2.Count\n", MessageTypes.Warning);
                return true;
            }

            List<FolderInfo> Folders1 = f1.Folders?.OrderBy(c => c.Name).ToList();
            List<FolderInfo> Folders2 = f2.Folders?.OrderBy(c => c.Name).ToList();

            for (int i = 0; i < Folders1?.Count(); ++i)
            {
                if (Folders1[i] != Folders2[i])
                {
                    ReportLogger.SendLogMessage($"FileSystemInfo operator != :  Folder1[{Folders1[i].ToString().Left(15)}] !=  Folder2[{Folders2[i].ToString().Left(15)}]\n", MessageTypes.Warning);
                    return true;
                }
            }

            // Logged whenever the folder comparison passes, before Tag decides the result.
            ReportLogger.SendLogMessage($"FileSystemInfo operator != : Folders1 == Folders2\n", MessageTypes.Warning);
            if (f1.Tag == f2.Tag) ReportLogger.SendLogMessage($"FileSystemInfo operator != :  Tag1({f1.Tag.Left(15)}) ==  Tag2({f2.Tag.Left(15)})\n", MessageTypes.Warning);
            else ReportLogger.SendLogMessage($"FileSystemInfo operator != :  Tag1({f1.Tag.Left(15)}) != Tag2({f2.Tag.Left(15)})\n", MessageTypes.Warning);
            return f1.Tag != f2.Tag;
        }
    }
}
