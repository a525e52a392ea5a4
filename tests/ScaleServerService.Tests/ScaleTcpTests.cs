/*
 * Drives Scale objects over TCP against fake devices. DeviceConnection opens a TcpListener,
 * configures a Scale from a definition aimed at it, starts the scale, accepts its outgoing
 * connection and waits for Active. Tests then write raw lines in each string format and check the
 * parsed weight, units, motion and tare, or read what the scale writes back. Scales added to the
 * shared ScaleManager.Instance.Scales list are removed again in finally blocks, so later tests
 * don't see them. The XML test runs its own listener thread standing in for the device.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ScaleServerService.Data;
using Xunit;

namespace ScaleServerService.Tests
{
    public class ScaleTcpTests
    {
        public ScaleTcpTests()
        {
            TestEnvironment.Init();
        }

        /// <summary>
        /// In the data, BTEK "L" maps to lb, "K" to kg, a trailing "M" to motion, and a leading "-"
        /// to a negative weight. The Extended line carries 900 and 300 yet is expected to read as
        /// 1200 with a tare of 300. The Generic line keeps its "lb" out of Units. For Toledo, the
        /// status characters after ")" are expected to carry the units, sign and motion.
        /// </summary>
        [Theory]
        [InlineData(ScaleDefinition.StringFormatType.BTEK, "\u0002    1234LGM\r\n", 1234, "lb", true, 0)]
        [InlineData(ScaleDefinition.StringFormatType.BTEK, "\u0002-    250KG \r\n", -250, "kg", false, 0)]
        [InlineData(ScaleDefinition.StringFormatType.Extended, "$      900       300 kg 62\0\u0001\r\n", 1200, "kg", false, 300)]
        [InlineData(ScaleDefinition.StringFormatType.Generic, "GS  00456.5 lb\r\n", 456.5, "", false, 0)]
        [InlineData(ScaleDefinition.StringFormatType.ZM305, "      789 kg G\r\n", 789, "kg", false, 0)]
        [InlineData(ScaleDefinition.StringFormatType.Toledo, "\u0002)8    250    10\r\n", 250, "kg", true, 0)]
        [InlineData(ScaleDefinition.StringFormatType.Toledo, "\u0002)\"    75     0\r\n", -75, "lb", false, 0)]
        public void ReadsEachStringFormat(ScaleDefinition.StringFormatType format, string line, double weight, string units, bool motion, double tare)
        {
            using (DeviceConnection device = new DeviceConnection(format))
            {
                device.Send(line);

                // The line is parsed on the scale's reader thread, so the test polls until the
                // weight matches; the message shows the last weight on failure. The other fields
                // are checked only once the weight has arrived.
                Assert.True(TestEnvironment.WaitUntil(() => device.Scale.Weight == weight), "weight " + device.Scale.Weight);
                Assert.Equal(units, device.Scale.Units);
                Assert.Equal(motion, device.Scale.Motion);
                Assert.Equal(tare, device.Scale.Tare);
            }
        }

        [Fact]
        public void OneObergLineFeedsScalesByIndex()
        {
            using (DeviceConnection device = new DeviceConnection(ScaleDefinition.StringFormatType.Oberg))
            {
                // The second scale is built from an unsaved definition and is never started; it is
                // fed only through the first scale's line.
                Scale second = TestEnvironment.Configure(new ScaleDefinition(new DevExpress.Xpo.Session()));
                second.Index = 2;
                second.StringFormat = ScaleDefinition.StringFormatType.Oberg;
                device.Scale.Index = 1;
                // An Oberg line is shared out through ScaleManager.Instance.Scales by Index, so
                // both scales must be in that list for the second one to be reached.
                ScaleManager.Instance.Scales.Add(device.Scale);
                ScaleManager.Instance.Scales.Add(second);
                try
                {
                    // The entries are separated by commas and written as weight:tare, one per
                    // index in order: 1500 with tare 200 for index 1 and 2750 with tare 0 for
                    // index 2. The units are expected to come out as lb even though the line names
                    // none.
                    device.Send("\u00021500:200,2750:0\r\n");

                    // The test waits for the second entry, then checks the first at once, so it
                    // expects the entries to be applied in line order.
                    Assert.True(TestEnvironment.WaitUntil(() => second.Weight == 2750), "weight " + second.Weight);
                    Assert.Equal(1500, device.Scale.Weight);
                    Assert.Equal(200, device.Scale.Tare);
                    Assert.Equal("lb", second.Units);
                }
                finally
                {
                    ScaleManager.Instance.Scales.Remove(device.Scale);
                    ScaleManager.Instance.Scales.Remove(second);
                }
            }
        }

        /// <summary>
        /// The device always speaks BTEK, while the scale listens on a free port and re-sends a new
        /// weight to its clients in the broadcast format under test. The expected Oberg broadcast
        /// holds four weight-tare pairs, with 1500 in the first.
        /// </summary>
        [Theory]
        [InlineData(ScaleDefinition.StringFormatType.BTEK, "\u0002    1500LGM\r\n")]
        [InlineData(ScaleDefinition.StringFormatType.Extended, "$     1500        00 lb \0\0\0\u0001\r\n")]
        [InlineData(ScaleDefinition.StringFormatType.Toledo, "\u0002)(   1500     0\r\n")]
        [InlineData(ScaleDefinition.StringFormatType.ZM305, "     1500 lb G\r\n")]
        [InlineData(ScaleDefinition.StringFormatType.Oberg, "\u00021500-0,0-0,0-0,0-0\r\n")]
        public void NewWeightIsBroadcastToListenersInTheBroadcastFormat(ScaleDefinition.StringFormatType broadcast, string expected)
        {
            using (DeviceConnection device = new DeviceConnection(ScaleDefinition.StringFormatType.BTEK, broadcast, TestEnvironment.FreePort()))
            using (TcpClient listener = TestEnvironment.Connect(device.Scale.ListenPort))
            {
                device.Scale.Index = 1;
                ScaleManager.Instance.Scales.Add(device.Scale);
                try
                {
                    // Probes until the listener's connection has been accepted, so that the weight
                    // sent next can't go out before this client is registered.
                    Assert.True(TestEnvironment.WaitUntil(() => ListenerAccepted(device, listener)));

                    device.Send("\u0002    1500LGM\r\n");

                    Assert.Contains(expected, TestEnvironment.ReadUntil(listener, expected));
                }
                finally
                {
                    ScaleManager.Instance.Scales.Remove(device.Scale);
                }
            }
        }

        /// <summary>
        /// Sends "?" to every client and reports true only once it has reached this listener.
        /// </summary>
        static bool ListenerAccepted(DeviceConnection device, TcpClient listener)
        {
            device.Scale.SendToClients("?");
            return listener.Available > 0 && TestEnvironment.ReadUntil(listener, "?").EndsWith("?");
        }

        [Fact]
        public void SilentScaleReadsMinusOneAndIsReconnected()
        {
            using (DeviceConnection device = new DeviceConnection(ScaleDefinition.StringFormatType.BTEK))
            {
                // A space in place of "M" means the scale is not in motion.
                device.Send("\u0002    1234LG \r\n");
                Assert.True(TestEnvironment.WaitUntil(() => device.Scale.Weight == 1234));

                // Nothing is sent for 9000 ms, so the read is expected to time out empty.
                // Meanwhile the scale should drop to inactive and report a weight of -1.
                Assert.Equal(string.Empty, TestEnvironment.ReadUntil(device.Connection, "never", 9000));
                Assert.True(TestEnvironment.WaitUntil(() => !device.Scale.Active));
                Assert.Equal(-1, device.Scale.Weight);

                // The scale should reconnect to the same listener by itself and become active
                // again.
                using (TcpClient again = TestEnvironment.Accept(device.Listener))
                    Assert.True(TestEnvironment.WaitUntil(() => device.Scale.Active));
            }
        }

        [Fact]
        public void ZeroSendsTheStandardCommandToTheScale()
        {
            using (DeviceConnection device = new DeviceConnection(ScaleDefinition.StringFormatType.BTEK))
            {
                device.Scale.Zero();
                // With the default protocol, Zero writes the single character "Z" to the device.
                Assert.Equal("Z", TestEnvironment.ReadUntil(device.Connection, "Z"));
            }
        }

        [Fact]
        public void XmlProtocolZeroRebootAndVncGoToTheDiadeDevice()
        {
            TcpListener diade = TestEnvironment.Listen();
            StringBuilder received = new StringBuilder();
            // The fake device accepts one connection per command, reads up to the NUL terminator,
            // records the command and replies with an OK reply ended by NUL. Its loop ends with an
            // exception when diade.Stop closes the listener.
            Thread device = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        using (TcpClient client = diade.AcceptTcpClient())
                        {
                            string command = TestEnvironment.ReadUntil(client, "\0");
                            // Commands are appended on the device thread and read on the test
                            // thread.
                            lock (received)
                                received.Append(command);
                            TestEnvironment.Send(client, "<Reply Result=\"OK\" />\0");
                            Thread.Sleep(300);
                        }
                    }
                }
                catch (Exception)
                {
                    // the test stopped the device
                }
            });
            device.IsBackground = true;
            device.Start();

            Scale scale = new Scale();
            // The XML port comes from LocalSettings, so it must be written before Zero and Reboot
            // connect.
            LocalSettings.WriteInt("Scale", "XmlPort", TestEnvironment.PortOf(diade));
            scale.Host = "127.0.0.1";
            scale.ScaleName = "Platform";
            scale.Protocol = ScaleDefinition.Protocols.XML;
            try
            {
                scale.Zero();
                scale.Reboot();
                DiadeXml xml = new DiadeXml();
                // Nothing listens on a free port, so StartVNC is expected to throw a
                // SocketException; the port is then pointed back at the fake device.
                LocalSettings.WriteInt("Scale", "XmlPort", TestEnvironment.FreePort());
                Assert.ThrowsAny<SocketException>(() => xml.StartVNC("secret"));
                LocalSettings.WriteInt("Scale", "XmlPort", TestEnvironment.PortOf(diade));
                Assert.True(xml.StartVNC("secret"));
                Assert.True(xml.StopVNC());

                string text = received.ToString();
                // The zero command is expected to carry ScaleName as its Alias, and every command
                // ends in a NUL.
                Assert.Contains("<Command><Name>Core.SERVICECALL</Name><Data><Alias>Platform</Alias><COMMAND><EXEC Name=\" ZERO SET\" /></COMMAND></Data></Command>\0", text);
                Assert.Contains("<Command><Name>Core.Restart</Name><Data /></Command>\0", text);
                Assert.Contains("<Name>Core.VNCStart</Name><Data><PSW Value=\"secret\" /></Data>", text);
                Assert.Contains("<Name>Core.VNCStop</Name>", text);
            }
            finally
            {
                diade.Stop();
            }
        }

        /// <summary>
        /// A scale of the program's connected to a fake scale device of the test's own
        /// </summary>
        class DeviceConnection : IDisposable
        {
            public TcpListener Listener;
            public TcpClient Connection;
            public Scale Scale;

            /// <summary>
            /// A listen port of 0 turns Listen off, and the broadcast format is the same as the
            /// read format.
            /// </summary>
            public DeviceConnection(ScaleDefinition.StringFormatType format)
                : this(format, format, 0)
            {
            }

            public DeviceConnection(ScaleDefinition.StringFormatType format, ScaleDefinition.StringFormatType broadcast, int listenPort)
            {
                Listener = TestEnvironment.Listen();
                ScaleDefinition definition = TestEnvironment.TcpDefinition(Listener, format);
                definition.BroadcastFormat = broadcast;
                definition.Listen = listenPort > 0;
                definition.ListenPort = listenPort;
                Scale = TestEnvironment.Configure(definition);
                Scale.Start();
                // The scale connects out as the device's client, so its connection is accepted
                // only after Start.
                Connection = TestEnvironment.Accept(Listener);
                Assert.True(TestEnvironment.WaitUntil(() => Scale.Active));
            }

            public void Send(string text)
            {
                TestEnvironment.Send(Connection, text);
            }

            public void Dispose()
            {
                Scale.Stop();
                Scale.Dispose();
                Connection.Close();
                Listener.Stop();
            }
        }
    }
}
