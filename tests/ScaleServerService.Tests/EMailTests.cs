/*
 * Sends HTML mail to two recipients separated by a semicolon, with the high-priority flag set. It
 * then finds the one file in the temp folder's ews-outbox that holds the Guid subject and checks
 * both addresses, "High" and the body.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ScaleServerService.Tests
{
    public class EMailTests
    {
        [Fact]
        public void SendMailLeavesTheMessageForEveryRecipient()
        {
            string subject = "Ticket " + Guid.NewGuid();

            EMail.SendMail("a@x.example;b@y.example", subject, "<b>Scale 1 offline</b>", true);

            string outbox = Path.Combine(Path.GetTempPath(), "ews-outbox");
            string message = Directory.GetFiles(outbox).Select(File.ReadAllText).Single(m => m.Contains(subject));
            Assert.Contains("a@x.example", message);
            Assert.Contains("b@y.example", message);
            Assert.Contains("High", message);
            Assert.Contains("<b>Scale 1 offline</b>", message);
        }
    }
}
