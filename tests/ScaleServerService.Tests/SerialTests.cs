/*
 * Reads a serial scale through a pseudo-terminal pair made by socat. One end is linked as the
 * first free /dev/ttyS{n}, and the test writes to the other end. The test checks the parsed weight
 * and units, that a listening client gets the device's characters, and that Stop then Start
 * reopens the port. The finally block stops the scale, kills socat and removes the link.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using DevExpress.Xpo;
using ScaleServerService.Data;
using Xunit;

namespace ScaleServerService.Tests
{
    public class SerialTests
    {
        [Fact]
        public void ReadsASerialScaleAndForwardsItsCharacters()
        {
            TestEnvironment.Init();
            // First throws if /dev/ttyS0 to /dev/ttyS9 all exist.
            int n = Enumerable.Range(0, 10).First(i => !File.Exists("/dev/ttyS" + i));
            string peer = Path.Combine(TestEnvironment.Folder, "serial-peer");
            Process socat = Process.Start(new ProcessStartInfo("socat",
                string.Format("pty,raw,echo=0,link=/dev/ttyS{0} pty,raw,echo=0,link={1}", n, peer)) { UseShellExecute = false });
            Scale scale = null;
            try
            {
                Assert.True(TestEnvironment.WaitUntil(() => File.Exists(peer) && File.Exists("/dev/ttyS" + n)), "socat made no pty pair");

                ScaleDefinition definition = new ScaleDefinition(new Session());
                definition.Mode = ScaleDefinition.ScaleMode.COM;
                // Port is n+1 because the serial port opens /dev/ttyS(port-1); for example, n=4
                // gives port 5 and /dev/ttyS4.
                definition.Port = n + 1;
                definition.Baud = 9600;
                definition.DataBits = 8;
                definition.BroadcastFormat = ScaleDefinition.StringFormatType.ZM305;
                definition.Listen = true;
                definition.ListenPort = TestEnvironment.FreePort();
                scale = TestEnvironment.Configure(definition);
                scale.Start();
                // The serial port is opened inside Start, so Active is checked at once, with no
                // waiting as over TCP.
                Assert.True(scale.Active);

                using (TcpClient client = TestEnvironment.Connect(definition.ListenPort))
                using (FileStream device = new FileStream(peer, FileMode.Open, FileAccess.Write))
                {
                    // Sends "?" until the client is registered, so the line written next is
                    // forwarded to it.
                    Assert.True(TestEnvironment.WaitUntil(() =>
                    {
                        scale.SendToClients("?");
                        return client.Available > 0;
                    }));

                    byte[] line = System.Text.Encoding.ASCII.GetBytes("\u0002    2480LG \r\n");
                    device.Write(line, 0, line.Length);
                    device.Flush();

                    Assert.True(TestEnvironment.WaitUntil(() => scale.Weight == 2480), "weight " + scale.Weight);
                    Assert.Equal("lb", scale.Units);
                    Assert.Contains("\u0002    2480LG \r", TestEnvironment.ReadUntil(client, "LG \r"));

                    scale.Stop();
                    scale.Start();
                    line = System.Text.Encoding.ASCII.GetBytes("\u0002    1250LG \r\n");
                    device.Write(line, 0, line.Length);
                    device.Flush();

                    Assert.True(TestEnvironment.WaitUntil(() => scale.Weight == 1250), "weight after a restart " + scale.Weight);
                }
            }
            finally
            {
                if (scale != null)
                    scale.Stop();
                if (!socat.HasExited)
                    socat.Kill();
                // Removes the link, so a later run can find this number free again.
                File.Delete("/dev/ttyS" + n);
            }
        }
    }
}
