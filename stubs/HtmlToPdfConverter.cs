// Stand-in for NReco.PdfGenerator: hands the HTML on to the wkhtmltopdf program on PATH.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace NReco.PdfGenerator
{
    public class HtmlToPdfConverter
    {
        public byte[] GeneratePdf(string htmlContent)
        {
            string html = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".html");
            string pdf = Path.ChangeExtension(html, ".pdf");
            File.WriteAllText(html, htmlContent, Encoding.UTF8);
            try
            {
                var start = new ProcessStartInfo("wkhtmltopdf", "--quiet \"" + html + "\" \"" + pdf + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardError = true
                };
                using (Process process = Process.Start(start))
                {
                    string errors = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    // A failing run throws InvalidOperationException here, where
                    // NReco.PdfGenerator throws its own PdfGeneratorException.
                    if (process.ExitCode != 0)
                        throw new InvalidOperationException("wkhtmltopdf failed (" + process.ExitCode + "): " + errors);
                }
                return File.ReadAllBytes(pdf);
            }
            finally
            {
                File.Delete(html);
                File.Delete(pdf);
            }
        }
    }
}
