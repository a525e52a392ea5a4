/*
 * Integration tests of the database side. Each scale definition is saved through an XPO session
 * from TestEnvironment, and the tests check what ScaleManager.Refresh and changes to a Scale's
 * properties leave in the stored Tickets and ScaleDefinitions. The constructor runs
 * TestEnvironment.Init before every test.
 */
using System;
using System.Linq;
using DevExpress.Data.Filtering;
using DevExpress.Xpo;
using Licensing;
using ScaleServerService.Data;
using Xunit;

namespace ScaleServerService.Tests
{
    public class DatabaseTests
    {
        public DatabaseTests()
        {
            TestEnvironment.Init();
        }

        /// <summary>
        /// Saves a TCP definition at index 1 on localhost with a free port, so each test gets its
        /// own row. The description is derived as "&lt;name&gt; description", which the ticket test
        /// checks against the stored ticket.
        /// </summary>
        static ScaleDefinition SaveDefinition(string name)
        {
            ScaleDefinition definition = new ScaleDefinition(TestEnvironment.NewSession());
            definition.Name = name;
            definition.Description = name + " description";
            definition.Index = 1;
            definition.Mode = ScaleDefinition.ScaleMode.TCP;
            definition.Host = "127.0.0.1";
            definition.Port = TestEnvironment.FreePort();
            definition.Save();
            return definition;
        }

        [Fact]
        public void RefreshStartsNoScaleWithoutAValidActivation()
        {
            ScaleDefinition definition = SaveDefinition("Unlicensed");

            // This first refresh runs with no Activation saved for this definition, so neither the
            // manager nor the service list may hold the scale.
            ScaleManager.Instance.Refresh();
            Assert.DoesNotContain(ScaleManager.Instance.Scales, s => s.ScaleID == definition.Oid);
            Assert.DoesNotContain(ScaleService.Scales, s => s.Oid == definition.Oid);

            // The licence is built from a key of the test's own and a newly created machine
            // modifier. Even though it is saved for this machine name with a year left, the second
            // refresh is still expected to start nothing.
            TMachineModifier modifier = new TMachineModifier();
            modifier.CreateMachineModifier();
            TCode code = new TCode(new TKey("00112233445566778899aabbccddeeff"), modifier);
            code.ExpirationDate = DateTime.Today.AddYears(1);
            Activation activation = new Activation(TestEnvironment.NewSession());
            activation.MachineName = Environment.MachineName;
            activation.License = code.ToString();
            activation.Save();

            ScaleManager.Instance.Refresh();
            Assert.DoesNotContain(ScaleManager.Instance.Scales, s => s.ScaleID == definition.Oid);
            Assert.DoesNotContain(ScaleService.Scales, s => s.Oid == definition.Oid);
        }

        [Fact]
        public void StableWeightSavesATicketAndNewTareIsStored()
        {
            ScaleDefinition definition = SaveDefinition("Inbound");
            // With CaptureOnStable set, the Motion change from true to false below is what should
            // write the ticket for the 12340 lb reading.
            definition.CaptureOnStable = true;
            Scale scale = TestEnvironment.Configure(definition);

            scale.Units = "lb";
            scale.Weight = 12340;
            scale.Motion = true;
            scale.Motion = false;
            // Setting Tare after the capture should be stored back on the definition row together
            // with TareDate.
            scale.Tare = 4500;

            Session session = TestEnvironment.NewSession();
            // Single fails on zero or on several tickets, so it also checks that the motion change
            // captured exactly once.
            Ticket ticket = new XPCollection<Ticket>(session).Single(t => t.Scale != null && t.Scale.Oid == definition.Oid);
            Assert.Equal(12340, ticket.Weight);
            Assert.Equal("lb", ticket.Units);
            Assert.Equal("Inbound", ticket.Name);
            Assert.Equal("Inbound description", ticket.Description);

            ScaleDefinition stored = session.FindObject<ScaleDefinition>(new BinaryOperator("Oid", definition.Oid));
            Assert.Equal(4500, stored.Tare);
            // TareDate must have been stamped within the last minute, that is, by this test.
            Assert.True(DateTime.Now - stored.TareDate < TimeSpan.FromMinutes(1));
        }
    }
}
