/*
 * Sends an HTML email through Exchange Web Services, finding the endpoint by Autodiscover with
 * fixed credentials. The callback accepts an Autodiscover redirect only when it uses HTTPS.
 * Recipient arguments are semicolon-separated lists. While a debugger is attached, all To, Cc and
 * Bcc recipients are replaced by a single fixed address. Optional file attachments are added, and
 * Urgent raises the importance to High. A failed send is traced and retried once.
 */
using System;

using System.Net.Mail;
using System.Diagnostics;
using Microsoft.Exchange.WebServices.Data;

namespace ScaleServerService
{
    class EMail
    {
        public static void SendMail(string MailTo, string Subject, string Body, bool Urgent)
        {
            // The short overload sends with no Cc, no Bcc and no attachments.
            SendMail(MailTo, null, null, Subject, Body, Urgent, null);
        }

        public static void SendMail(string MailTo, string MailCC, string MailBCC, 
            string Subject, string Body, bool Urgent, string[] filenames)
        {
            ExchangeService service = new ExchangeService(ExchangeVersion.Exchange2007_SP1);

            service.UseDefaultCredentials = false;
            service.Credentials = new WebCredentials("YOUR_USERNAME", "YOUR_PASSWORD", "YOUR_DOMAIN");

            service.AutodiscoverUrl("mailbox@company.example", RedirectionUrlValidationCallback);

            EmailMessage msg = new EmailMessage(service);
            
            if(System.Diagnostics.Debugger.IsAttached)
                msg.ToRecipients.Add("developer@company.example");
            else
            {
                // Addresses are added exactly as split, with no trimming of surrounding spaces.
                var emails = MailTo.Split(new char[] { ';' });
                foreach(var e in emails)
                    msg.ToRecipients.Add(e);

                if (!string.IsNullOrEmpty(MailCC))
                {
                    emails = MailCC.Split(new char[] { ';' });
                    foreach (var e in emails)
                        msg.CcRecipients.Add(e);
                }
                if (!string.IsNullOrEmpty(MailBCC))
                {
                    emails = MailBCC.Split(new char[] { ';' });
                    foreach (var e in emails)
                        msg.BccRecipients.Add(e);
                }
            }

            if (filenames != null)
            { 
                for(int i=0;i<filenames.Length;i++)
                    msg.Attachments.AddFileAttachment(filenames[i]);
            }

            msg.From = "noreply@company.example";
            msg.Subject = Subject;
            msg.Body = new MessageBody(BodyType.HTML, Body);
            

            if (Urgent)
                msg.Importance = Importance.High;

            try
            { msg.Send(); }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                // If the retry also fails, its exception goes to the caller.
                msg.Send();
            }
        }
        private static bool RedirectionUrlValidationCallback(string redirectionUrl)
        {
            bool result = false;

            // new Uri throws on a malformed redirection URL instead of returning false.
            Uri redirectionUri = new Uri(redirectionUrl);

            // Validate the contents of the redirection URL. In this simple validation
            // callback, the redirection URL is considered valid if it is using HTTPS
            // to encrypt the authentication credentials. 
            if (redirectionUri.Scheme == "https")
            {
                result = true;
            }
            return result;
        }

    }
}
