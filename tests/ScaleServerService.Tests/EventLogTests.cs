/*
 * Checks that EventLogger writes through the local event log folder named by
 * MONO_EVENTLOG_TYPE=local:<folder>. It searches every file below that folder for a message made
 * unique with a Guid.
 */
using System;
using System.IO;
using Xunit;

namespace ScaleServerService.Tests
{
    public class EventLogTests
    {
        [Fact]
        public void LoggedInformationLandsInTheLocalEventLog()
        {
            string type = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE");
            Assert.True(type != null && type.StartsWith("local:"), "the test command sets MONO_EVENTLOG_TYPE=local:<folder>");
            string folder = type.Substring("local:".Length);
            string message = "event log test " + Guid.NewGuid();

            EventLogger.StartLog();
            EventLogger.LogInfo(message);

            Assert.Contains(Directory.GetFiles(folder, "*", SearchOption.AllDirectories), f => File.ReadAllText(f).Contains(message));
        }
    }
}
