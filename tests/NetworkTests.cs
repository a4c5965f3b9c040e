using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ClientSupport;
using DUC40.Forms;
using ducapi;
using Xunit;

namespace DUC.Tests
{
    /// <summary>
    /// One stub server serves every test in the class, so accounts and hosts it holds carry over
    /// from test to test.
    /// </summary>
    public class NetworkTests : IClassFixture<StandIn>
    {
        readonly StandIn standIn;

        public NetworkTests(StandIn standIn)
        {
            this.standIn = standIn;
        }

        /// <summary>
        /// Registers afresh on each call, giving each test a new client of the same account.
        /// </summary>
        static DucClientInfo Registered(string user, string password)
        {
            DucClientInfo client = new DucClientInfo(null, null, "TalroVex", "tests", true, false);
            Assert.Equal(RegisterResult.Success, client.Register(user, password, true, false));
            return client;
        }

        // Runs a request with the stand-in out of reach, as when the network is down.
        static T Offline<T>(Func<T> request)
        {
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            // Nothing listens on loopback port 1, so every request through this proxy fails to
            // connect.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:1");
            try
            {
                return request();
            }
            finally
            {
                // Restored in finally, so a request that throws does not leave later tests
                // offline.
                WebRequest.DefaultWebProxy = proxy;
            }
        }

        [Fact]
        public void RegistrationAcceptsGoodCredentialsAndRefusesWrongAndBanned()
        {
            DucClientInfo client = Registered("alice", "wonderland");
            Assert.True(client.IsRegistered);
            Assert.Equal(client.GetClientKey().ToLowerInvariant(), client.GetClientKey());
            Assert.Equal(RegisterResult.ValidationFailed, new DucClientInfo(null, null, "TalroVex", "tests", true, false).Register("alice", "wrong", true, false));
            // A banned account is reported apart from wrong credentials.
            Assert.Equal(RegisterResult.Banned, new DucClientInfo(null, null, "TalroVex", "tests", true, false).Register("mallory", "trouble", true, false));
        }

        [Fact]
        public void SettingsAreParsedIntoDomainsHostsAndGroups()
        {
            DucClientInfo client = Registered("alice", "wonderland");
            Assert.Equal(SettingsResult.Success, client.RefreshSettings());
            Assert.Equal(new[] { "alice-home.test", "alice-lab.test" }, client.Domains.Select(d => d.Name));
            Assert.Equal(DucDomainType.Plus, client.Domains[1].DomainType);
            DucGroup home = client.Groups.Single();
            Assert.Equal(new[] { "nas.alice-home.test", "cam.alice-home.test" }, home.Hosts.Select(h => h.FullName));
            Assert.Equal(5, client.HostsCount);

            // A fetch that fails keeps the hosts the client has.
            Assert.Equal(SettingsResult.Failed, Offline(client.RefreshSettings));
            Assert.Equal(5, client.HostsCount);

            // An account without hosts still parses as a success.
            Assert.Equal(SettingsResult.Success, Registered("carol", "nohosts").RefreshSettings());
        }

        [Fact]
        public void ARequestSignedWithAnotherKeyIsRefused()
        {
            DucClientInfo client = Registered("bob", "builder");
            // Same client id with another key: the server must refuse the signature, not hand over
            // the settings.
            DucClientInfo impostor = new DucClientInfo(client.ClientId, "0123456789abcdef", "TalroVex", "tests", false, false);
            Assert.Equal(SettingsResult.BadPassword, impostor.RefreshSettings());
        }

