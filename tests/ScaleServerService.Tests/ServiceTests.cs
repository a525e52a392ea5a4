/*
 * Tests of the JSON service. Each test adds two fresh ScaleData items to the static
 * ScaleService.Scales and a Scale tied to the inbound one to ScaleManager. It then sets the admin
 * password "2424" and a free service port and starts the server; Dispose undoes all of this. The
 * service is called through the synchronous proxy, the async proxy and a raw browser-style POST.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace ScaleServerService.Tests
{
    public class ServiceTests : IDisposable
    {
        readonly ScaleData inbound = new ScaleData { Oid = Guid.NewGuid(), Name = "Inbound", Description = "North gate", Weight = "12340 lb", ShowZero = true };
        /// <summary>
        /// Inbound allows zeroing and outbound allows rebooting; outbound gets no running Scale.
        /// </summary>
        readonly ScaleData outbound = new ScaleData { Oid = Guid.NewGuid(), Name = "Outbound", Description = "South gate", Weight = "0 lb", ShowReboot = true };
        readonly Scale scale;
        readonly string url;

        public ServiceTests()
        {
            TestEnvironment.Init();
            scale = new Scale();
            ScaleService.Scales.Add(inbound);
            ScaleService.Scales.Add(outbound);
            scale.ScaleID = inbound.Oid;
            ScaleManager.Instance.Scales.Add(scale);
            LocalSettings.WriteString("Admin", "Password", "2424");
            int port = TestEnvironment.FreePort();
            LocalSettings.WriteInt("Service", "Port", port);
            url = string.Format("http://127.0.0.1:{0}/json", port);
            ScaleManager.Instance.StartServer();
        }

        public void Dispose()
        {
            ScaleManager.Instance.StopServer();
            ScaleManager.Instance.Scales.Remove(scale);
            ScaleService.Scales.Remove(inbound);
            ScaleService.Scales.Remove(outbound);
        }

        static void AssertSame(ScaleData expected, ScaleData actual)
        {
            Assert.Equal(expected.Oid, actual.Oid);
            Assert.Equal(expected.Name, actual.Name);
            Assert.Equal(expected.Description, actual.Description);
            Assert.Equal(expected.Weight, actual.Weight);
            Assert.Equal(expected.ShowZero, actual.ShowZero);
            Assert.Equal(expected.ShowReboot, actual.ShowReboot);
        }

        [Fact]
        public void ClientCallsEachMethodOfTheService()
        {
            IScaleService service = CoScaleService.Create(url);

            ScaleData[] scales = service.GetScales();
            // The test expects exactly these two items, in the order they were added, so it
            // assumes the shared list holds nothing else.
            Assert.Equal(2, scales.Length);
            AssertSame(inbound, scales[0]);
            AssertSame(outbound, scales[1]);
            AssertSame(outbound, service.GetScale(outbound.Oid));
            // An unknown Oid is expected to give a placeholder named "A" with weight "00 lb", not
            // null or an error.
            ScaleData unknown = service.GetScale(Guid.NewGuid());
            Assert.Equal("A", unknown.Name);
            Assert.Equal("00 lb", unknown.Weight);

            Assert.False(service.ZeroScale(inbound.Oid, "wrong"));
            Assert.True(service.ZeroScale(inbound.Oid, "2424"));
            // The password is right, but outbound has no Scale in ScaleManager, so zeroing it
            // fails; a reboot of an unknown Oid fails the same way.
            Assert.False(service.ZeroScale(outbound.Oid, "2424"));
            Assert.False(service.Reboot(inbound.Oid, "wrong"));
            Assert.True(service.Reboot(inbound.Oid, "2424"));
            Assert.False(service.Reboot(Guid.NewGuid(), "2424"));
            service.Refresh();
        }

        [Fact]
        public async Task AsyncClientGetsTheScales()
        {
            ScaleData[] scales = await CoScaleServiceAsync.Create(url).GetScalesAsync();

            Assert.Equal(2, scales.Length);
            AssertSame(inbound, scales[0]);
            AssertSame(outbound, scales[1]);
        }

        [Fact]
        public void BrowserPostGetsTheCrossOriginHeaderAndTheResult()
        {
            using (WebClient web = new WebClient())
            {
                web.Headers[HttpRequestHeader.ContentType] = "application/json";
                web.Headers["Origin"] = "http://127.0.0.1:8080";
                // A JSON-RPC body: the method is "ScaleService.GetScale", the Oid goes in the
                // named parameter "Scale", and the answer must echo the id "7".
                string answer = web.UploadString(url, "{\"id\":\"7\",\"method\":\"ScaleService.GetScale\",\"params\":{\"Scale\":\"" + inbound.Oid + "\"}}");

                // A request that carries an Origin header is expected to get an
                // Access-Control-Allow-Origin header back.
                Assert.NotNull(web.ResponseHeaders["Access-Control-Allow-Origin"]);
                Assert.Contains("\"Name\":\"Inbound\"", answer);
                Assert.Contains("\"Weight\":\"12340 lb\"", answer);
                Assert.Contains("\"id\":\"7\"", answer);
            }
        }
    }
}
