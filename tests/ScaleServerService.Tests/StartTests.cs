/*
 * Checks that ScaleManager.Instance.Start opens the manager, service and web ports read from the
 * settings, and that Stop closes them again. It also checks that the manager port relays text
 * given to SendToClients, and that Stop empties the scale list while another thread keeps reading
 * weights. The constructor runs before each test: it picks three free loopback ports and a web
 * folder holding one known file, and writes them to the settings before anything starts. Each test
 * that starts the shared singleton stops it in a finally block, so no port stays open for the next
 * test.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace ScaleServerService.Tests
{
    public class StartTests
    {
        int managerPort;
        int servicePort;
        int webPort;

        public StartTests()
        {
            // Init makes TestEnvironment's static constructor run, so the settings file is
            // redirected into the test folder before any setting is written.
            TestEnvironment.Init();
            managerPort = TestEnvironment.FreePort();
            servicePort = TestEnvironment.FreePort();
            webPort = TestEnvironment.FreePort();
            string www = Path.Combine(TestEnvironment.Folder, "start-www");
            Directory.CreateDirectory(www);
            File.WriteAllText(Path.Combine(www, "hello.txt"), "hello scales");
            // The test expects Start to bind exactly these ports and serve this folder, so they
            // are written before Start is called.
            LocalSettings.WriteInt("ScaleServer", "Port", managerPort);
            LocalSettings.WriteInt("Service", "Port", servicePort);
            LocalSettings.WriteInt("WebServer", "Port", webPort);
            LocalSettings.WriteString("WebServer", "Path", www);
        }

        [Fact]
        public void StartOpensTheThreePortsAndStopClosesThem()
        {
            ScaleManager.Instance.Start();
            try
            {
                using (TcpClient client = TestEnvironment.Connect(managerPort))
                    Assert.True(client.Connected);

                // The service port is checked with a real client call: a non-null GetScales result
                // shows the JSON endpoint answered.
                IScaleService service = CoScaleService.Create(string.Format("http://127.0.0.1:{0}/json", servicePort));
                Assert.NotNull(service.GetScales());

                using (WebClient web = new WebClient())
                    Assert.Equal("hello scales", web.DownloadString(string.Format("http://127.0.0.1:{0}/hello.txt", webPort)));
            }
            finally
            {
                ScaleManager.Instance.Stop();
            }

            // Refuses returns true only when connecting throws SocketException, so these assert
            // that nothing still listens after Stop.
            Assert.True(TestEnvironment.Refuses(managerPort));
            Assert.True(TestEnvironment.Refuses(servicePort));
            Assert.True(TestEnvironment.Refuses(webPort));
        }

        [Fact]
        public void ManagerPortSendsToItsClients()
        {
            ScaleManager.Instance.Start();
            try
            {
                using (TcpClient client = TestEnvironment.Connect(managerPort))
                {
                    // SendToClients is repeated on every poll, so the test does not depend on when
                    // the manager takes up the new connection; several copies may arrive, which is
                    // why StartsWith is used below.
                    Assert.True(TestEnvironment.WaitUntil(() =>
                    {
                        ScaleManager.Instance.SendToClients("W1\r\n");
                        return client.Available > 0;
                    }));
                    Assert.StartsWith("W1\r\n", TestEnvironment.ReadUntil(client, "W1\r\n"));
                }

                // A new random Guid matches no scale, and the test expects "-2" as the weight for
                // it.
                Assert.Equal("-2", ScaleManager.Instance.GetWeight(Guid.NewGuid()));
            }
            finally
            {
                ScaleManager.Instance.Stop();
            }
        }

        [Fact]
        public void StopShutsTheScalesDownWhileTheirWeightsAreRead()
        {
            // The scales are added without calling Start, so Stop runs against a manager that was
            // never started.
            for (int i = 0; i < 100; i++)
                ScaleManager.Instance.Scales.Add(new Scale());
            Exception failure = null;
            ManualResetEvent reading = new ManualResetEvent(false);
            Thread reader = new Thread(() =>
            {
                try
                {
                    // Setting the event before the loop means Stop below runs only once the reader
                    // has begun, and the loop ends once Stop has emptied Scales.
                    reading.Set();
                    while (ScaleManager.Instance.Scales.Count > 0)
                        ScaleManager.Instance.GetWeight(Guid.NewGuid());
                }
                catch (Exception e)
                {
                    // An exception from GetWeight racing with Stop is kept here and checked after
                    // Join, so it fails this test through its own assertion.
                    failure = e;
                }
            });
            reader.Start();
            reading.WaitOne();

            ScaleManager.Instance.Stop();

            reader.Join();
            Assert.Null(failure);
            Assert.Empty(ScaleManager.Instance.Scales);
        }
    }
}
