/*
 * Checks how the service plugin handles each request through Host.Request: adding, editing,
 * removing, listing, enabling and disabling configurations, and the BACKUP_SAVE and
 * REPORTS_LOADLOOPS pair used for backups. Replies carry the configuration list and the email
 * groups, so asserts read them straight from the reply. Saving is checked by reading
 * ReportsSetting.xml in the configs folder, or by starting a second plugin on the same folder and
 * asking it for BACKUP_SAVE. A theory pins how each evaluating time code sets the next send.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QUADETOR.Remoting.Message;
using QUADETOR.Remoting.Structures;
using Xunit;

namespace EOnlineReports.eplug.Tests
{
    public class ServicePluginTests
    {
        [Fact]
        public void AddGivesNextFreeIdSchedulesAndSaves()
        {
            Host host = new Host();
            host.Request("REPORTS_ADDLOOP", Host.Setting());
            Msg reply = host.Request("REPORTS_ADDLOOP", Host.Setting("Office"));

            // IDs start at 1 and each add takes the next free one.
            Assert.Equal(new[] { 1, 2 }, reply.bd.ListReportSetting.Select(s => s.ID));
            ReportSetting added = reply.bd.ListReportSetting[1];
            // A new configuration counts as sent now, so daily evaluation puts the next send at
            // tomorrow's send time.
            Assert.InRange(added.LastSend, DateTime.Now.AddMinutes(-1), DateTime.Now);
            Assert.Equal(DateTime.Today.AddDays(1).AddHours(6), added.NextSend);
            Assert.Equal("energy@example.com", reply.bd.ListEmailGroups.Single().MailList.Single().EmailAddr);
            Assert.Contains("<MName>Energy</MName>", File.ReadAllText(host.Main.ConfigsFolderName + "ReportsSetting.xml"));
        }
    
        [Fact]
        public void AddWithoutReportSettingAddsNothing()
        {
            Host host = new Host();
            // With no ReportSetting in the body, nothing is added and the list stays empty.
            Assert.Empty(host.Request("REPORTS_ADDLOOP").bd.ListReportSetting);
        }

        [Fact]
        public void EditKeepsEnabledLastSendAndResultsAndRecomputesNextSend()
        {
            Host host = new Host();
            ReportSetting added = host.Request("REPORTS_ADDLOOP", Host.Setting()).bd.ListReportSetting[0];
            host.Request("REPORTS_ENABLEDISABLELOOP", ids: new List<int> { 1 }, enable: false);

            ReportSetting edited = Host.Setting("Office", evaluating: -3);
            edited.ID = 1;
            edited.enabled = true;
            edited.LastSend = DateTime.MinValue;
            edited.ListResults = new List<Result> { new Result(Result.State.Error, DateTime.Now, "edited", "") };
            // The edit takes the new content but keeps the stored enabled flag, last send and
            // results (none here) instead of the request's; the next send is then worked out again
            // from the kept last send.
            ReportSetting stored = host.Request("REPORTS_EDITLOOP", edited).bd.ListReportSetting.Single();

            Assert.Equal("Office", stored.MnameObjects[0].Object);
            Assert.False(stored.enabled);
            Assert.Equal(added.LastSend, stored.LastSend);
            Assert.Empty(stored.ListResults);
            // -3 is monthly: the first day of the month after the last send, at the 06:00 send
            // time.
            Assert.Equal(new DateTime(added.LastSend.Year, added.LastSend.Month, 1, 6, 0, 0).AddMonths(1), stored.NextSend);
        }

        [Fact]
        public void RemoveByIdsAndRemoveAll()
        {
            Host host = new Host();
            for (int i = 0; i < 3; i++) host.Request("REPORTS_ADDLOOP", Host.Setting());

            // ID 7 does not exist and is ignored; the remaining configurations keep their IDs.
            Assert.Equal(new[] { 1, 3 }, host.Request("REPORTS_REMOVELOOP", ids: new List<int> { 2, 7 }).bd.ListReportSetting.Select(s => s.ID));
            // The next add fills the freed ID 2 instead of taking 4.
            Assert.Equal(new[] { 1, 2, 3 }, host.Request("REPORTS_ADDLOOP", Host.Setting()).bd.ListReportSetting.Select(s => s.ID).OrderBy(i => i));
            Assert.Empty(host.Request("REPORTS_REMOVEALL").bd.ListReportSetting);
            // A new plugin on the same folder also finds nothing, so the removal was saved.
            Assert.Empty(host.NewService().ProcessMessage(new Msg("BACKUP_SAVE"), false, true).bd.ListReportSetting);
        }

        [Fact]
        public void ListsAllOrTheChosenConfigurations()
        {
            Host host = new Host();
            host.Request("REPORTS_ADDLOOP", Host.Setting());
            host.Request("REPORTS_ADDLOOP", Host.Setting("Office"));

            Assert.Equal(2, host.Request("REPORTS_GETALLLOOPS").bd.ListReportSetting.Count);
            // Unknown ID 5 is skipped; the reply holds only configuration 2, together with the
            // groups.
            Msg chosen = host.Request("REPORTS_GETSETTING", ids: new List<int> { 2, 5 });
            Assert.Equal("Office", chosen.bd.ListReportSetting.Single().MnameObjects[0].Object);
            Assert.Single(chosen.bd.ListEmailGroups);
        }

        [Fact]
        public void DisableAndEnableAgainRecomputesNextSend()
        {
            Host host = new Host();
            host.Request("REPORTS_ADDLOOP", Host.Setting(evaluating: 5));

            Assert.False(host.Request("REPORTS_ENABLEDISABLELOOP", ids: new List<int> { 1 }, enable: false).bd.ListReportSetting[0].enabled);
            ReportSetting enabled = host.Request("REPORTS_ENABLEDISABLELOOP", ids: new List<int> { 1 }, enable: true).bd.ListReportSetting[0];
            Assert.True(enabled.enabled);
            // Enabling again sets the next send to the last send plus the evaluating time, here 5
            // hours.
            Assert.Equal(enabled.LastSend.AddHours(5), enabled.NextSend);
        }

        [Fact]
        public void ANewPluginLoadsTheSavedConfigurations()
        {
            Host host = new Host();
            host.Request("REPORTS_ADDLOOP", Host.Setting());
            host.Request("REPORTS_ADDLOOP", Host.Setting("Office", enabled: false));

            // The new plugin has only the saved file to go on; the third argument true makes
            // BACKUP_SAVE return its configurations as a reply.
            List<ReportSetting> loaded = host.NewService().ProcessMessage(new Msg("BACKUP_SAVE"), false, true).bd.ListReportSetting;
            Assert.Equal(new[] { "Boiler", "Office" }, loaded.Select(s => s.MnameObjects[0].Object));
            Assert.Equal(new[] { true, false }, loaded.Select(s => s.enabled));
        }

        [Fact]
        public void AnUnreadableSettingsFileIsNotSavedOver()
        {
            Host host = new Host();
            string file = host.Main.ConfigsFolderName + "ReportsSetting.xml";
            // After a new plugin loads this file, which cannot be parsed, the file is left
            // unchanged rather than saved over with an empty list.
            File.WriteAllText(file, "<MsgBody><ListReportSetting><ReportSetting><ID>1</ID>");

            host.NewService();
            Assert.Equal("<MsgBody><ListReportSetting><ReportSetting><ID>1</ID>", File.ReadAllText(file));
        }

        [Fact]
        public void BackupSaveReturnsAllAndLoadLoopsLoadsThem()
        {
            Host host = new Host();
            host.Request("REPORTS_ADDLOOP", Host.Setting());
            Msg backup = host.Service.ProcessMessage(new Msg("BACKUP_SAVE"), false, true);
            // With the third argument false, BACKUP_SAVE returns null.
            Assert.Null(host.Service.ProcessMessage(new Msg("BACKUP_SAVE"), false, false));

            Host other = new Host();
            // Renaming the request turns the backup's body into the other host's configurations.
            backup.hd.Req = "REPORTS_LOADLOOPS";
            other.Service.ProcessMessage(backup, true, false);
            Assert.Equal("Boiler", other.Request("REPORTS_GETALLLOOPS").bd.ListReportSetting.Single().MnameObjects[0].Object);
        }

        /// <summary>
        /// Codes: -1 gives the next day, -2 the Monday after, -3 the first of the next month, -4
        /// the first of the next quarter (even across a year end), -5 the first of the next year, a
        /// positive n adds n hours to the last send, and 0 gives DateTime.MinValue.
        /// </summary>
        [Theory]
        [InlineData(-1, "2030-05-14 10:00", "2030-05-15 06:30")]
        [InlineData(-2, "2030-05-14 10:00", "2030-05-20 06:30")]
        [InlineData(-3, "2030-05-14 10:00", "2030-06-01 06:30")]
        [InlineData(-4, "2030-05-14 10:00", "2030-07-01 06:30")]
        [InlineData(-4, "2030-11-14 10:00", "2031-01-01 06:30")]
        [InlineData(-5, "2030-05-14 10:00", "2031-01-01 06:30")]
        [InlineData(5, "2030-05-14 10:00", "2030-05-14 15:00")]
        [InlineData(0, "2030-05-14 10:00", "0001-01-01 00:00")]
        public void NextSendFollowsTheEvaluatingTime(int evaluating, string last, string next)
        {
            Host host = new Host();
            ReportSetting setting = Host.Setting(evaluating: evaluating, enabled: false);
            setting.LastSend = DateTime.Parse(last);
            // Only the time of day of SendTime is used; its date plays no part in the results.
            setting.SendTime = DateTime.Parse("2000-01-01 06:30");
            host.Load(setting);

            Assert.Equal(DateTime.Parse(next), host.Request("REPORTS_GETALLLOOPS").bd.ListReportSetting[0].NextSend);
        }
    
        [Fact]
        public void VersionInformationNamesTheAssemblyItsRevisionAndDate()
        {
            Assert.Equal("EOnlineReports.eplug rev. 17692 (2026/07/29 08:15:24) R", VersionInformation.FullVersionInfo);
        }
    }
}
