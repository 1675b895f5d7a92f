/*
 * Drives the client plugin (ID 770) against a service plugin held by Host. The main form's
 * ServiceConnection records each request name and passes the request on to the service, whose
 * replies collect in host.Replies until Deliver hands them to the client in order. xUnit creates a
 * new instance of this class for every test, so each test gets its own Host, main form and client,
 * and Dispose closes any reports window the test left open. The tests cover opening and restoring
 * the reports window, filling its panel from replies, panel actions that go to the service and
 * come back, the setting dialog's Apply, and the window's keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Client;
using ENVIS.Facade;
using ENVIS.Online;
using QUADETOR.Remoting.Message;
using QUADETOR.Remoting.Structures;
using Xunit;

namespace EOnlineReports.eplug.Tests
{
    /// <summary>
    /// The client plugin joined as the ENVIS client joins it: requests go from the main window to the service,
    /// replies come back later, as from the network, when the test delivers them.
    /// </summary>
    public class ClientTests : IDisposable
    {
        private readonly Host host = new Host();
        private readonly Devices_Form form = new Devices_Form();
        /// <summary>
        /// Tests that need the reports window call SetMainThread with the main form first; the
        /// setting dialog test never does.
        /// </summary>
        private readonly IOnlineReportsPlugin client = Host.LoadPlugin(770);
        /// <summary>
        /// Request names in the order the main form sent them; the window tests compare this list.
        /// </summary>
        private readonly List<string> requests = new List<string>();
        /// <summary>
        /// Index of the first reply in host.Replies not yet handed to the client; setting it to
        /// Count skips replies made before the client asked for anything.
        /// </summary>
        private int delivered;

        public ClientTests()
        {
            // Each request passes through Queues.SerializeAndSend before the service's
            // ProcessMessage receives it through Connection.
            Queues toService = new Queues { Connection = m => host.Service.ProcessMessage(m, true, false) };
            // Only requests pass through here; the service's replies are collected by Host and
            // reach the client only through Deliver.
            form.ServiceConnection = m => { requests.Add(m.hd.Req); toService.SerializeAndSend(m); };
        }

        private FRM_Reports Window
        {
            // Null when no reports window is open; SingleOrDefault throws if two are open, so a
            // second window fails the test.
            get { return Application.OpenForms.OfType<FRM_Reports>().SingleOrDefault(); }
        }

        private void Deliver()
        {
            // Count is read again on every pass, so a reply added while the client handles an
            // earlier one is delivered in the same call.
            while (delivered < host.Replies.Count)
            {
                client.ProcessMessage(host.Replies[delivered++], false, false);
            }
        }

        public void Dispose()
        {
            // After the Escape test closes the window, Window is null and only the main form is
            // disposed.
            if (Window != null) Window.Dispose();
            form.Dispose();
        }

        [Fact]
        public void OpensTheReportsWindowOnceAndBringsItBack()
        {
            // The first call opens the window and sends exactly one REPORTS_GETALLLOOPS request.
            client.SetMainThread(form);
            FRM_Reports window = Window;
            Assert.Equal("ENVIS Reports", window.Text);
            Assert.Equal(new[] { "REPORTS_GETALLLOOPS" }, requests);

            window.WindowState = FormWindowState.Minimized;
            // A second call must reuse the same window and restore it from minimized to Normal.
            client.SetMainThread(form);
            Assert.Same(window, Window);
            Assert.Equal(FormWindowState.Normal, window.WindowState);
        }

        [Fact]
        public void TheServicesReplyFillsThePanel()
        {
            host.Request("REPORTS_ADDLOOP", Host.Setting());
            host.Request("REPORTS_ADDLOOP", Host.Setting("Office"));
            // Both add replies are marked as delivered, so the client only sees the reply to its
            // own REPORTS_GETALLLOOPS.
            delivered = host.Replies.Count;

            client.SetMainThread(form);
            Deliver();
            Assert.Equal(new[] { 1, 2 }, Window.PNL_rep.ListSetting.Select(s => s.ID));
            Assert.Equal("Energy", Window.PNL_rep.ListEmailGroups.Single().Name);
            ListView list = Window.PNL_rep.Controls.OfType<ListView>().Single();
            // Each list row carries its ReportSetting in Tag, and the rows follow the order of the
            // configurations.
            Assert.Equal(new[] { "Boiler", "Office" }, list.Items.Cast<ListViewItem>().Select(i => ((ReportSetting)i.Tag).MnameObjects[0].Object));
        }

        [Fact]
        public void ThePanelsActionsReachTheServiceAndComeBack()
        {
            client.SetMainThread(form);
            PNL_Reports panel = Window.PNL_rep;
            // Panel actions send requests through the main form; the panel changes only after
            // Deliver passes the service's reply back.
            panel.AddReport(Host.Setting());
            Deliver();
            Assert.True(panel.ListSetting.Single().enabled);

            panel.EnableReports(new List<int> { 1 }, false);
            Deliver();
            Assert.False(panel.ListSetting.Single().enabled);
            // The disabled state is also written to ReportsSetting.xml in the service's configs
            // folder.
            Assert.Contains("<enabled>false</enabled>", File.ReadAllText(host.Main.ConfigsFolderName + "ReportsSetting.xml"));

            panel.SendNow(new List<int> { 1 });
            // The mail file exists as soon as SendNow returns, before any reply is delivered.
            Assert.Single(host.Files("*.eml"));

            panel.RemoveReports(new List<int> { 1 });
            Deliver();
            Assert.Empty(panel.ListSetting);
        }

        [Fact]
        public void TheSettingDialogWritesWhatTheServiceReads()
        {
            ReportSetting setting = Host.Setting(evaluating: 6);
            setting.MnameObjects[0].SmpIdentify = new SmpIdentify { IdentifyString = "SMP-1", DeviceNo = 1 };
            // One group is selected and one is not; Apply must return only the selected one.
            List<EmailGroupS> groups = new List<EmailGroupS> { setting.SelectedEmailGroups[0], new EmailGroupS { Name = "Other" } };
            using (FRM_ReportSetting dialog = new FRM_ReportSetting(setting, groups))
            {
                ReportSetting applied = dialog.Apply();
                Assert.Equal(6, applied.EvaluatingTime);
                // The object's text joins the object, the measurement name, the identify string
                // and the device number.
                Assert.Equal("Boiler - Energy (SMP-1 #1)", applied.MnameObjects.Single().ToString());
                Assert.Equal(new[] { "Energy" }, applied.SelectedEmailGroups.Select(g => g.Name));
                Assert.Equal("Plant", applied.Databases.Single().DBName);
            }
            // A negative code, here -4, must also pass through the dialog unchanged.
            setting.EvaluatingTime = -4;
            using (FRM_ReportSetting dialog = new FRM_ReportSetting(setting, groups))
            {
                Assert.Equal(-4, dialog.Apply().EvaluatingTime);
            }
        }

        [Fact]
        public void CtrlRRefreshesAndEscapeCloses()
        {
            client.SetMainThread(form);
            FRM_Reports window = Window;
            // OnKeyDown is protected, so it is called through reflection on Control; Ctrl+R must
            // send a second REPORTS_GETALLLOOPS.
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, new object[] { new KeyEventArgs(Keys.Control | Keys.R) });
            Assert.Equal(new[] { "REPORTS_GETALLLOOPS", "REPORTS_GETALLLOOPS" }, requests);

            // ProcessDialogKey is protected as well; Escape must close the window, so Window is
            // null again.
            typeof(Form).GetMethod("ProcessDialogKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, new object[] { Keys.Escape });
            Assert.Null(Window);
        }
    }
}
