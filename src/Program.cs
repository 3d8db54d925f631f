/*
 * Copies the command-line arguments into global_var and starts the conversion; with fewer than
 * four arguments the indexing throws IndexOutOfRangeException before anything runs.
 */
using System;
using System.Linq;

namespace RenriDor
{
    static class Program
    {
        // PstToPdf.exe <destination folder> <All|ExDeleted|Deleted> <embedAttachment true|false> <mergedPdf true|false> <file.pst>...
        [STAThread]
        public static void Main(string[] args)
        {
            global_var.destPath = args[0];
            global_var.folderType = args[1];
            // bool.Parse takes only true or false, in any letter case, and throws FormatException
            // for anything else.
            global_var.embedAttachment = bool.Parse(args[2]);
            global_var.mergedPdf = bool.Parse(args[3]);
            global_var.pstPaths.AddRange(args.Skip(4));
            Conversion.PdfConversion();
        }
    }
}
