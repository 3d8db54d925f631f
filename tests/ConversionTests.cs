/*
 * Runs the converter over the sample mailbox and checks what it writes to a fresh temporary
 * folder. Reset puts global_var into the state Program would leave, and Convert and Walk drive the
 * counting and converting passes. The helpers read the results back: iTextSharp's PdfReader gives
 * page counts and embedded files, and the external pdftotext program gives page text. The sample
 * holds five mails: three in Inbox, one in Projects, one in Deleted Items, and none in Sent Items.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Aspose.Email.Storage.Pst;
using iTextSharp.text.pdf;
using Xunit;

namespace RenriDor
{
    // global_var is static: the tests stay in this one class, which xunit runs one test at a time.
    public class ConversionTests
    {
        /// <summary>
        /// Resolved next to the test assembly, so sample.pst has to be copied to the build output.
        /// </summary>
        private static readonly string Sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample.pst");

        // Sets global_var as Program does, into a new destination folder.
        private static string Reset(string folderType, bool embedAttachment, bool mergedPdf)
        {
            // The "N" format gives 32 hex digits without hyphens, so each call gets its own empty
            // folder.
            string dest = Path.Combine(Path.GetTempPath(), "PstToPdf.Tests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dest);
            // pstPaths is static and only appended to, so without this clear the paths of earlier
            // tests would pile up.
            global_var.pstPaths.Clear();
            global_var.pstPaths.Add(Sample);
            global_var.destPath = dest;
            global_var.folderType = folderType;
            global_var.embedAttachment = embedAttachment;
            global_var.mergedPdf = mergedPdf;
            // Zeroed so that each assertion sees only the counts of this run.
            global_var.totalMails = 0;
            global_var.mailCount = 0;
            global_var.failedMails = 0;
            return dest;
        }

        // PdfConversion's two passes, behind its licence check.
        private static string Convert(string folderType, bool embedAttachment, bool mergedPdf)
        {
            string dest = Reset(folderType, embedAttachment, mergedPdf);
            PersonalStorage counted = PersonalStorage.FromFile(Sample);
            Conversion.MailCount(counted.RootFolder.GetSubFolders());
            counted.Dispose();
            Walk();
            return dest;
        }

        private static void Walk()
        {
            // Walk neither zeroes the counters nor makes a new destination; the
            // blocked-attachments test calls Reset itself first.
            PersonalStorage pst = PersonalStorage.FromFile(Sample);
            Conversion.WalkAllFolders(pst, pst.RootFolder);
            pst.Dispose();
        }

        private static int Pages(string pdf)
        {
            var reader = new PdfReader(pdf);
            int pages = reader.NumberOfPages;
            reader.Close();
            return pages;
        }

        private static List<string> EmbeddedFiles(string pdf)
        {
            var reader = new PdfReader(pdf);
            var contents = new List<string>();
            PdfDictionary names = reader.Catalog.GetAsDict(PdfName.Names);
            PdfArray files = names?.GetAsDict(PdfName.Embeddedfiles)?.GetAsArray(PdfName.Names);
            // In a PDF name tree's Names array, names and file specifications alternate, so the
            // specifications sit at the odd indices 1, 3, 5 and so on. With no Names or
            // EmbeddedFiles entry, files is null and the list stays empty.
            for (int i = 1; files != null && i < files.Size; i += 2)
            {
                var stream = (PrStream)files.GetAsDict(i).GetAsDict(PdfName.EF).GetAsStream(PdfName.F);
                contents.Add(Encoding.UTF8.GetString(PdfReader.GetStreamBytes(stream)));
            }
            reader.Close();
            return contents;
        }

        private static string Text(string pdf)
        {
            // The "-" argument makes pdftotext write the text to standard output, which is read
            // here. The program must be on PATH.
            var start = new ProcessStartInfo("pdftotext", "\"" + pdf + "\" -") { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(start))
            {
                string text = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return text;
            }
        }

        private static string[] Pdfs(string dir)
        {
            // Sorted so that the comparisons do not depend on the order in which the directory is
            // enumerated.
            return Directory.GetFiles(dir, "*.pdf").Select(Path.GetFileName).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void Start_StopsAtTheLicenceRefusal()
        {
            string dest = Reset("All", false, false);
            // Main appends its own path argument, so the list is emptied first; otherwise Sample
            // would be listed twice.
            global_var.pstPaths.Clear();

            Assert.ThrowsAny<Exception>(() => Program.Main(new[] { dest, "All", "false", "false", Sample }));
            Assert.Empty(Directory.GetFiles(dest, "*.pdf", SearchOption.AllDirectories));
        }

        [Theory]
        [InlineData("All", 5)]
        [InlineData("ExDeleted", 4)]
        [InlineData("Deleted", 1)]
        public void MailCount_CountsTheChosenFolders(string folderType, int total)
        {
            Reset(folderType, false, false);
            Conversion.MailCount(PersonalStorage.FromFile(Sample).RootFolder.GetSubFolders());
            Assert.Equal(total, global_var.totalMails);
        }

        [Fact]
        public void OnePdfAMail_InADirectoryAFolder()
        {
            string dest = Convert("All", false, false);

            // Inbox holds two mails with the same subject. The PDFs are named after the
            // lower-cased subject, and a clash gets " (2)" before the extension.
            Assert.Equal(new[] { "lunch on friday.pdf", "quarterly report (2).pdf", "quarterly report.pdf" }, Pdfs(Path.Combine(dest, "Inbox")));
            Assert.Equal(new[] { "plan phase 2.pdf" }, Pdfs(Path.Combine(dest, "Projects")));
            // Pdfs throws DirectoryNotFoundException on a missing folder, so this also requires
            // that the empty Sent Items folder is created.
            Assert.Empty(Pdfs(Path.Combine(dest, "Sent Items")));
            Assert.Equal(new[] { "old newsletter.pdf" }, Pdfs(Path.Combine(dest, "Deleted Items")));
            Assert.Equal(5, global_var.mailCount);
            string report = Path.Combine(dest, "Inbox", "quarterly report.pdf");
            // Each mail gives a one-page PDF, and its text carries the From, To, Subject and Date
            // header lines above the body.
            Assert.Equal(1, Pages(report));
            string text = Text(report);
            foreach (string part in new[] { "From: anna@example.com", "To: bob@example.com", "Subject: Quarterly report", "Date:", "Numbers attached." })
                Assert.Contains(part, text);
            // The same subject again, to names alone: the recipients of the mail before are not taken.
            string again = Text(Path.Combine(dest, "Inbox", "quarterly report (2).pdf"));
            Assert.Contains("From: carl@example.com", again);
            Assert.DoesNotContain("bob@example.com", again);
        }

        [Fact]
        public void FolderChoice_LeavesOutOrTakesDeletedItemsAlone()
        {
            string exDeleted = Convert("ExDeleted", false, false);
            // With ExDeleted, the Deleted Items folder is not even created.
            Assert.False(Directory.Exists(Path.Combine(exDeleted, "Deleted Items")));
            Assert.Equal(3, Pdfs(Path.Combine(exDeleted, "Inbox")).Length);
            Assert.Equal(4, global_var.mailCount);

            string deleted = Convert("Deleted", false, false);
            // Only Deleted Items appears, with no Attachments folder, because its one mail has no
            // attachments.
            Assert.Equal(new[] { "Deleted Items" }, Directory.GetDirectories(deleted).Select(Path.GetFileName));
            Assert.Equal(new[] { "old newsletter.pdf" }, Pdfs(Path.Combine(deleted, "Deleted Items")));
        }

        [Fact]
        public void AttachmentsApart_AreSavedToTheAttachmentsFolder()
        {
            string dest = Convert("All", false, false);

            string attachments = Path.Combine(dest, "Attachments");
            // Attachment names clash in the same way as mail names: the second report.txt becomes
            // "report (2).txt".
            Assert.Equal(new[] { "plan.csv", "report (2).txt", "report.txt" }, Directory.GetFiles(attachments).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal("Hello report", File.ReadAllText(Path.Combine(attachments, "report.txt")));
            Assert.Equal("Hello again", File.ReadAllText(Path.Combine(attachments, "report (2).txt")));
            Assert.Empty(EmbeddedFiles(Path.Combine(dest, "Inbox", "quarterly report.pdf")));
            Assert.Equal(0, global_var.failedMails);

            // Attachments that cannot be saved: the mails are still converted, and counted as failed.
            string blocked = Reset("All", false, false);
            // A plain file named Attachments stops that folder from being created, so every
            // attachment save fails.
            File.WriteAllText(Path.Combine(blocked, "Attachments"), "");
            Walk();
            Assert.Equal(5, Directory.GetFiles(blocked, "*.pdf", SearchOption.AllDirectories).Length);
            // Three of the five mails carry an attachment: the two quarterly reports and the plan.
            Assert.Equal(3, global_var.failedMails);
        }

        [Fact]
        public void AttachmentsEmbedded_InEachMailsPdfWithTheNotice()
        {
            string dest = Convert("All", true, false);

            string report = Path.Combine(dest, "Inbox", "quarterly report.pdf");
            Assert.Equal(new[] { "Hello report" }, EmbeddedFiles(report));
            // The notice is looked for in the raw content stream of page 1, read as ASCII, not in
            // extracted text.
            Assert.Contains("visit attachment tab", Encoding.ASCII.GetString(new PdfReader(report).GetPageContent(1)));
            Assert.Equal(new[] { "step,owner\n1,anna\n" }, EmbeddedFiles(Path.Combine(dest, "Projects", "plan phase 2.pdf")));
            Assert.Empty(EmbeddedFiles(Path.Combine(dest, "Inbox", "lunch on friday.pdf")));
            // With embedding on, no Attachments folder is made at all.
            Assert.False(Directory.Exists(Path.Combine(dest, "Attachments")));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void MergedPdf_OneAFolderWithItsAttachments(bool embedAttachment)
        {
            string dest = Convert("All", embedAttachment, true);

            // One PDF per folder in the destination root, named after the folder; the empty Sent
            // Items gives none.
            Assert.Equal(new[] { "Deleted Items.pdf", "Inbox.pdf", "Projects.pdf" }, Pdfs(dest));
            // The page counts equal the mail counts: Inbox has 3 one-page mails, and Projects and
            // Deleted Items have 1 each.
            Assert.Equal(3, Pages(Path.Combine(dest, "Inbox.pdf")));
            Assert.Equal(1, Pages(Path.Combine(dest, "Projects.pdf")));
            Assert.Equal(1, Pages(Path.Combine(dest, "Deleted Items.pdf")));
            // Where(a => embedAttachment) keeps the whole list when embedding and empties it
            // otherwise, so the merged PDF must carry the attachments of all its mails exactly
            // when they are embedded.
            Assert.Equal(new[] { "Hello again", "Hello report" }.Where(a => embedAttachment), EmbeddedFiles(Path.Combine(dest, "Inbox.pdf")).OrderBy(n => n));
            Assert.Equal(new[] { "step,owner\n1,anna\n" }.Where(a => embedAttachment), EmbeddedFiles(Path.Combine(dest, "Projects.pdf")));
            // The per-folder directories do not remain after merging; only Attachments is left,
            // and only when attachments are saved apart.
            Assert.Equal(new[] { "Attachments" }.Where(a => !embedAttachment), Directory.GetDirectories(dest).Select(Path.GetFileName));
        }

        [Fact]
        public void MergedPdf_FailsOnAnUnreadablePdf_AndReleasesItsOutput()
        {
            string dest = Reset("All", false, true);
            string folder = Path.Combine(dest, "Inbox");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "broken.pdf"), "not a pdf");

            Assert.ThrowsAny<Exception>(() => Conversion.MergedPdf(folder, "Inbox"));
            // FileMode.Open throws if Inbox.pdf is absent, and opening it for read and write with
            // FileShare.Read throws if a handle still holds it open for writing. So this passes
            // only if the output was created before the failure and then released.
            new FileStream(Path.Combine(dest, "Inbox.pdf"), FileMode.Open).Dispose();
        }
    }
}
