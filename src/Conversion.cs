/*
 * Converts the messages in one or more PST files into PDF files, one per message or merged per
 * folder, with attachments saved beside them or embedded in the PDFs. PdfConversion drives the job
 * from the shared global_var state. A first pass opens every PST and sums its messages through
 * MailCount, and a second pass walks each PST's folder tree with WalkAllFolders. Each message is
 * rendered by Aspose.Email to HTML in a temp folder, turned into PDF bytes by NReco and written
 * under a per-PST output folder. MergedPdf, AddAttachment and MergedAttachment then use iTextSharp
 * to join per-message PDFs or rewrite a PDF with embedded files, while FreeName keeps generated
 * names from overwriting existing files.
 */
using System;
using System.Linq;
using Aspose.Email.Storage.Pst;
using Aspose.Email;
using NReco.PdfGenerator;
using iTextSharp.text.pdf;
using iTextSharp.text;
using Aspose.Email.Mapi;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;

namespace RenriDor
{
    /// <summary>
    /// All output paths, option flags and progress counters are read from and written to
    /// global_var, so these methods depend on PdfConversion having set destPath and tmpPath first.
    /// </summary>
    class Conversion
    {
        /// <summary>
        /// Scratch folder for intermediate HTML files, extracted attachments and the attachment.pdf
        /// working copy. It starts as the system temp path and PdfConversion points it at its
        /// HtmlFile subfolder, with a trailing backslash so names can be appended directly.
        /// </summary>
        public static string tmpPath = Path.GetTempPath();
        /// <summary>
        /// Runs the whole job for every path in global_var.pstPaths. It loads the Aspose.Email
        /// license from a file in the working directory, resets the counters, counts messages in a
        /// first pass so totalMails is known before any conversion, then converts each PST in a
        /// second pass and reports success or the number of failures in a message box. Afterwards
        /// it resets mailCount and currentFile and empties pstPaths, so the list must be refilled
        /// before another run.
        /// </summary>
        public static void PdfConversion()
        {
            Aspose.Email.License license = new Aspose.Email.License();
            license.SetLicense("Aspose.Email.lic");
            // The HtmlFile folder is created before tmpPath is pointed at it, and the trailing
            // backslash lets later code build names such as tmpPath + name + ".html".
            Directory.CreateDirectory(tmpPath + @"\HtmlFile");
            tmpPath = tmpPath + @"\HtmlFile\";
            // The counters are zeroed once here, not per PST, so totals and failures cover all
            // selected files together.
            global_var.totalMails = 0;
            global_var.failedMails = 0;
            foreach (var pstPath in global_var.pstPaths)
            {
                // Each PST is opened only long enough to count its messages and is disposed before
                // the next one, so no file stays open between the two passes.
                PersonalStorage pst = PersonalStorage.FromFile(pstPath);
                FolderInfoCollection subFolders = pst.RootFolder.GetSubFolders();
                MailCount(subFolders);
                pst.Dispose();
            }
            // Marks totalMails as final; during the second pass mailCount rises towards it as
            // WalkAllFolders finishes each message.
            global_var.countComplt = true;
            // The user's chosen root is kept here because global_var.destPath is overwritten with
            // each PST's own subfolder below.
            string selectedPath = global_var.destPath;
            foreach (var pstPath in global_var.pstPaths)
            {
                // Output for one PST goes under a folder named from a fixed prefix plus the
                // current date and time, with colons turned into underscores because Windows
                // forbids them in folder names. The time is read per PST, so PSTs converted in
                // different seconds land in different top folders.
                string destPath = "MelbeVex PDF_" + System.DateTime.Now;
                destPath = destPath.Replace(":", "_");

                // The PST's file name, without its folder and without the four characters from its
                // last dot, becomes its subfolder: a path ending in \archive.pst gives archive.
                string dest = pstPath.Substring((pstPath.LastIndexOf("\\") + 1));
                dest = dest.Remove(dest.LastIndexOf("."), 4);
                // CreateDirectory makes the whole chain selectedPath\stamp\name in one call.
                Directory.CreateDirectory(selectedPath + @"\" + destPath + @"\" + dest);
                // WalkAllFolders and the attachment helpers read global_var.destPath, so it must
                // be switched to this PST's folder before the walk starts.
                global_var.destPath = selectedPath + @"\" + destPath + @"\" + dest;
                global_var.currentFile = pstPath;
                PersonalStorage pst = PersonalStorage.FromFile(pstPath);
                WalkAllFolders(pst, pst.RootFolder);
                pst.Dispose();
            }
            // mailCount is set to the total just before the result box is shown and reset to 0
            // right after it closes.
            global_var.mailCount = global_var.totalMails;
            if (global_var.failedMails > 0)
                MessageBox.Show("Conversion Done, but " + global_var.failedMails + " mail(s) or their attachments could not be saved!" + Environment.NewLine + "Your other Output files are saved in your selected location", "MelbeVex PST to PDF Converter", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else
                MessageBox.Show("Conversion Done Successfully!" + Environment.NewLine + "Your Output files are saved in your selected location", "MelbeVex PST to PDF Converter", MessageBoxButtons.OK, MessageBoxIcon.Information);
            global_var.mailCount = 0;
            global_var.currentFile = "";
            global_var.pstPaths.Clear();
        }
        /// <summary>
        /// Converts the messages of one folder and then recurses into every child folder, whatever
        /// the filter decided for the parent. global_var.folderType picks which folders are
        /// converted: All takes every folder, ExDeleted every folder except one named Deleted Items
        /// in any letter case, and Deleted only that folder. Output goes to destPath\DisplayName
        /// with no nesting, so child folders sit beside their parents and two folders with the same
        /// display name share one directory.
        /// </summary>
        public static void WalkAllFolders(PersonalStorage pst, FolderInfo Folder)
        {
            string folderRootPath = null;
            string html;
            string savePath;
            if (global_var.folderType == "All")
            {
                // Each converted folder gets a directory of per-message PDFs. In merged mode this
                // directory is only a staging area and is deleted once MergedPdf has joined its
                // files.
                System.IO.Directory.CreateDirectory(global_var.destPath + @"\" + Folder.DisplayName);
                folderRootPath = global_var.destPath + @"\" + Folder.DisplayName;
                MessageInfoCollection messageInfoCollection = Folder.GetContents(true);
                foreach (MessageInfo messageInfo in messageInfoCollection)
                {
                    MapiMessage msg = pst.ExtractMessage(messageInfo);
                    // FreeName looks for an existing PDF in folderRootPath, so messages whose
                    // cleaned subjects match are numbered: a second "re q3plan" becomes "re q3plan
                    // (2)". The same name is used for the temp HTML file.
                    string c_msg = FreeName(folderRootPath + @"\", msg.Subject.clean(), ".pdf");
                    // An Aspose MailMessage is rebuilt from the MAPI message's HTML body, subject,
                    // sender, recipient and delivery time, because that type is what gets saved as
                    // HTML below.
                    MailMessage mail = new MailMessage();

                    mail.IsBodyHtml = true;
                    mail.HtmlBody = msg.BodyHtml;
                    mail.Subject = msg.Subject;
                    // Sender and recipient are first set from raw strings. If either throws, the
                    // recipient is retried as an explicit MailAddress, and if that also fails the
                    // message is converted without a recipient. A From value set before the
                    // failure stays in place.
                    try
                    {
                        mail.From = msg.SenderEmailAddress;
                        mail.To.Add(msg.DisplayTo);
                    }
                    catch
                    {
                        try
                        {
                            mail.To.Add(new MailAddress(msg.DisplayTo));
                        }
                        catch
                        {
                        }
                    }
                    mail.Date = msg.DeliveryTime;
                    HtmlSaveOptions htmloption = SaveOptions.DefaultHtml;
                    // WriteHeader makes the saved HTML carry the message header fields above the
                    // body, so they appear in the PDF.
                    htmloption.HtmlFormatOptions = HtmlFormatOptions.WriteHeader;
                    // The HTML goes through a temp file so NReco gets a complete page to render.
                    // Exceptions from saving, reading or rendering are outside the try below, so
                    // they leave WalkAllFolders instead of being counted in failedMails.
                    mail.Save(tmpPath + c_msg + ".html", htmloption);
                    html = File.ReadAllText(tmpPath + c_msg + ".html");
                    var htmlToPdf = new HtmlToPdfConverter();
                    var pdfBytes = htmlToPdf.GeneratePdf(html);
                    // Anything thrown from writing the PDF onwards, including any attachment step,
                    // adds one to failedMails and skips that message's remaining attachments. The
                    // loop then continues with the next message.
                    try
                    {
                        File.WriteAllBytes(folderRootPath + @"\" + c_msg + ".pdf", pdfBytes);
                        // savePath is the message PDF without its extension; AddAttachment appends
                        // .pdf to find and rewrite it.
                        savePath = folderRootPath + @"\" + c_msg;
                        MapiAttachmentCollection mapi = pst.ExtractAttachments(messageInfo);
                        if (mapi.Count != 0)
                        {
                            foreach (MapiAttachment attachment in mapi)
                            {
                                // Attachments without a long file name are skipped. So is any
                                // attachment whose name contains .msg anywhere, so both mail.msg
                                // and notes.msg.txt are left out.
                                if (!string.IsNullOrEmpty(attachment.LongFileName))
                                {
                                    if (attachment.LongFileName.Contains(".msg"))
                                    {
                                        continue;
                                    }
                                    else
                                    {
                                        // There are three placements. With embedding off, files go
                                        // to destPath\Attachments. With embedding and merging,
                                        // they are staged in that same folder and later embedded
                                        // by MergedAttachment. With embedding but no merge, each
                                        // one is saved to tmpPath, embedded into the message PDF
                                        // by AddAttachment and removed.
                                        if (global_var.embedAttachment == false)
                                        {
                                            System.IO.Directory.CreateDirectory(global_var.destPath + @"\Attachments");
                                            attachment.Save(global_var.destPath + @"\Attachments\" + AttachmentFileName(attachment));
                                        }
                                        else if (global_var.embedAttachment == true)
                                        {
                                            if (global_var.mergedPdf == true)
                                            {
                                                System.IO.Directory.CreateDirectory(global_var.destPath + @"\Attachments");
                                                attachment.Save(global_var.destPath + @"\Attachments\" + AttachmentFileName(attachment));
                                            }
                                            else if (global_var.mergedPdf == false)
                                            {
                                                // AttachmentFileName is called three times here and
                                                // returns the same name each time, because the file
                                                // is written to tmpPath, which FreeName does not
                                                // look at. AddAttachment already deletes the temp
                                                // file, and File.Delete does not throw for a missing
                                                // file, so the delete after it finds nothing to
                                                // remove.
                                                attachment.Save(tmpPath + AttachmentFileName(attachment));
                                                AddAttachment(savePath, tmpPath + AttachmentFileName(attachment));
                                                File.Delete(tmpPath + AttachmentFileName(attachment));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                        global_var.failedMails++;
                    }
                    // The temp HTML is deleted even when the PDF step failed, and mailCount also
                    // counts failed messages, so progress tracks every message processed.
                    File.Delete(tmpPath + c_msg + ".html");
                    global_var.mailCount++;
                }
                // In merged mode the folder's per-message PDFs are joined into
                // destPath\DisplayName.pdf and the staging directory is deleted. If embedding is
                // on, the staged attachments are embedded into that merged file and the
                // Attachments folder is deleted, so the next folder starts with an empty one.
                if (global_var.mergedPdf == true)
                {
                    Conversion.MergedPdf(folderRootPath, Folder.DisplayName);
                    System.IO.Directory.Delete(folderRootPath, true);
                    if (Directory.Exists(global_var.destPath + @"\Attachments"))
                    {
                        if (global_var.embedAttachment == true)
                        {
                            Conversion.MergedAttachment(global_var.destPath + "\\" + Folder.DisplayName, global_var.destPath + @"\" + "Attachments");
                            System.IO.Directory.Delete(global_var.destPath + @"\Attachments", true);
                        }
                    }
                }
            }
            else if (global_var.folderType == "ExDeleted")
            {
                // The same per-message steps as the All branch, applied only when the folder is
                // not named Deleted Items; ToUpper makes the comparison ignore letter case.
                if (Folder.DisplayName.ToUpper() != "DELETED ITEMS")
                {
                    System.IO.Directory.CreateDirectory(global_var.destPath + @"\" + Folder.DisplayName);
                    folderRootPath = global_var.destPath + @"\" + Folder.DisplayName;
                    MessageInfoCollection messageInfoCollection = Folder.GetContents(true);
                    foreach (MessageInfo messageInfo in messageInfoCollection)
                    {
                        MapiMessage msg = pst.ExtractMessage(messageInfo);
                        string c_msg = FreeName(folderRootPath + @"\", msg.Subject.clean(), ".pdf");
                        MailMessage mail = new MailMessage();

                        mail.IsBodyHtml = true;
                        mail.HtmlBody = msg.BodyHtml;
                        mail.Subject = msg.Subject;
                        try
                        {
                            mail.From = msg.SenderEmailAddress;
                            mail.To.Add(msg.DisplayTo);
                        }
                        catch
                        {
                            try
                            {
                                mail.To.Add(new MailAddress(msg.DisplayTo));
                            }
                            catch
                            {
                            }
                        }
                        mail.Date = msg.DeliveryTime;
                        HtmlSaveOptions htmloption = SaveOptions.DefaultHtml;
                        htmloption.HtmlFormatOptions = HtmlFormatOptions.WriteHeader;
                        mail.Save(tmpPath + c_msg + ".html", htmloption);
                        html = File.ReadAllText(tmpPath + c_msg + ".html");
                        var htmlToPdf = new HtmlToPdfConverter();
                        var pdfBytes = htmlToPdf.GeneratePdf(html);
                        try
                        {
                            File.WriteAllBytes(folderRootPath + @"\" + c_msg + ".pdf", pdfBytes);
                            savePath = folderRootPath + @"\" + c_msg;
                            MapiAttachmentCollection mapi = pst.ExtractAttachments(messageInfo);
                            if (mapi.Count != 0)
                            {
                                foreach (MapiAttachment attachment in mapi)
                                {
                                    if (!string.IsNullOrEmpty(attachment.LongFileName))
                                    {
                                        if (attachment.LongFileName.Contains(".msg"))
                                        {
                                            continue;
                                        }
                                        else
                                        {
                                            if (global_var.embedAttachment == false)
                                            {
                                                System.IO.Directory.CreateDirectory(global_var.destPath + @"\Attachments");
                                                attachment.Save(global_var.destPath + @"\Attachments\" + AttachmentFileName(attachment));
                                            }
                                            else if (global_var.embedAttachment == true)
                                            {
                                                if (global_var.mergedPdf == true)
                                                {
                                                    System.IO.Directory.CreateDirectory(global_var.destPath + @"\Attachments");
                                                    attachment.Save(global_var.destPath + @"\Attachments\" + AttachmentFileName(attachment));
                                                }
                                                else if (global_var.mergedPdf == false)
                                                {
                                                    attachment.Save(tmpPath + AttachmentFileName(attachment));
                                                    AddAttachment(savePath, tmpPath + AttachmentFileName(attachment));
                                                    File.Delete(tmpPath + AttachmentFileName(attachment));
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch
                        {
                            global_var.failedMails++;
                        }
                        File.Delete(tmpPath + c_msg + ".html");
                        global_var.mailCount++;
                    }
                    if (global_var.mergedPdf == true)
                    {
                        Conversion.MergedPdf(folderRootPath, Folder.DisplayName);
                        System.IO.Directory.Delete(folderRootPath, true);
                        if (Directory.Exists(global_var.destPath + @"\Attachments"))
                        {
                            if (global_var.embedAttachment == true)
                            {
                                Conversion.MergedAttachment(global_var.destPath + "\\" + Folder.DisplayName, global_var.destPath + @"\" + "Attachments");
                                System.IO.Directory.Delete(global_var.destPath + @"\Attachments", true);
                            }
                        }
                    }
                }
            }
            else if (global_var.folderType == "Deleted")
            {
                // The same steps again, limited to the folder named Deleted Items in any letter
                // case. Its subfolders are still walked below but are converted only if they carry
                // that same name.
                if (Folder.DisplayName.ToUpper() == "DELETED ITEMS")
                {
                    System.IO.Directory.CreateDirectory(global_var.destPath + @"\" + Folder.DisplayName);
                    folderRootPath = global_var.destPath + @"\" + Folder.DisplayName;
                    MessageInfoCollection messageInfoCollection = Folder.GetContents(true);
                    foreach (MessageInfo messageInfo in messageInfoCollection)
                    {
                        MapiMessage msg = pst.ExtractMessage(messageInfo);
                        string c_msg = FreeName(folderRootPath + @"\", msg.Subject.clean(), ".pdf");
                        MailMessage mail = new MailMessage();

                        mail.IsBodyHtml = true;
                        mail.HtmlBody = msg.BodyHtml;
                        mail.Subject = msg.Subject;
                        try
                        {
                            mail.From = msg.SenderEmailAddress;
                            mail.To.Add(msg.DisplayTo);
                        }
                        catch
                        {
                            try
                            {
                                mail.To.Add(new MailAddress(msg.DisplayTo));
                            }
                            catch
                            {
                            }
                        }
                        mail.Date = msg.DeliveryTime;
                        HtmlSaveOptions htmloption = SaveOptions.DefaultHtml;
                        htmloption.HtmlFormatOptions = HtmlFormatOptions.WriteHeader;
                        mail.Save(tmpPath + c_msg + ".html", htmloption);
                        html = File.ReadAllText(tmpPath + c_msg + ".html");
                        var htmlToPdf = new HtmlToPdfConverter();
                        var pdfBytes = htmlToPdf.GeneratePdf(html);
                        try
                        {
                            File.WriteAllBytes(folderRootPath + @"\" + c_msg + ".pdf", pdfBytes);
                            savePath = folderRootPath + @"\" + c_msg;
                            MapiAttachmentCollection mapi = pst.ExtractAttachments(messageInfo);
                            if (mapi.Count != 0)
                            {
                                foreach (MapiAttachment attachment in mapi)
                                {
                                    if (!string.IsNullOrEmpty(attachment.LongFileName))
                                    {
                                        if (attachment.LongFileName.Contains(".msg"))
                                        {
                                            continue;
                                        }
                                        else
                                        {
                                            if (global_var.embedAttachment == false)
                                            {
                                                System.IO.Directory.CreateDirectory(global_var.destPath + @"\Attachments");
                                                attachment.Save(global_var.destPath + @"\Attachments\" + AttachmentFileName(attachment));
                                            }
                                            else if (global_var.embedAttachment == true)
                                            {
                                                if (global_var.mergedPdf == true)
                                                {
                                                    System.IO.Directory.CreateDirectory(global_var.destPath + @"\Attachments");
                                                    attachment.Save(global_var.destPath + @"\Attachments\" + AttachmentFileName(attachment));
                                                }
                                                else if (global_var.mergedPdf == false)
                                                {
                                                    attachment.Save(tmpPath + AttachmentFileName(attachment));
                                                    AddAttachment(savePath, tmpPath + AttachmentFileName(attachment));
                                                    File.Delete(tmpPath + AttachmentFileName(attachment));
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch
                        {
                            global_var.failedMails++;
                        }
                        File.Delete(tmpPath + c_msg + ".html");
                        global_var.mailCount++;
                    }
                    if (global_var.mergedPdf == true)
                    {
                        Conversion.MergedPdf(folderRootPath, Folder.DisplayName);
                        System.IO.Directory.Delete(folderRootPath, true);
                        if (Directory.Exists(global_var.destPath + @"\Attachments"))
                        {
                            if (global_var.embedAttachment == true)
                            {
                                Conversion.MergedAttachment(global_var.destPath + "\\" + Folder.DisplayName, global_var.destPath + @"\" + "Attachments");
                                System.IO.Directory.Delete(global_var.destPath + @"\Attachments", true);
                            }
                        }
                    }
                }
            }
            // Recursion happens for every folder, converted or not, so under Deleted the walk
            // still visits the whole tree to find matching folders.
            FolderInfoCollection childFolderCollection = Folder.GetSubFolders(FolderKind.Any);
            foreach (FolderInfo childFolder in childFolderCollection)
            {
                WalkAllFolders(pst, childFolder);
            }
        }
        /// <summary>
        /// Concatenates every PDF in folderPath into destPath\folderName.pdf, using PdfCopy so
        /// pages are copied unchanged. It returns without creating a file when the folder holds no
        /// PDFs. If a page copy fails, the open reader is closed and the exception is rethrown; the
        /// output stream is closed in every case.
        /// </summary>
        public static void MergedPdf(string folderPath, string folderName)
        {
            // Descending creation time puts the message processed last at the front of the merged
            // PDF.
            var childFiles = Directory.GetFiles(folderPath, "*.pdf").OrderByDescending(d => new FileInfo(d).CreationTime);
            if (childFiles.Count() == 0) return;
            iTextSharp.text.Document document = new iTextSharp.text.Document();
            FileStream output = new FileStream(global_var.destPath + @"\" + folderName + ".pdf", FileMode.Create);
            PdfCopy pdf = new PdfCopy(document, output);
            if (pdf == null)
            {
                return;
            }
            PdfReader reader = null;
            try
            {
                document.Open();
                foreach (string filePath in childFiles)
                {
                    reader = new PdfReader(filePath);
                    // Named destinations are turned into explicit ones before import, so links in
                    // the copied pages point at pages rather than at names the new file does not
                    // define.
                    reader.ConsolidateNamedDestinations();
                    // iTextSharp numbers pages from 1, hence the loop bounds.
                    for (int i = 1; i <= reader.NumberOfPages; i++)
                    {
                        PdfImportedPage page = pdf.GetImportedPage(reader, i);
                        pdf.AddPage(page);
                    }
                    reader.Close();
                }
                // pdf is closed before document; the finally block then closes the FileStream even
                // when copying failed.
                pdf.Close();
                document.Close();
            }
            catch
            {
                if (reader != null) reader.Close();
                throw;
            }
            finally
            {
                output.Close();
            }
        }
        /// <summary>
        /// Embeds one file into savePath.pdf and stamps a note on its first page. It reads from a
        /// copy in tmpPath because the original is overwritten at the end, rebuilds every page in a
        /// new document held in memory, attaches the file, writes the bytes back over savePath.pdf
        /// and deletes file_name.
        /// </summary>
        public static void AddAttachment(string savePath, string file_name)
        {

            // A leftover working copy from an earlier call is removed first, because File.Copy
            // does not overwrite an existing file.
            if (File.Exists(tmpPath + @"attachment.pdf")) File.Delete(tmpPath + @"attachment.pdf");
            File.Copy(savePath + ".pdf", tmpPath + @"attachment.pdf");
            PdfReader reader = new PdfReader(tmpPath + @"attachment.pdf");

            iTextSharp.text.Document document = new iTextSharp.text.Document();
            MemoryStream ms = new MemoryStream();
            PdfWriter writer = PdfWriter.GetInstance(document, ms);
            document.Open();
            document.AddDocListener(writer);


            for (var i = 1; i <= reader.NumberOfPages; i++)
            {
                // Each output page takes the size of its source page before NewPage, so documents
                // with mixed page sizes keep them.
                document.SetPageSize(reader.GetPageSize(i));
                document.NewPage();
                PdfContentByte cb = writer.DirectContent;
                // Only the first page gets the note, drawn in 9-point Helvetica and centred at a
                // fixed position. Helvetica is a standard PDF font, so it is not embedded.
                if (i == 1)
                {
                    BaseFont bf = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1252,
                    BaseFont.NOT_EMBEDDED);
                    cb.SetFontAndSize(bf, 9);
                    cb.BeginText();
                    var text = "This pdf contains attachments - visit attachment tab!";
                    cb.ShowTextAligned(PdfContentByte.ALIGN_CENTER, text, 135f, 761f, 0);
                    cb.EndText();
                }
                PdfImportedPage import = writer.GetImportedPage(reader, i);
                var rotation = reader.GetPageRotation(i);
                // For pages rotated by 90 or 270 the matrix (0, -1, 1, 0, 0, h) maps a point (x,
                // y) to (y, h - x), a quarter turn lifted by h, the rotated page height, so the
                // page stays on the sheet. Other rotations use the identity matrix.
                if (rotation == 90 || rotation == 270)
                    cb.AddTemplate(import, 0, -1f, 1f, 0, 0, reader.GetPageSizeWithRotation(i).Height);
                else
                    cb.AddTemplate(import, 1f, 0, 0, 1f, 0, 0);

            }
            // FileEmbedded gets no bytes, so it reads the file from file_name, and that same path
            // becomes the attachment's display name.
            PdfFileSpecification fs = PdfFileSpecification.FileEmbedded(writer, file_name, file_name, null);
            writer.AddFileAttachment(fs);
            
            // document.Close completes the PDF inside ms, which is only then copied over
            // savePath.pdf.
            document.Close();
            reader.Dispose();
            File.WriteAllBytes(savePath + ".pdf", ms.ToArray());
            ms.Close();
            File.Delete(file_name);
        }

        /// <summary>
        /// Embeds every file in attachmentsPath into savePath.pdf, the merged folder PDF. It works
        /// like AddAttachment but adds no first-page note and does not delete the source files; the
        /// caller removes the Attachments directory afterwards.
        /// </summary>
        public static void MergedAttachment(string savePath, string attachmentsPath)
        {
            if (File.Exists(tmpPath + @"attachment.pdf")) File.Delete(tmpPath + @"attachment.pdf");
            File.Copy(savePath + ".pdf", tmpPath + @"attachment.pdf");
            PdfReader reader = new PdfReader(tmpPath + @"attachment.pdf");

            iTextSharp.text.Document document = new iTextSharp.text.Document();
            MemoryStream ms = new MemoryStream();
            PdfWriter writer = PdfWriter.GetInstance(document, ms);
            document.Open();
            document.AddDocListener(writer);

            // Files are attached before the pages are copied, and each file's full path is used
            // both to read it and as its displayed name.
            string[] attachmentFiles = Directory.GetFiles(attachmentsPath);
            foreach (var file in attachmentFiles)
            {
                PdfFileSpecification fs = PdfFileSpecification.FileEmbedded(writer, file, file, null);
                writer.AddFileAttachment(fs);
            }

            // The page loop matches AddAttachment's: each page copies its source size, and pages
            // rotated by 90 or 270 get the quarter-turn matrix.
            for (var i = 1; i <= reader.NumberOfPages; i++)
            {
                document.SetPageSize(reader.GetPageSize(i));
                document.NewPage();

                PdfContentByte cb = writer.DirectContent;
                PdfImportedPage import = writer.GetImportedPage(reader, i);
                var rotation = reader.GetPageRotation(i);
                if (rotation == 90 || rotation == 270)
                    cb.AddTemplate(import, 0, -1f, 1f, 0, 0, reader.GetPageSizeWithRotation(i).Height);
                else
                    cb.AddTemplate(import, 1f, 0, 0, 1f, 0, 0);

            }
            document.Close();
            reader.Dispose();
            File.WriteAllBytes(savePath + ".pdf", ms.ToArray());
            ms.Close();
        }
        /// <summary>
        /// Builds a name for an attachment that is free in destPath\Attachments. Colons are removed
        /// and any folder part is dropped, then FreeName numbers the base name: notes.txt becomes
        /// notes (2).txt when notes.txt already exists there.
        /// </summary>
        private static string AttachmentFileName(MapiAttachment attachment)
        {
            string file = Path.GetFileName(attachment.LongFileName.Replace(":", ""));
            return FreeName(global_var.destPath + @"\Attachments\", Path.GetFileNameWithoutExtension(file), Path.GetExtension(file)) + Path.GetExtension(file);
        }
        // name, or "name (2)", "name (3)"...: the first that is no file in folder with that extension.
        private static string FreeName(string folder, string name, string extension)
        {
            // Each candidate is built from the original name, so numbers never stack as in name
            // (2) (3).
            string free = name;
            for (int n = 2; File.Exists(folder + free + extension); n++) free = name + " (" + n + ")";
            return free;
        }
        /// <summary>
        /// Adds the message count of every folder in the collection, and recursively of its
        /// subfolders, to totalMails, using the same folder filter as WalkAllFolders. Any
        /// folderType other than All and ExDeleted is treated like Deleted here.
        /// </summary>
        public static void MailCount(Aspose.Email.Storage.Pst.FolderInfoCollection folderInfoCollection)
        {
            foreach (FolderInfo folderInfo in folderInfoCollection)
            {
                if (global_var.folderType == "All")
                {
                    global_var.totalMails = global_var.totalMails + folderInfo.EnumerateMapiMessages().Count();
                }
                else if (global_var.folderType == "ExDeleted")
                {
                    if (folderInfo.DisplayName.ToUpper() != "DELETED ITEMS")
                    {
                        global_var.totalMails = global_var.totalMails + folderInfo.EnumerateMapiMessages().Count();
                    }
                }
                else
                {
                    if (folderInfo.DisplayName.ToUpper() == "DELETED ITEMS")
                    {
                        global_var.totalMails = global_var.totalMails + folderInfo.EnumerateMapiMessages().Count();
                    }
                }
                // Subfolders are counted whether or not their parent matched the filter;
                // HasSubFolders avoids asking leaf folders for children.
                if (folderInfo.HasSubFolders)
                {
                    FolderInfoCollection subFolders = folderInfo.GetSubFolders(FolderKind.Any);
                    MailCount(subFolders);
                }
            }
        }
    }
    /// <summary>
    /// Holds the string extension used to turn message subjects into file names.
    /// </summary>
    public static class StringExtention
    {
        /// <summary>
        /// Keeps only ASCII letters, digits, dot, underscore, space and hyphen, then lower-cases
        /// the result: "Re: Q3/Plan!" gives "re q3plan". Letters outside A to Z, such as accented
        /// ones, are dropped, not replaced.
        /// </summary>
        public static string clean(this string s)
        {
            var sb = new System.Text.StringBuilder();

            foreach (char c in s)
            {
                if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || c == '.' || c == '_' || c == ' ' || c == '-')
                {
                    sb.Append(c);
                }
            }
            return sb.ToString().ToLower();
        }
    }
}
