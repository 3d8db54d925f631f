/*
 * Holds the run's settings and counters in static fields shared by all code; the values persist
 * between runs in one process, so the tests reset them first.
 */
using System.Collections.Generic;

namespace RenriDor
{
    public static class global_var
    {
        public static List<string> pstPaths = new List<string>();
        public static string destPath;
        public static string currentFile;
        public static string folderType;
        public static bool embedAttachment;
        public static bool mergedPdf;
        public static bool countComplt;
        public static int totalMails;
        public static int mailCount;
        public static int failedMails;
    }
}
