// Stand-in for the Exchange Web Services Managed API, written for ScaleServerService (only what
// EMail.cs uses). It plays the server too: Send() writes a text file to <temp>/ews-outbox.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion
    {
        Exchange2007_SP1
    }

    public enum BodyType
    {
        HTML
    }

    public enum Importance
    {
        Normal, High
    }

    public delegate bool AutodiscoverRedirectionUrlValidationCallback(string redirectionUrl);

    public class WebCredentials
    {
        /// <summary>
        /// The credentials are dropped, so nothing is ever authenticated.
        /// </summary>
        public WebCredentials(string username, string password, string domain)
        {
        }
    }

    public class ExchangeService
    {
        public ExchangeService(ExchangeVersion requestedServerVersion)
        {
        }

        public bool UseDefaultCredentials { get; set; }

        public WebCredentials Credentials { get; set; }

        /// <summary>
        /// No server is contacted: the method only builds the autodiscover URL for the address's
        /// domain and hands it to the callback, which the real API calls only on a redirection. A
        /// missing or refusing callback makes it throw.
        /// </summary>
        public void AutodiscoverUrl(string emailAddress, AutodiscoverRedirectionUrlValidationCallback validateRedirectionUrlCallback)
        {
            var at = emailAddress.LastIndexOf('@');
            var url = $"https://autodiscover.{emailAddress.Substring(at + 1)}/autodiscover/autodiscover.xml";

            if ((at < 0) || (at == emailAddress.Length - 1) || (validateRedirectionUrlCallback == null) || !validateRedirectionUrlCallback(url))
            {
                throw new InvalidOperationException($"The Autodiscover service couldn't be located for '{emailAddress}'.");
            }
        }
    }

    public class EmailAddress
    {
        public EmailAddress(string address)
        {
            this.Address = (address ?? string.Empty).Trim();
        }

        public string Address { get; }

        public static implicit operator EmailAddress(string address)
        {
            return new EmailAddress(address);
        }

        public override string ToString()
        {
            return this.Address;
        }
    }

    public class EmailAddressCollection
    {
        internal readonly List<EmailAddress> Items = new List<EmailAddress>();

        public void Add(string smtpAddress)
        {
            this.Items.Add(smtpAddress);
        }
    }

    public class AttachmentCollection
    {
        internal readonly List<string> Files = new List<string>();

        public void AddFileAttachment(string fileName)
        {
            this.Files.Add(fileName);
        }
    }

    public class MessageBody
    {
        public MessageBody(BodyType bodyType, string text)
        {
            this.BodyType = bodyType;
            this.Text = text;
        }

        public BodyType BodyType { get; }

        public string Text { get; }
    }

    public class EmailMessage
    {
        public EmailMessage(ExchangeService service)
        {
        }

        public EmailAddressCollection ToRecipients { get; } = new EmailAddressCollection();

        public EmailAddressCollection CcRecipients { get; } = new EmailAddressCollection();

        public EmailAddressCollection BccRecipients { get; } = new EmailAddressCollection();

        public AttachmentCollection Attachments { get; } = new AttachmentCollection();

        public EmailAddress From { get; set; }

        public string Subject { get; set; }

        public MessageBody Body { get; set; } = new MessageBody(BodyType.HTML, string.Empty);

        public Importance Importance { get; set; } = Importance.Normal;

        public void Send()
        {
            var text = new StringBuilder();

            text.AppendLine($"From: {this.From}");
            text.AppendLine($"To: {string.Join("; ", this.ToRecipients.Items)}");
            text.AppendLine($"Cc: {string.Join("; ", this.CcRecipients.Items)}");
            text.AppendLine($"Bcc: {string.Join("; ", this.BccRecipients.Items)}");
            text.AppendLine($"Subject: {this.Subject}");
            text.AppendLine($"Importance: {this.Importance}");
            text.AppendLine($"Body-Type: {this.Body.BodyType}");

            // As with the real service, attachments must be readable when sending.
            foreach (var file in this.Attachments.Files)
            {
                text.AppendLine($"Attachment: {file} ({new FileInfo(file).Length} bytes)");
            }

            text.AppendLine().AppendLine(this.Body.Text);

            var outbox = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ews-outbox")).FullName;

            File.WriteAllText(Path.Combine(outbox, $"{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.txt"), text.ToString());
        }
    }
}
