/*
 * Sets up a service plugin (ID 769) in a fresh temporary work folder that holds an email groups
 * file and one database file, and lets tests send it messages directly. Messages the service sends
 * through its main thread's queue connection are collected in Replies, and Request returns the
 * last one collected. Setting builds the starting configuration, which matches the database's
 * Boiler record and the Energy email group. NewService loads a further plugin on the same main
 * thread and configs folder, which is how tests check what was saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ENVIS.Facade;
using ENVIS.Online;
using QUADETOR.Remoting.Message;
using QUADETOR.Remoting.Structures;

namespace EOnlineReports.eplug.Tests
{
    /// <summary>
    /// Joins the plugins as the ENVIS hosts do: the service stand-in on a new working folder, plugins found by ID.
    /// </summary>
    public class Host
    {
        /// <summary>
        /// The GUID in the folder name keeps each Host's files apart; the folder is never deleted
        /// here.
        /// </summary>
        public readonly string Work = Path.Combine(Path.GetTempPath(), "eplug-" + Guid.NewGuid().ToString("N"));
        public readonly ServiceMainThread Main;
        public readonly IOnlineReportsPlugin Service;
        public readonly List<Msg> Replies = new List<Msg>();

        /// <summary>
        /// The default is the inner XML of one EmailGroupS element; passing only a Name element
        /// gives a group with no addresses.
        /// </summary>
        public Host(string emailGroups = "<Name>Energy</Name><MailList><Email><EmailAddr>energy@example.com</EmailAddr></Email></MailList>")
        {
            Directory.CreateDirectory(Path.Combine(Work, "Configs"));
            File.WriteAllText(Path.Combine(Work, "Configs", "EmailGroups.xml"), "<ArrayOfEmailGroupS><EmailGroupS>" + emailGroups + "</EmailGroupS></ArrayOfEmailGroupS>");
            Directory.CreateDirectory(Path.Combine(Work, "Databases"));
            // Two device records and one report definition tree under the Reports.RepCfgs key,
            // which the ReportType 2 test reads by path.
            File.WriteAllText(Path.Combine(Work, "Databases", "Plant.xml"), @"<Database>
  <Record Object='Boiler' DeviceNo='1' Identify='SMP-1' MeasName='Energy' />
  <Record Object='Office' DeviceNo='2' Identify='SMP-2' MeasName='Energy' />
  <Setting Key='Reports.RepCfgs'><ENVISSettings><Reports Name='Reports'><Node Name='Plant'>
    <Node Name='Monthly energy'><Data Title='Plant monthly energy' Period='Month' /></Node></Node></Reports></ENVISSettings></Setting>
</Database>");
            Main = new ServiceMainThread(Work);
            // Adding here and reading in Request both lock the list, so a reply added from another
            // thread does not overlap a read.
            Main.queues.Connection = m => { lock (Replies) Replies.Add(m); };
            // NewService ties the plugin to Main, so it can only run after Main and its connection
            // are set.
            Service = NewService();
        }

        /// <summary>Loads configurations as a backup restore does (REPORTS_LOADLOOPS).</summary>
        public void Load(params ReportSetting[] settings)
        {
            Msg load = new Msg("REPORTS_LOADLOOPS");
            load.bd.ListReportSetting = settings.ToList();
            Service.ProcessMessage(load, true, false);
        }

        public static IOnlineReportsPlugin LoadPlugin(int id)
        {
            // First throws if no type carries the ID; attributes are read without inheritance, so
            // only the type's own attribute counts.
            Type type = typeof(ReportsServicePlugin).Assembly.GetTypes()
                .First(t => t.GetCustomAttributes(typeof(PluginIDAttribute), false).Cast<PluginIDAttribute>().Any(a => a.ID == id));
            // The true argument lets a non-public parameterless constructor be used.
            return (IOnlineReportsPlugin)Activator.CreateInstance(type, true);
        }

        public IOnlineReportsPlugin NewService()
        {
            IOnlineReportsPlugin service = LoadPlugin(769);
            // Every plugin made here shares Main, so a second plugin loads what an earlier one
            // saved to the same configs folder.
            service.SetMainThread(Main);
            service.Load();
            return service;
        }

        /// <summary>Sends a client request to the service and returns the last reply.</summary>
        public Msg Request(string req, ReportSetting setting = null, List<int> ids = null, bool enable = false)
        {
            Msg Mes = new Msg(req);
            Mes.bd.ReportSetting = setting;
            Mes.bd.ListInt = ids;
            Mes.bd.Bool = enable;
            // The result is whatever reply was collected last, which is an older one if this
            // request produced none.
            Service.ProcessMessage(Mes, true, false);
            lock (Replies) return Replies.LastOrDefault();
        }

        public static ReportSetting Setting(string obj = "Boiler", int evaluating = -1, bool enabled = true)
        {
            // Defaults: evaluating time -1, which the NextSend theory shows is daily, a send at
            // 06:00, and the report path 'Daily report'.
            ReportSetting setting = new ReportSetting { enabled = enabled, EvaluatingTime = evaluating, SendTime = DateTime.Today.AddHours(6), ReportPath = new[] { "Daily report" } };
            setting.Databases = new List<ToDB> { new ToDB { SQLServerName = "localhost", DBName = "Plant" } };
            setting.MnameObjects = new List<MnameObject> { new MnameObject { Object = obj, MName = "Energy" } };
            setting.SelectedEmailGroups = new List<EmailGroupS> { new EmailGroupS { Name = "Energy", MailList = { new Email { EmailAddr = "energy@example.com" } } } };
            return setting;
        }

        public string[] Files(string pattern)
        {
            // Searches every subfolder, so reports and mails are found wherever the service writes
            // them under the work folder.
            return Directory.GetFiles(Work, pattern, SearchOption.AllDirectories);
        }
    }
}
