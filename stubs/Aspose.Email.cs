// Stand-in for Aspose.Email, with only the members that the converter calls. It reads a plain XML
// mailbox file in place of the PST format (see stubs/sample.pst and README.md) and refuses every licence.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Aspose.Email.Mapi;

namespace Aspose.Email
{
    public class License
    {
        public void SetLicense(string licenseName)
        {
            // Throws for every name, where Aspose.Email loads the named licence file or resource
            // and throws only when it cannot be found or is not valid.
            throw new InvalidOperationException("The licence '" + licenseName + "' is refused: this stand-in grants no licence.");
        }
    }

    public class MailAddress
    {
        private readonly System.Net.Mail.MailAddress address;

        public MailAddress(string address)
        {
            this.address = new System.Net.Mail.MailAddress(address);
        }

        public static implicit operator MailAddress(string address)
        {
            return new MailAddress(address);
        }

        public override string ToString()
        {
            return address.ToString();
        }
    }

    public class MailAddressCollection : List<MailAddress>
    {
        public void Add(string addresses)
        {
            foreach (string address in addresses.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                Add(new MailAddress(address.Trim()));
        }
    }

    [Flags]
    public enum HtmlFormatOptions
    {
        WriteHeader = 1
    }

    public class SaveOptions
    {
        public static HtmlSaveOptions DefaultHtml
        {
            get { return new HtmlSaveOptions(); }
        }
    }

    public class HtmlSaveOptions : SaveOptions
    {
        public HtmlFormatOptions HtmlFormatOptions { get; set; }
    }

    public class MailMessage
    {
        public bool IsBodyHtml { get; set; }
        public string HtmlBody { get; set; }
        public string Subject { get; set; }
        public MailAddress From { get; set; }
        public MailAddressCollection To { get; } = new MailAddressCollection();
        public DateTime Date { get; set; }

        public void Save(string path, HtmlSaveOptions options)
        {
            var html = new StringBuilder("<html><head><meta charset=\"utf-8\"></head><body>");
            if ((options.HtmlFormatOptions & HtmlFormatOptions.WriteHeader) != 0)
            {
                html.Append("<div>From: ").Append(WebUtility.HtmlEncode(Convert.ToString(From))).Append("</div>");
                html.Append("<div>To: ").Append(WebUtility.HtmlEncode(string.Join("; ", To))).Append("</div>");
                html.Append("<div>Subject: ").Append(WebUtility.HtmlEncode(Subject)).Append("</div>");
                html.Append("<div>Date: ").Append(WebUtility.HtmlEncode(Date.ToString())).Append("</div><hr>");
            }
            html.Append(HtmlBody).Append("</body></html>");
            File.WriteAllText(path, html.ToString(), Encoding.UTF8);
        }
    }
}

namespace Aspose.Email.Mapi
{
    public class MapiMessage
    {
        public string Subject { get; set; }
        public string BodyHtml { get; set; }
        public string SenderEmailAddress { get; set; }
        public string DisplayTo { get; set; }
        public DateTime DeliveryTime { get; set; }
    }

    public class MapiAttachment
    {
        private readonly byte[] data;

        public MapiAttachment(string longFileName, byte[] data)
        {
            LongFileName = longFileName;
            this.data = data;
        }

        public string LongFileName { get; }

        public void Save(string path)
        {
            File.WriteAllBytes(path, data);
        }
    }

    public class MapiAttachmentCollection : List<MapiAttachment>
    {
    }
}

namespace Aspose.Email.Storage.Pst
{
    // The mailbox file: <folder name="..."> elements nest; a <message subject from to date> holds
    // a <body> with its HTML and <attachment name="..."> elements with their bytes in base64.
    public class PersonalStorage : IDisposable
    {
        public FolderInfo RootFolder { get; private set; }

        public static PersonalStorage FromFile(string path)
        {
            return new PersonalStorage { RootFolder = new FolderInfo(XDocument.Load(path).Root) };
        }

        public MapiMessage ExtractMessage(MessageInfo messageInfo)
        {
            return ReadMessage(messageInfo.Element);
        }

        internal static MapiMessage ReadMessage(XElement message)
        {
            return new MapiMessage
            {
                Subject = (string)message.Attribute("subject") ?? "",
                BodyHtml = (string)message.Element("body"),
                SenderEmailAddress = (string)message.Attribute("from"),
                DisplayTo = (string)message.Attribute("to"),
                DeliveryTime = (DateTime?)message.Attribute("date") ?? DateTime.MinValue
            };
        }

        public MapiAttachmentCollection ExtractAttachments(MessageInfo messageInfo)
        {
            var attachments = new MapiAttachmentCollection();
            foreach (XElement attachment in messageInfo.Element.Elements("attachment"))
                attachments.Add(new MapiAttachment((string)attachment.Attribute("name"), Convert.FromBase64String(attachment.Value)));
            return attachments;
        }

        public void Dispose()
        {
            // The whole file is read by FromFile: nothing stays open.
        }
    }

    public enum FolderKind
    {
        Any
    }

    public class FolderInfo
    {
        private readonly XElement element;

        internal FolderInfo(XElement element)
        {
            this.element = element;
        }

        public string DisplayName
        {
            get { return (string)element.Attribute("name"); }
        }

        public bool HasSubFolders
        {
            get { return element.Elements("folder").Any(); }
        }

        public FolderInfoCollection GetSubFolders()
        {
            return GetSubFolders(FolderKind.Any);
        }

        public FolderInfoCollection GetSubFolders(FolderKind kind)
        {
            var folders = new FolderInfoCollection();
            folders.AddRange(element.Elements("folder").Select(e => new FolderInfo(e)));
            return folders;
        }

        // The flag is not used here: the folder's own messages are given.
        public MessageInfoCollection GetContents(bool flag)
        {
            var messages = new MessageInfoCollection();
            messages.AddRange(element.Elements("message").Select(e => new MessageInfo(e)));
            return messages;
        }

        public IEnumerable<MapiMessage> EnumerateMapiMessages()
        {
            return element.Elements("message").Select(PersonalStorage.ReadMessage);
        }
    }

    public class FolderInfoCollection : List<FolderInfo>
    {
    }

    public class MessageInfo
    {
        internal MessageInfo(XElement element)
        {
            Element = element;
        }

        internal XElement Element { get; }
    }

    public class MessageInfoCollection : List<MessageInfo>
    {
    }
}