        [Fact]
        public void UpdateReportsUpdatedNoChangeAndAHostThatDoesNotExist()
        {
            DucClientInfo client = Registered("bob", "builder");
            // An extra host is added so that one update later covers a host that has disappeared.
            Assert.Empty(DnsApiClient.AddHost("probe", "bob-works.test", client, false));
            client.RefreshSettings();
            // Marks exactly these two hosts for update.
            client.UpdateHostAndGroupUpdateStatus("h%5B%5D=shop.bob-works.test&h%5B%5D=probe.bob-works.test");

            List<DucUpdateResult> results = new List<DucUpdateResult>();
            Assert.True(client.Update(true, false, results));
            Assert.All(results, r => Assert.Equal(UpdateResult.Updated, r.ResultCode));
            Assert.Equal(2, results.Count);

            // Removed through a second registration of the same account, so the updating client
            // still lists the host.
            Assert.Empty(DnsApiClient.RemoveHost("probe", "bob-works.test", Registered("bob", "builder"), false));
            results.Clear();
            // Reset so the second run starts as the first one did.
            client.HasUpdated = false;
            Assert.True(client.Update(true, false, results));
            Assert.Equal(UpdateResult.NoChange, results.Single(r => r.HostName == "shop.bob-works.test").ResultCode);
            // The removed host now resolves to nothing, while the kept one reports no change.
            Assert.Equal(UpdateResult.NotResolved, results.Single(r => r.HostName == "probe.bob-works.test").ResultCode);
        }

        [Fact]
        public void OnlyNoticesAndAlertsAboveTheLastIdsAreFetched()
        {
            DucClientInfo client = Registered("alice", "wonderland");
            // Only ids above these are fetched: notice 2 comes back, and no alert is above 7.
            client.NoticeId = 1;
            client.AlertId = 7;
            Assert.True(client.RefreshNotices());
            Assert.Equal(new[] { 2 }, client.Notices.Keys);
            Assert.Empty(client.Alerts);
        }

        [Fact]
        public void DomainsAreListedAndHostsAddedAndRemoved()
        {
            DucClientInfo client = Registered("alice", "wonderland");
            Assert.True(client.RefreshAvailableDomains());
            Assert.Equal(new[] { "alice-home.test", "alice-lab.test" }, client.AvailableDomains.Select(d => d.Name));

            Assert.Empty(DnsApiClient.AddHost("extra", "alice-lab.test", client, false));
            // A second add of the same name returns a single error message.
            Assert.Contains("already exists", DnsApiClient.AddHost("extra", "alice-lab.test", client, false).Single());
            client.RefreshSettings();
            Assert.Contains(client.Hosts, h => h.FullName == "extra.alice-lab.test");

            Assert.Empty(DnsApiClient.RemoveHost("extra", "alice-lab.test", client, false));
            // Removing a host that is already gone returns errors, not an empty list.
            Assert.NotEmpty(DnsApiClient.RemoveHost("extra", "alice-lab.test", client, false));
            client.RefreshSettings();
            Assert.DoesNotContain(client.Hosts, h => h.FullName == "extra.alice-lab.test");
        }

        static List<string> RunWorker(ModifyHostsForm form, string handler, string host, string domain)
        {
            DoWorkEventArgs e = new DoWorkEventArgs(new Dictionary<string, string> { { "host", host }, { "domain", domain } });
            // The handler is private, so it is invoked through reflection with a null sender; its
            // result is the error list, which is empty on success.
            typeof(ModifyHostsForm).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { null, e });
            return (List<string>)e.Result;
        }

        [Fact]
        public void ModifyHostsFormAddsAndRemovesHostsOnTheAccount()
        {
            DucClientInfo alice = Registered("alice", "wonderland");
            using (ModifyHostsForm form = new ModifyHostsForm(alice))
            {
                Assert.Empty(RunWorker(form, "backgroundWorkerAdd_DoWork", "garage", "alice-home.test"));
                Assert.Contains("already exists", RunWorker(form, "backgroundWorkerAdd_DoWork", "garage", "alice-home.test").Single());
                alice.RefreshSettings();
                Assert.Contains(alice.Hosts, h => h.FullName == "garage.alice-home.test");

                Assert.Empty(RunWorker(form, "backgroundWorkerRemove_DoWork", "garage", "alice-home.test"));
                alice.RefreshSettings();
                Assert.DoesNotContain(alice.Hosts, h => h.FullName == "garage.alice-home.test");

                // A request that fails is an error, not an empty (successful) answer.
                Assert.NotEmpty(Offline(() => RunWorker(form, "backgroundWorkerAdd_DoWork", "shed", "alice-home.test")));
            }
            // An account with no hosts opens the form with an empty removal list.
            using (new ModifyHostsForm(Registered("carol", "nohosts"))) { }
        }

