/*
 * Plain data holders for a message and its attachments. The Message constructor starts both lists
 * empty, so callers can add recipients and attachments without null checks. An attachment keeps
 * its content as base64 text next to its content type, and both default to empty strings.
 */
using System;
using System.Collections.Generic;

namespace OEMSDBackupRestore
{
    public class Message
    {
        public Message()
        {
            Recepients = new List<String>();
            Attachments = new List<MessageAttachment>();
        }

        public List<String> Recepients
        { get; set; }

        public String Body
        { get; set; }

        public Boolean IsIncoming
        { get; set; }

        public Boolean IsRead
        { get; set; }

        public List<MessageAttachment> Attachments
        { get; set; }

        public Int64 LocalTimestamp
        { get; set; }

        public String Sender
        { get; set; }
    }

    public class MessageAttachment
    {
        public MessageAttachment()
        {
            this.AttachmentContentType = string.Empty;
            this.AttachmentDataBase64String = string.Empty;
        }

        /// <summary>
        /// Values are stored as given, with no check of the content type or the base64 text.
        /// </summary>
        public MessageAttachment(string AttachmentContentType, string AttachmentDataBase64String)
        {
            this.AttachmentContentType = AttachmentContentType;
            this.AttachmentDataBase64String = AttachmentDataBase64String;
        }

        public String AttachmentContentType
        { get; set; }

        public String AttachmentDataBase64String
        { get; set; }
    }
}
