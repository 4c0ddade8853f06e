// Stands in for the phone's message store and its message provisioning, over DEVICE/messages.xml.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Windows.ApplicationModel.Chat;
using Windows.Storage;
using Windows.Storage.Streams;
using WindowsPhone;

namespace Windows.ApplicationModel.Chat
{
    public static class ChatMessageManager
    {
        /// <summary>
        /// Hands back an already completed Task with a new store over DEVICE/messages.xml, where
        /// WinRT's RequestStoreAsync returns an IAsyncOperation.
        /// </summary>
        public static Task<ChatMessageStore> RequestStoreAsync() => Task.FromResult(new ChatMessageStore());
    }

    public sealed class ChatMessageStore
    {
        internal ChatMessageStore()
        {
        }

        public ChatMessageReader GetMessageReader() => new ChatMessageReader(Messages.Read());
    }

    /// <summary>Gives the messages a batch at a time, then an empty batch.</summary>
    public sealed class ChatMessageReader
    {
        const int BatchSize = 100;
        readonly List<ChatMessage> messages;
        int position;

        internal ChatMessageReader(List<ChatMessage> messages)
        {
            this.messages = messages;
        }

        public Task<IReadOnlyList<ChatMessage>> ReadBatchAsync()
        {
            var batch = messages.Skip(position).Take(BatchSize).ToList();
            position += batch.Count;
            return Task.FromResult<IReadOnlyList<ChatMessage>>(batch);
        }
    }

    /// <summary>
    /// Keeps only these eight properties; the WinRT ChatMessage has many more, such as Status and
    /// MessageKind, which are absent in this stub.
    /// </summary>
    public sealed class ChatMessage
    {
        public bool IsIncoming { get; set; }
        public bool IsRead { get; set; }
        public string From { get; set; }
        public IList<string> Recipients { get; } = new List<string>();
        public DateTimeOffset LocalTimestamp { get; set; }
        public string Body { get; set; }
        public string Subject { get; set; }
        public IList<ChatMessageAttachment> Attachments { get; } = new List<ChatMessageAttachment>();
    }

    public sealed class ChatMessageAttachment
    {
        public ChatMessageAttachment(string mimeType, IRandomAccessStreamReference dataStreamReference)
        {
            MimeType = mimeType;
            DataStreamReference = dataStreamReference;
        }

        public string MimeType { get; set; }
        public IRandomAccessStreamReference DataStreamReference { get; set; }
    }
}

namespace Windows.Phone.PersonalInformation.Provisioning
{
    public static class MessagePartnerProvisioningManager
    {
        public static Task ImportSmsToSystemAsync(bool incoming, bool read, string body, string sender,
            IReadOnlyList<string> recipients, DateTimeOffset deliveryTime)
        {
            // The message is appended to messages.xml before the call returns, and a completed
            // Task comes back, while the phone's ImportSmsToSystemAsync returns an IAsyncAction.
            Messages.Append(Messages.Write(incoming, read, sender, recipients, deliveryTime, body, null));
            return Task.CompletedTask;
        }

        /// <summary>Each attachment's "Content" file is copied into the device folder, under a free name.</summary>
        public static Task ImportMmsToSystemAsync(bool incoming, bool read, string subject, string sender,
            IReadOnlyList<string> recipients, DateTimeOffset deliveryTime, IReadOnlyList<IReadOnlyDictionary<string, object>> attachments)
        {
            XElement message = Messages.Write(incoming, read, sender, recipients, deliveryTime, null, subject);
            foreach (var attachment in attachments)
            {
                string name = (string)attachment["FileName"];
                string file = name;
                for (int copy = 1; File.Exists(Path.Combine(Device.Folder, file)); copy++)
                    file = Path.GetFileNameWithoutExtension(name) + "-" + copy + Path.GetExtension(name);
                File.Copy(Device.FromPhonePath(((Uri)attachment["Content"]).OriginalString), Path.Combine(Device.Folder, file));
                message.Add(new XElement("attachment", new XAttribute("type", attachment["MimeType"]), new XAttribute("file", file)));
            }
            Messages.Append(message);
            return Task.CompletedTask;
        }
    }
}

namespace WindowsPhone
{
    /// <summary>DEVICE/messages.xml: a message with an attachment is an MMS.</summary>
    static class Messages
    {
        static string FilePath => Path.Combine(Device.Folder, "messages.xml");

        public static List<ChatMessage> Read()
        {
            if (!File.Exists(FilePath))
                return new List<ChatMessage>();
            return XDocument.Load(FilePath).Root.Elements("message").Select(element =>
            {
                var message = new ChatMessage
                {
                    IsIncoming = (bool?)element.Attribute("incoming") ?? false,
                    IsRead = (bool?)element.Attribute("read") ?? false,
                    From = (string)element.Attribute("from") ?? string.Empty,
                    LocalTimestamp = (DateTimeOffset?)element.Attribute("time") ?? DateTimeOffset.MinValue,
                    Body = (string)element.Element("body") ?? string.Empty,
                    Subject = (string)element.Element("subject") ?? string.Empty,
                };
                foreach (var to in element.Elements("to"))
                    message.Recipients.Add(to.Value);
                foreach (var attachment in element.Elements("attachment"))
                {
                    var file = new StorageFile(Path.Combine(Device.Folder, (string)attachment.Attribute("file")));
                    message.Attachments.Add(new ChatMessageAttachment((string)attachment.Attribute("type"), RandomAccessStreamReference.CreateFromFile(file)));
                }
                return message;
            }).ToList();
        }

        public static XElement Write(bool incoming, bool read, string sender, IReadOnlyList<string> recipients,
            DateTimeOffset time, string body, string subject)
        {
            var message = new XElement("message", new XAttribute("incoming", incoming), new XAttribute("read", read));
            if (!string.IsNullOrEmpty(sender))
                message.Add(new XAttribute("from", sender));
            message.Add(new XAttribute("time", time));
            foreach (string to in recipients ?? new string[0])
                message.Add(new XElement("to", to));
            if (body != null)
                message.Add(new XElement("body", body));
            if (subject != null)
                message.Add(new XElement("subject", subject));
            return message;
        }

        public static void Append(XElement message)
        {
            XDocument document = File.Exists(FilePath) ? XDocument.Load(FilePath) : new XDocument(new XElement("messages"));
            document.Root.Add(message);
            document.Save(FilePath);
        }
    }
}