        // The lists change by the entry each request was for, whatever is typed or selected while
        // it runs.
        [Fact]
        public void ModifyHostsFormListsTheEntriesItsRequestsWereFor()
        {
            DucClientInfo bob = Registered("bob", "builder");
            bob.RefreshSettings();
            SynchronizationContext context = SynchronizationContext.Current;
            // BackgroundWorker posts its completion to the current context, so with this one the
            // completions run on this thread whenever the pump processes messages.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            try
            {
                using (ModifyHostsForm form = new ModifyHostsForm(bob))
                using (System.Windows.Forms.Timer confirm = new System.Windows.Forms.Timer { Interval = 100 })
                {
                    // Answers the removal's question with OK.
                    confirm.Tick += delegate
                    {
                        Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Remove?");
                        if (box != null)
                            box.DialogResult = DialogResult.OK;
                    };
                    // Started before the click, because the modal box blocks PerformClick until it
                    // closes and only this timer can answer it.
                    confirm.Start();
                    form.Show();
                    Control name = form.Controls.Find("_txtAddHost", true)[0];
                    ComboBox removal = (ComboBox)form.Controls.Find("_cboRemoveHost", true)[0];
                    Func<string, bool> busy = worker => ((BackgroundWorker)typeof(ModifyHostsForm)
                        .GetField(worker, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form)).IsBusy;
                    Func<IEnumerable<string>> entries = () => removal.Items.Cast<object>().Select(i => i.ToString()).ToArray();

                    name.Text = "garage";
                    ((Button)form.Controls.Find("_btAddHost", true)[0]).PerformClick();
                    // The name changes while the add is still running; the list must still gain
                    // "garage".
                    name.Text = "attic";
                    // Allows 10 s for the request to finish and for its completion to be
                    // processed.
                    NotificationTests.Pump(() => !busy("backgroundWorkerAdd"), 10000);
                    Assert.Equal(new[] { "garage.bob-works.test", "shop.bob-works.test" }, entries());

                    removal.SelectedItem = "garage.bob-works.test";
                    ((Button)form.Controls.Find("_btRemoveHost", true)[0]).PerformClick();
                    // The selection moves while the removal runs; the entry removed must still be
                    // "garage", not the one now selected.
                    removal.SelectedIndex = 1;
                    NotificationTests.Pump(() => !busy("backgroundWorkerRemove"), 10000);
                    Assert.Equal(new[] { "shop.bob-works.test" }, entries());
                }
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(context);
            }
        }

        [Fact]
        public void EchoAndIpcastDetectTheAddressAndEachFallsBackOnTheOther()
        {
            DucClientInfo client = Registered("alice", "wonderland");
            // The ipcast lookup goes to the stub's UDP port on loopback, so the detected address
            // is loopback.
            ServerSettings.SetIpCastHost("127.0.0.1");
            ServerSettings.SetPort(standIn.UdpPort);
            try
            {
                IPAddress ip = null;
                Assert.True(IpVerifier.CheckMultipleIps(client, true, ref ip));
                Assert.Equal(IPAddress.Loopback, ip);

                // The echo hosts are gone: the run falls back to ipcast.
                ServerSettings.SetServerUrlList(new[] { "http://ip1.nowhere.example:8245" });
                Assert.True(DnsApiClient.DetectRemoteIpWithFallback(client, false, out ip));
                Assert.Equal(IPAddress.Loopback, ip);

                // ipcast is gone as well: the run fails.
                ServerSettings.SetIpCastHost("ipcast1.nowhere.example");
                Assert.False(DnsApiClient.DetectRemoteIpWithFallback(client, true, out ip));
            }
            finally
            {
                // Put back whether the test passes or fails, so later tests do not reach the
                // unreachable hosts.
                ServerSettings.SetServerUrlList(null);
                ServerSettings.SetIpCastHost(null);
                ServerSettings.SetPort(8253);
            }
        }
    }
}
