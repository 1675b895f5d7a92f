/*
 * Checks report creation and mailing end to end through Host. Scheduled runs come from loading
 * configurations whose next send is already due or a few seconds away, then waiting with a time
 * limit, so a stuck schedule fails an assert instead of hanging. Send-now runs go through
 * REPORTS_SENDNOW, whose reply carries a status text in ServiceMessage. Generated PDF and .eml
 * files are found under the host's work folder and read as text to check titles, object names,
 * file names and recipients. Each test uses its own Host, so files from other tests never count.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using QUADETOR.Remoting.Message;
using QUADETOR.Remoting.Structures;
using Xunit;

namespace EOnlineReports.eplug.Tests
{
    public class ReportTests
    {
        private static string SendNow(Host host, int id = 1)
        {
            // Host.Request returns the last collected reply, which here is the reply to this
            // request; only its status text is kept.
            return host.Request("REPORTS_SENDNOW", ids: new List<int> { id }).bd.ServiceMessage;
        }

        [Fact]
        public void ScheduledReportIsMadeMailedAndMovedOn()
        {
            Host host = new Host();
            ReportSetting setting = Host.Setting(evaluating: 1);
            setting.filename = "Boiler_%yyyy%";
            // Evaluating time 1 is hourly; a last send one hour and one minute ago makes the next
            // send one minute ago, so the report is already due.
            DateTime last = DateTime.Now.AddHours(-1).AddMinutes(-1);
            setting.LastSend = last;
            host.Load(setting);

            Stopwatch watch = Stopwatch.StartNew();
            ReportSetting sent;
            do
            {
                Thread.Sleep(100);
                sent = host.Request("REPORTS_GETALLLOOPS").bd.ListReportSetting[0];
            }
            while (sent.NextSend < DateTime.Now && watch.Elapsed < TimeSpan.FromSeconds(30));

            Assert.Equal(Result.State.OK, sent.ListResults.Single().Status);
            // The schedule moves in whole steps from the old last send, not from when the run
            // happened: last becomes last + 1 h and next becomes last + 2 h.
            Assert.Equal(last.AddHours(1), sent.LastSend);
            Assert.Equal(last.AddHours(2), sent.NextSend);
            string pdf = File.ReadAllText(host.Files("*.pdf").Single());
            // The PDF is read as raw content-stream text, so parentheses inside the object name
            // appear escaped with backslashes.
            Assert.Contains("(For evaluation purposes only) Tj", pdf);
            Assert.Contains("(Boiler - Energy \\(SMP-1 #1\\)) '", pdf);
            string mail = File.ReadAllText(host.Files("*.eml").Single());
            Assert.Contains("energy@example.com", mail);
            // %yyyy% in the file name becomes the current year.
            Assert.Contains("Boiler_" + DateTime.Now.Year + ".pdf", mail);
        }

        [Fact]
        public void ScheduledFailureIsMailedAndTheNextReportStillRuns()
        {
            Host host = new Host();
            ReportSetting noDatabase = Host.Setting(evaluating: 1);
            // With no database the first run fails; the second configuration falls due about three
            // seconds later, and its mail shows the failure did not stop the schedule.
            noDatabase.Databases.Clear();
            noDatabase.LastSend = DateTime.Now.AddHours(-1).AddMinutes(-1);
            ReportSetting later = Host.Setting(evaluating: 1);
            later.LastSend = DateTime.Now.AddHours(-1).AddSeconds(3);
            host.Load(noDatabase, later);

            Stopwatch watch = Stopwatch.StartNew();
            while (host.Files("*.eml").Length < 2 && watch.Elapsed < TimeSpan.FromSeconds(20)) Thread.Sleep(100);

            string[] mails = host.Files("*.eml").Select(File.ReadAllText).ToArray();
            // The failure is itself mailed, with the text 'No database set'; the other mail
            // carries the report file.
            Assert.Single(mails, m => m.Contains("No database set"));
            Assert.Single(mails, m => m.Contains("Daily report.pdf"));
        }

        [Fact]
        public void EnablingAnEnabledReportSchedulesItOnce()
        {
            Host host = new Host();
            ReportSetting setting = Host.Setting(evaluating: 1);
            // Due two seconds after loading; enabling it again must not add a second run, so after
            // five seconds there is one mail and the next send is one step ahead.
            DateTime last = DateTime.Now.AddHours(-1).AddSeconds(2);
            setting.LastSend = last;
            host.Load(setting);
            host.Request("REPORTS_ENABLEDISABLELOOP", ids: new List<int> { 1 }, enable: true);

            Thread.Sleep(5000);
            ReportSetting sent = host.Request("REPORTS_GETALLLOOPS").bd.ListReportSetting[0];
            Assert.Single(host.Files("*.eml"));
            Assert.Equal(last.AddHours(2), sent.NextSend);
        }

        [Fact]
        public void SendNowMailsTheReportNamedFromThePlaceholders()
        {
            Host host = new Host();
            ReportSetting setting = Host.Setting();
            // %yyyy%%MM%%dd% becomes today's date, and %OB% becomes the object alias without its
            // space, so 'Boiler room' gives 'Boilerroom'.
            setting.filename = "Energy_%yyyy%%MM%%dd%_%OB%";
            setting.MnameObjects[0].ObjectAlias = "Boiler room";
            host.Request("REPORTS_ADDLOOP", setting);

            Assert.Equal("Report Succesfully send", SendNow(host));
            string name = "Energy_" + DateTime.Now.ToString("yyyyMMdd") + "_Boilerroom.pdf";
            Assert.Single(host.Files("*" + name));
            Assert.Contains(name, File.ReadAllText(host.Files("*.eml").Single()));
        }

        [Fact]
        public void SendNowUnknownConfiguration()
        {
            // The fresh host holds no configuration with ID 4.
            Assert.Equal("Report configuration not found", SendNow(new Host(), 4));
        }

        [Fact]
        public void SendNowWithoutTheDatabaseOrTheObjectsFails()
        {
            Host host = new Host();
            ReportSetting missingDatabase = Host.Setting();
            // This configuration names a database with no file in Databases, and the next one an
            // object with no record; both fail before any mail is written.
            missingDatabase.Databases[0].DBName = "Missing";
            host.Request("REPORTS_ADDLOOP", missingDatabase);
            host.Request("REPORTS_ADDLOOP", Host.Setting("Unknown object"));

            Assert.Equal("Failed to create report", SendNow(host, 1));
            Assert.Equal("Failed to create report", SendNow(host, 2));
            Assert.Empty(host.Files("*.eml"));
        }

        [Fact]
        public void SendNowReportsTheMailError()
        {
            Host host = new Host("<Name>Energy</Name>");
            ReportSetting setting = Host.Setting();
            // The host's group has no addresses and this configuration's list is cleared too, so
            // the mail step finds no recipients.
            setting.SelectedEmailGroups[0].MailList.Clear();
            host.Request("REPORTS_ADDLOOP", setting);

            Assert.Equal("Report: No recipients", SendNow(host));
        }

        [Fact]
        public void ReportDefinitionsFromTheDatabaseAndFromAUserFile()
        {
            Host host = new Host();
            ReportSetting fromDatabase = Host.Setting();
            // ReportType 2 takes the definition by path from the database's Reports.RepCfgs tree,
            // and ReportType 1 from the XML file at ReportUserPath; the third configuration keeps
            // the default type with a path that matches nothing.
            fromDatabase.ReportType = 2;
            fromDatabase.ReportPath = new[] { "Plant", "Monthly energy" };
            host.Request("REPORTS_ADDLOOP", fromDatabase);
            string userFile = Path.Combine(host.Work, "User.xml");
            File.WriteAllText(userFile, "<SettingTreeNode><Node Name='Mine'><Data Title='My yearly report' Period='Year' /></Node></SettingTreeNode>");
            ReportSetting fromFile = Host.Setting("Office");
            fromFile.ReportType = 1;
            fromFile.ReportUserPath = userFile;
            fromFile.ReportPath = new[] { "Mine" };
            host.Request("REPORTS_ADDLOOP", fromFile);
            ReportSetting unknown = Host.Setting();
            unknown.ReportPath = new[] { "No such report" };
            host.Request("REPORTS_ADDLOOP", unknown);

            Assert.Equal("Report Succesfully send", SendNow(host, 1));
            Assert.Equal("Report Succesfully send", SendNow(host, 2));
            Assert.Equal("Failed to create report", SendNow(host, 3));
            // A monthly period ends at the start of the current month and starts one month
            // earlier.
            DateTime month = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            string monthly = File.ReadAllText(host.Files("*Monthly energy.pdf").Single());
            Assert.Contains("(Plant monthly energy) '", monthly);
            Assert.Contains(string.Format("(Range: {0:yyyy-MM-dd HH:mm} - {1:yyyy-MM-dd HH:mm}) '", month.AddMonths(-1), month), monthly);
            // Each report file is named after the last element of its report path.
            Assert.Contains("(My yearly report) '", File.ReadAllText(host.Files("*Mine.pdf").Single()));
        }

        [Fact]
        public void StoredReportIsCopiedToTheStoreFolder()
        {
            Host host = new Host();
            ReportSetting setting = Host.Setting();
            setting.StoreReports = true;
            setting.StoreFolder = Path.Combine(host.Work, "Store");
            host.Request("REPORTS_ADDLOOP", setting);

            Assert.Equal("Report Succesfully send", SendNow(host));
            // Stored copies go into a Reports subfolder of StoreFolder, named from the report
            // path.
            Assert.True(File.Exists(setting.StoreFolder + "\\Reports\\Daily report.pdf"));
        }
    }
}
