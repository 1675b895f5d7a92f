/*
 * Schedules, builds and mails PDF reports for a set of report settings held in a dictionary keyed
 * by ID, and saves the whole set to an XML file after almost every change. ProcessMessage turns
 * REPORTS_* requests into calls that add, edit, remove, enable, list or send settings at once, and
 * replies with the full list when asked. Each enabled setting has an entry in a time-sorted launch
 * list, and a one-shot timer is armed for the earliest entry; when it fires, the due entries are
 * taken out and each setting goes to GenerateReport on its own thread. GenerateReport works out
 * the report period from NextSend, exports and mails the PDF with retries and a backup folder,
 * then moves LastSend forward and calls Complete, which computes the next NextSend and queues the
 * next launch. List_Lock guards the dictionary, and SetMainThread must run first because files,
 * folders and mail all go through main.
 */
using DevExpress.XtraPrinting;
using ENVIS.Facade;
using ENVIS.Model;
using ENVIS.Online;
using KMB.Remoting.Message;
using KMB.Remoting.Structures;
using KMB.Types;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using System.Text.RegularExpressions;
using EOnlineReports.eplug.Resources;

namespace EOnlineReports.eplug
{
    [PluginDescAttribute("ENVIS.Online Reporting", "Reporting service")]
    [PluginDescAttribute("cs", "ENVIS.Online protokoly", "Služba pro zasílání protokolů")]
    public partial class Reports : IEOnlineReportPlugin
    {
        static object DB_Lock = new object();
        public static readonly ILog ServiceLog = LogManager.GetLogger(typeof(Reports));

        // Fields
        public const int seconds = 1000;
        public const int minutes = 60000;
        public const int hours = 3600000;
        /// <summary>
        /// Settings keyed by their ID; the int IDs used by most methods widen to this long key. The
        /// dictionary holds the same setting objects that GetReportSetting returns, so a thread
        /// running GenerateReport sees NextSend change when SetTime updates the entry.
        /// </summary>
        private Dictionary<long, ReportSetting> Dict = new Dictionary<long, ReportSetting>(); //uchování informací o logerech, které jsou právě zpracovávány
        /// <summary>
        /// Guards Dict; C# lock is re-entrant, so methods that take it and then call other methods
        /// that take it again on the same thread do not block.
        /// </summary>
        private object List_Lock = new object();
        /// <summary>
        /// Joined to main.ConfigsFolderName by plain string concatenation, with no separator added,
        /// in Load and Save.
        /// </summary>
        private string FileName = @"ReportsSetting.xml";
        /// <summary>
        /// Set only by SetMainThread; ProcessMessage does nothing until it is set, and Load, Save
        /// and the mail and folder helpers dereference it.
        /// </summary>
        private ServiceMainThread main;
        //naplánování práce
        private OperationTimer MainTimer = new OperationTimer();
        // Seznam časů
        private ListLaunchTimes list = new ListLaunchTimes();

        // Public

        public Msg ProcessMessage(Msg Mes, bool reply, bool rtrn)
        {
            // Messages that arrive before SetMainThread are dropped and get no reply.
            if (this.main == null)
            {
                return null;
            }
            // Each branch compares the Req string exactly. Those that change state send back the
            // same message, with ListReportSetting replaced by all settings, only when reply is
            // true.
            if (Mes.hd.Req == "REPORTS_ADDLOOP")
            {
                this.AddReportSetting(Mes);
                if (reply)
                {
                    // The reply goes out through main.queues on the incoming message object, so
                    // the caller's header is kept and only the setting list is replaced.
                    Mes.bd.ListReportSetting = this.GetAllReportSetting(Mes);
                    this.main.queues.SerializeAndSend(Mes);
                }
            }
            else if (Mes.hd.Req == "REPORTS_LOADLOOPS")
            {
                // Loaded settings are added next to the existing ones with new IDs, and no reply
                // is sent even when reply is true.
                this.LoadFromStructure(Mes.bd);
            }
            else if (Mes.hd.Req == "REPORTS_EDITLOOP")
            {
                this.EditReportSetting(Mes);
                if (reply)
                {
                    Mes.bd.ListReportSetting = this.GetAllReportSetting(Mes);
                    this.main.queues.SerializeAndSend(Mes);
                }
            }
            else if (Mes.hd.Req == "REPORTS_REMOVELOOP")
            {
                this.RemoveReportSetting(Mes);
                if (reply)
                {
                    Mes.bd.ListReportSetting = this.GetAllReportSetting(Mes);
                    this.main.queues.SerializeAndSend(Mes);
                }
            }
            else if (Mes.hd.Req == "REPORTS_GETALLLOOPS")
            {
                if (reply)
                {
                    Mes.bd.ListReportSetting = this.GetAllReportSetting(Mes);
                    this.main.queues.SerializeAndSend(Mes);
                }
            }
            else if (Mes.hd.Req == "REPORTS_GETSETTING")
            {
                // Unlike the other requests, this one replies whatever reply says, and carries
                // only the settings whose IDs are in the message's ListInt.
                Mes.bd.ListReportSetting = this.GetReportSetting(Mes);
                this.main.queues.SerializeAndSend(Mes);
            }
            else if (Mes.hd.Req == "REPORTS_ENABLEDISABLELOOP")
            {
                this.EnableDisableReportSetting(Mes);
                if (reply)
                {
                    Mes.bd.ListReportSetting = this.GetAllReportSetting(Mes);
                    this.main.queues.SerializeAndSend(Mes);
                }
            }
            else if (Mes.hd.Req == "REPORTS_SENDNOW")
            {
                // SendNow sends its own status messages, one per requested ID, so nothing is sent
                // here.
                this.Report_SendNow(Mes);
            }
            else if (Mes.hd.Req == "REPORTS_REMOVEALL")
            {
                // Removes every setting and launch entry; the result is an empty list, which the
                // reply then carries.
                RemoveAll();
                if (reply)
                {
                    Mes.bd.ListReportSetting = this.GetAllReportSetting(Mes);
                    this.main.queues.SerializeAndSend(Mes);
                }
            }
            else if (Mes.hd.Req == "BACKUP_SAVE") {
                // Builds a new message holding the current settings, copied under List_Lock so a
                // concurrent change cannot alter the dictionary during the loop.
                Msg nn = new Msg();
                nn.bd = new MsgBody();
                nn.bd.ListReportSetting = new List<ReportSetting>();
                lock (List_Lock)
                {
                    foreach (KeyValuePair<long, ReportSetting> a in Dict)
                    {
                        nn.bd.ListReportSetting.Add(a.Value);
                    }
                }
                // The snapshot is handed back only when rtrn is true; otherwise it is built and
                // thrown away.
                if (rtrn) {
                    return nn;
                }
            }
            // Every request except a BACKUP_SAVE with rtrn true ends here, so the return value is
            // null for them.
            return null;
        }

        #region Plánování
        
        /// <summary>
        /// Nastaví interval na hodnotu -Time- do -OperID- timeru
        /// </summary>
        private void SetTimer()
        {
            // Any exception here is swallowed, so a failure leaves the timer unarmed until the
            // next AddToLaunchTimes or LaunchOperation call arms it again.
            try
            {
                // One-shot mode: the timer fires once and is armed again from LaunchOperation
                // after the due entries have been taken out.
                this.MainTimer.AutoReset = false;
                long next = list.GetNextDownloadTime();
                // -1 means the launch list is empty; the timer is not restarted, and the next Add,
                // Edit, enable or Complete arms it again through AddToLaunchTimes.
                if (next == -1)
                {
                    return;
                }
                // Ticks are 100 ns units. For example, an entry 30 s in the future gives
                // 300,000,000 ticks, which become 30,000 ms below.
                next -= DateTime.Now.Ticks;
                long milisec = (long)new TimeSpan(next).TotalMilliseconds;  //perioda v milisec
                // An overdue entry, such as one restored from file with an old LastSend, gets a 1
                // ms wait, so it runs almost at once.
                if (milisec <= 0)
                {
                    milisec = 1;
                }
                // System.Timers.Timer accepts intervals from above zero up to Int32.MaxValue ms
                // (about 24.8 days). A later entry fires early, GetNextTimes returns null because
                // nothing is due, and the timer is armed again for the remaining time.
                if (milisec > int.MaxValue)
                {
                    milisec = int.MaxValue;
                }
                // Assigned on every arm because OperationTimer.Done clears Elapsed each time it
                // fires.
                this.MainTimer.Elapsed = LaunchOperation;
                this.MainTimer.SetIntervalAndStart(milisec);
            }
            catch (Exception)
            {
            }
        } //Nastaví interval na hodnotu -Time- do -OperID- timeru
        /// <summary>
        /// Zahájí operaci v přepočtených časech
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="arg"></param>
        private void LaunchOperation(object sender, EventArgs arg)
        {
            // Takes and removes every entry due now (within one second of the earliest), or
            // returns null when the earliest entry is still in the future.
            List<LaunchTimes> List = list.GetNextTimes();
            // Arms the timer for the remaining entries before the reports start, so long report
            // runs do not delay later launches.
            SetTimer();
            if (List == null)
            {
                return;
            }
            ThreadStart startup;
            foreach (LaunchTimes item in List)
            {
                startup = null;
                {
                    ReportSetting set = null;
                    // OperIdent[1] holds the setting ID; an entry whose setting was removed in the
                    // meantime is skipped.
                    set = GetReportSetting(item.OperIdent[1]);
                    if (set != null)
                    {
                        if (set != null)
                        {
                            startup = delegate()
                            {
                                this.GenerateReport(set);
                            };
                        }
                        // Each due setting runs on its own thread. Its next launch is queued again
                        // only when GenerateReport reaches Complete, so a disabled setting drops
                        // out of the schedule.
                        new Thread(startup).Start();
                    }
                }
            }
        } //Zahájí operaci v přepočtených časech
        /// <summary>
        /// Přidá čas do seznamu LaunchTimes 
        /// </summary>
        /// <param name="lch">Informace o operaci</param>
        private void AddToLaunchTimes(LaunchTimes lch)
        {
            // Inserts the entry in time order, then arms the timer again so that a new earliest
            // entry shortens the current wait.
            list.Add_My(lch);
            SetTimer();
        }
        /// <summary>
        /// Nastaví další čas v seznamu Dict na hodnotu z Mes
        /// </summary>
        /// <param name="Mes"></param>
        /// <returns></returns>
        public void SetNextDownloadTime(Msg Mes)
        {
            if (Mes != null && Mes.hd != null && Mes.bd != null)
            {
                // The setting ID is read from the message's Int value.
                long OperID = Mes.bd.Int;
                SetNextDownloadTime(OperID);
            }
        }
        /// <summary>
        /// Nastaví další čas v seznamu Dict na hodnotu z OperID
        /// </summary>
        /// <param name="OperID"></param>
        /// <returns></returns>
        public void SetNextDownloadTime(long OperID)
        {
            lock (List_Lock)
            {
                if (Dict.ContainsKey(OperID))
                {
                    // NextSend is worked out again from the stored LastSend; the launch list is
                    // not touched, so a queued launch keeps its old time.
                    Dict[OperID].NextSend = CalculateLaunchTime(Dict[OperID]);
                }
            }
        }
        /// <summary>
        /// Vrací další čas stahování
        /// </summary>
        /// <param name="OperID"></param>
        /// <returns></returns>
        public DateTime GetNextDownloadTime(Msg Mes)
        {
            if (Mes != null && Mes.hd != null && Mes.bd != null)
            {
                long OperID = Mes.bd.Int;
                return GetNextDownloadTime(OperID);
            }
            // DateTime.MinValue stands for a missing message or unknown ID; the long overload
            // returns the same for an unknown ID.
            return DateTime.MinValue;
        }
        /// <summary>
        /// Vrací další čas stahování
        /// </summary>
        /// <param name="OperID"></param>
        /// <returns></returns>
        public DateTime GetNextDownloadTime(long OperID)
        {
            lock (List_Lock)
            {
                if (Dict.ContainsKey(OperID))
                {
                    return Dict[OperID].NextSend;
                }
            }
            return DateTime.MinValue;
        }
        /// <summary>
        /// Vrací čas po dalším stahování
        /// </summary>
        /// <param name="OperID"></param>
        /// <returns></returns>
        public DateTime GetAfterNextDownloadTime(int OperID)
        {
            lock (List_Lock)
            {
                if (Dict.ContainsKey(OperID))
                {
                    // Passes NextSend as the last send time, which gives the slot after the next
                    // one. GenerateReport uses it to skip periods whose following slot has already
                    // passed.
                    return CalculateLaunchTime(Dict[OperID].SendTime, Dict[OperID].NextSend, Dict[OperID].EvaluatingTime);
                }
            }
            // DateTime.MaxValue for an unknown ID makes GenerateReport treat the slot as current
            // and send it.
            return DateTime.MaxValue;
        }

        /// <summary>
        /// Vrací další čas stahování TICKS
        /// </summary>
        /// <param name="OperID"></param>
        /// <returns></returns>
        public long GetNextDownloadTimeTicks(long OperID)
        {
            // An unknown ID gives the ticks of DateTime.MinValue, which is 0.
            return GetNextDownloadTime(OperID).Ticks;
        }
        /// <summary>
        /// Vrací další čas stahování TICKS
        /// </summary>
        /// <param name="OperID"></param>
        /// <returns></returns>
        public long GetNextDownloadTimeTicks(Msg Mes)
        {
            return GetNextDownloadTime(Mes).Ticks;
        }

        /// <summary>
        /// Aktualizuje operaci
        /// </summary>
        /// <param name="item"></param>
        private void Complete(ReportSetting setting)
        {
            // Works out the next NextSend from the setting's current LastSend and queues a launch
            // only when the setting is enabled. Every GenerateReport path that keeps the setting
            // running ends here.
            if (setting != null)
            {
                lock (List_Lock)
                {
                    if (Dict.ContainsKey(setting.ID))
                    {
                        DateTime evalTime = CalculateLaunchTime(setting);
                        Dict[setting.ID].NextSend = evalTime;
                        // A disabled setting still gets a new NextSend but no launch entry, so it
                        // never runs until DisableEnable turns it back on.
                        if (Dict[setting.ID].enabled)
                        {
                            AddToLaunchTimes(new LaunchTimes(setting.ID, evalTime.Ticks));
                        }
                    }
                }
            }
            // Saves even when the setting is null or unknown, so the file always matches the
            // dictionary after this call.
            this.Save();
        } //Aktualizuje načtenou skupinu, přepočítá následující čas poslední Log
        /// <summary>
        /// Nastaví čas na aktuální
        /// </summary>
        /// <param name="ID"></param>
        public void SetTime(int ID)
        {
            lock (List_Lock)
            {
                if (Dict.ContainsKey(ID) && Dict[ID] != null)
                {
                    // Marks a send as done now; NextSend is then worked out from this time.
                    // GenerateReport uses it when CreateReport's InfoClass has SetTime 0.
                    Dict[ID].LastSend = DateTime.Now;
                    SetNextDownloadTime(ID);
                }
            }
            this.Save();
        }
        /// <summary>
        /// Nastaví čas na zadanou hodnotu
        /// </summary>
        /// <param name="ID"></param>
        /// <param name="Last"></param>
        public void SetTime(int ID, DateTime Last)
        {
            lock (List_Lock)
            {
                if (Dict.ContainsKey(ID) && Dict[ID] != null)
                {
                    // GenerateReport passes the old LastSend to repeat the same slot, or NextSend
                    // to move on by one period.
                    Dict[ID].LastSend = Last;
                    SetNextDownloadTime(ID);
                }
            }
            this.Save();
        }
        /// <summary>
        /// Vrací délku vyhodnocovaného intervalu v sekundách
        /// </summary>
        /// <param name="time"></param>
        /// <param name="next"></param>
        /// <returns></returns>
        public long GetEvaluatingTimeInSeconds(int time, DateTime next)
        {
            // Gives the length of the report period that ends at next. Negative codes pick
            // calendar periods and positive ones are hours.
            switch (time)
            {
                case -1: // daily
                    return (long)new TimeSpan(1, 0, 0, 0).TotalSeconds;
                case -2: // weekly
                    return (long)new TimeSpan(7, 0, 0, 0).TotalSeconds;
                case -3: // monthly
                    // The month before next, for example next 1 Mar 2024 gives February 2024 with
                    // 29 days, which is 2,505,600 s.
                    DateTime previousMonth = next.AddMonths(-1);
                    return (long)new TimeSpan(DateTime.DaysInMonth(previousMonth.Year, previousMonth.Month), 0, 0, 0).TotalSeconds;
                case -4: // quarterly
                    // Adds up the three months before next; for next 1 Apr 2023 that is 31 + 28 +
                    // 31 = 90 days, or 7,776,000 s.
                    int quarterDays = 0;
                    for (int back = 1; back <= 3; back++)
                    {
                        DateTime month = next.AddMonths(-back);
                        quarterDays += DateTime.DaysInMonth(month.Year, month.Month);
                    }
                    return (long)new TimeSpan(quarterDays, 0, 0, 0).TotalSeconds;
                case -5: // yearly
                    // All days of the calendar year before next's year, so next in 2025 gives 366
                    // days for 2024, which is 31,622,400 s.
                    int yearDays = 0;
                    for (int m = 1; m <= 12; m++)
                    {
                        yearDays += DateTime.DaysInMonth(next.Year - 1, m);
                    }
                    return (long)new TimeSpan(yearDays, 0, 0, 0, 0).TotalSeconds;
                default:
                    if (time > 0)
                    {
                        // Hours to seconds, for example 12 gives 43,200.
                        return time * 60 * 60;
                    }
                    // 0 and codes below -5 give long.MaxValue, which GetRange and
                    // GetRangeByEvalTime check for to reject the setting.
                    return long.MaxValue;
            }
        }
        #endregion
        // Private

        public void SetMainThread(object mainThread)
        {
            // Only a ServiceMainThread is accepted; any other object, null included, throws.
            if (mainThread is ServiceMainThread)
            {
                main = mainThread as ServiceMainThread;
            }
            else
            {
                throw new Exception();
            }
        }
        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        private int GetNextDevID()
        {
            // Returns the smallest positive ID not in use. For keys {1, 2, 4} it returns 3; for
            // {1, 2, 3} the loop runs past Count and returns 4.
            int ID = 0;
            lock (List_Lock)
            {
                ID = 1;
                // With Count keys, at least one of 1..Count+1 is always free, so the loop stops
                // within Count+1 steps.
                while (ID <= Dict.Count)
                {
                    if (!Dict.ContainsKey(ID))
                    {
                        break;
                    }
                    ID++;
                }
            }
            return ID;
        }
        /// <summary>
        /// Načtení informací
        /// </summary>
        public void Load()
        {
            try
            {
                // A missing file is not an error: the load is skipped and the current, possibly
                // empty, set is still logged as loaded and written out below.
                if (File.Exists(string.Format(@"{0}{1}", main.ConfigsFolderName, FileName)))
                {
                    XmlSerializer SerializeReader = new XmlSerializer(typeof(MsgBody));
                    main.IncrementCounter(main.Counter_TotalFileLoads);

                    StreamReader Reader = new StreamReader(string.Format(@"{0}{1}", main.ConfigsFolderName, FileName));
                    MsgBody bd;
                    using (Reader)
                    {
                        bd = (MsgBody)SerializeReader.Deserialize(Reader);
                    }
                    // Settings from the file get fresh IDs and NextSend values; see
                    // LoadFromStructure.
                    LoadFromStructure(bd);
                }
            }
            catch (InvalidOperationException e)
            {
                // Every failure bumps both exception counters and returns before Save, so a broken
                // file is left as it is on disk.
                main.IncrementCounter(main.Counter_TotalExceptions);
                main.IncrementCounter(main.Counter_TotalExceptionsPS);
                ServiceLog.Error("Wrong format of file", e);
                return;
            }
            catch (IOException e)
            {
                main.IncrementCounter(main.Counter_TotalExceptions);
                main.IncrementCounter(main.Counter_TotalExceptionsPS);
                ServiceLog.Error("File read error", e);
                return;
            }
            catch (Exception e)
            {
                main.IncrementCounter(main.Counter_TotalExceptions);
                main.IncrementCounter(main.Counter_TotalExceptionsPS);
                ServiceLog.Fatal("Unsuported exception", e);
                return;
            }
            // Reached after a successful load or when no file exists; Save then writes the current
            // set, which creates the file the first time.
            ServiceLog.Info("List of reports loops loaded");
            Save();
        } //Načítání uložených informací
        public void Save()
        {
            // Builds the list of settings under the same lock as the file write, so two threads
            // saving at once write one after the other.
            List<ReportSetting> List = new List<ReportSetting>();
            lock (List_Lock)
            {
                foreach (KeyValuePair<long, ReportSetting> a in Dict)
                {
                    List.Add(a.Value);
                }
                try
                {
                    XmlSerializer SerializeReader = new XmlSerializer(typeof(MsgBody));
                    MsgBody bf = new MsgBody { ListReportSetting = List };
                    // Overwrites the file (append is false) with UTF-16 text, which Load's
                    // StreamReader reads back through its byte-order mark detection.
                    using (StreamWriter Writer = new StreamWriter(string.Format(@"{0}{1}", main.ConfigsFolderName, FileName)
                                                                , false, Encoding.Unicode))
                    {
                        SerializeReader.Serialize(Writer, bf);
                        Writer.Flush();
                    }
                    main.IncrementCounter(main.Counter_TotalFileSaves);
                    ServiceLog.Info("List of ReportsSetting saved");
                }
                catch (IOException e)
                {
                    // Save errors are logged and counted but never thrown, so the callers that
                    // change state carry on even when the file could not be written.
                    main.IncrementCounter(main.Counter_TotalExceptions);
                    main.IncrementCounter(main.Counter_TotalExceptionsPS);
                    ServiceLog.Error("Error while saving list alarms" + e);
                }
                catch (Exception e)
                {
                    main.IncrementCounter(main.Counter_TotalExceptions);
                    main.IncrementCounter(main.Counter_TotalExceptionsPS);
                    ServiceLog.Fatal("Unsuported exception", e);
                }
            }
        }     //Ukládání ReportSetting do XML
        /// <summary>
        /// Odstraní prvky ze seznamu
        /// </summary>
        /// <param name="ID"></param>
        public void Remove(Msg Mes)
        {
            if (Mes == null)
            {
                return;
            }
            if (Mes.bd == null)
            {
                return;
            }
            // The IDs to remove come from the message's ListInt.
            this.Remove(Mes.bd.ListInt);
        }
        /// <summary>
        /// Odstraní prvky ze seznamu
        /// </summary>
        /// <param name="ID"></param>
        public void Remove(List<int> IDs)
        {
            lock (List_Lock)
            {
                // IDs not present are ignored. Each removed setting also loses its launch entry,
                // so a timer already armed for it finds nothing to run.
                foreach (int ID in IDs)
                {
                    if (Dict.ContainsKey(ID))
                    {
                        Dict.Remove(ID);
                        list.RemoveByOperID(ID);
                    }
                }
            }
            this.Save();
        }
        /// <summary>
        /// Aktualizuje hodnoty ze struktury od klienta
        /// </summary>
        /// <param name="bd"></param>
        /// <returns></returns>
        public void LoadFromStructure(MsgBody bd)
        {
            int devConID;
            DateTime launchTime;
            // The second lock on the same object is re-entrant and adds nothing to the first.
            lock (List_Lock)
            {
                lock (List_Lock)
                {
                    if (bd != null && bd.ListReportSetting != null)
                    {
                        foreach (ReportSetting item in bd.ListReportSetting)
                        {
                            try
                            {
                                if (item != null)
                                {
                                    // The stored ID is discarded and a new one is taken, so
                                    // loading the same data twice gives duplicates under new IDs
                                    // rather than replacing entries.
                                    devConID = GetNextDevID();
                                    item.ID = devConID;
                                    // NextSend comes from the loaded LastSend; if that time has
                                    // passed, SetTimer clamps the wait to 1 ms and the report runs
                                    // straight away.
                                    launchTime = CalculateLaunchTime(item);
                                    item.NextSend = launchTime;
                                    Dict.Add(devConID, item);
                                    if (Dict[devConID].enabled)
                                    {
                                        AddToLaunchTimes(new LaunchTimes(devConID, launchTime.Ticks));
                                    }
                                }
                            }
                            catch (Exception Exc)
                            {
                                // A failing item is logged and skipped so the rest of the list
                                // still loads.
                                ServiceLog.Error(Exc);
                            }
                        }
                    }
                }
            }
            this.Save();
        }
        /// <summary>
        /// Odstraní všechny spoje
        /// </summary>
        public void RemoveAll()
        {
            // Keys are copied first because Remove changes Dict, and a Dictionary cannot be
            // changed while it is being enumerated.
            List<int> IDs = new List<int>();
            foreach (int i in this.Dict.Keys)
            {
                IDs.Add(i);
            }
            Remove(IDs);
        }
        /// <summary>
        /// Přidá log do stahování
        /// </summary>
        /// <param name="Mes"></param>
        public bool Add(Msg Mes)
        {
            if (Mes == null)
            {
                return false;
            }
            if (Mes.bd == null)
            {
                return false;
            }
            if (Mes.bd.ReportSetting == null)
            {
                return false;
            }
            lock (List_Lock)
            {
                try
                {
                    // The incoming object gets a new ID and is stored as it is; any ID the client
                    // sent is overwritten.
                    int devConID = GetNextDevID();
                    Mes.bd.ReportSetting.ID = devConID;
                    // The first NextSend is counted from the time of adding. For a daily setting
                    // at 06:00 added on 5 Jan at 14:00 it is 6 Jan 06:00; added at 03:00 it would
                    // still be 6 Jan 06:00.
                    Mes.bd.ReportSetting.LastSend = DateTime.Now;
                    DateTime launchTime = CalculateLaunchTime(Mes.bd.ReportSetting);
                    Mes.bd.ReportSetting.NextSend = launchTime;
                    // A duplicate key throws and lands in the catch, which returns false without
                    // saving.
                    Dict.Add(devConID, Mes.bd.ReportSetting);
                    if (Dict[devConID].enabled)
                    {
                        AddToLaunchTimes(new LaunchTimes(devConID, launchTime.Ticks));
                    }
                }
                catch (Exception Exc)
                {
                    ServiceLog.Error(Exc);
                    return false;
                }
            }
            this.Save();
            return true;
        }
        /// <summary>
        /// Edituje informace v seznamu
        /// </summary>
        /// <param name="bd"></param>
        /// <returns></returns>
        public bool Edit(Msg Mes)
        {
            if (Mes == null)
            {
                return false;
            }
            if (Mes.bd == null)
            {
                return false;
            }
            if (Mes.bd.ReportSetting == null)
            {
                return false;
            }
            lock (List_Lock)
            {
                try
                {
                    // An ID not in Dict leaves everything as it was, but the method still saves
                    // and returns true.
                    if (Dict.ContainsKey(Mes.bd.ReportSetting.ID))
                    {
                        // The incoming object takes over from the stored one, but keeps the stored
                        // enabled flag, result history and LastSend, so an edit cannot switch a
                        // setting on or off or reset its history.
                        bool enabed = Dict[Mes.bd.ReportSetting.ID].enabled;
                        List<Result> results = Dict[Mes.bd.ReportSetting.ID].ListResults;
                        DateTime time = Dict[Mes.bd.ReportSetting.ID].LastSend;

                        // The old launch entry is removed first so the setting is not queued twice
                        // after its timing changes.
                        list.RemoveByOperID(Mes.bd.ReportSetting.ID);

                        DateTime launchTime = CalculateLaunchTime(Mes.bd.ReportSetting);

                        Mes.bd.ReportSetting.NextSend = launchTime;
                        Mes.bd.ReportSetting.LastSend = time;
                        Mes.bd.ReportSetting.enabled = enabed;
                        Mes.bd.ReportSetting.ListResults = results;

                        Dict[Mes.bd.ReportSetting.ID] = Mes.bd.ReportSetting;
                        if (Dict[Mes.bd.ReportSetting.ID].enabled)
                        {
                            AddToLaunchTimes(new LaunchTimes(Mes.bd.ReportSetting.ID, launchTime.Ticks));
                        }
                    }
                }
                catch (Exception Exc)
                {
                    ServiceLog.Error(Exc);
                    return false;
                }
            }
            this.Save();
            return true;
        }
        /// <summary>
        /// Vypočítá čas zpracování logu
        /// </summary>
        /// <param name="reportSetting"></param>
        /// <returns></returns>
        private DateTime CalculateLaunchTime(ReportSetting reportSetting)
        {
            // A null setting gives default(DateTime), whose Ticks value is 0.
            if (reportSetting == null)
            {
                ServiceLog.Debug("ReportSetting null");
                return new DateTime();
            }

            return CalculateLaunchTime(reportSetting.SendTime, reportSetting.LastSend, reportSetting.EvaluatingTime);
        }
        /// <summary>
        /// Vypočítá čas zpracování logu
        /// </summary>
        /// <param name="sendtime"></param>
        /// <param name="last"></param>
        /// <param name="EvaluateTime"></param>
        /// <returns></returns>
        private DateTime CalculateLaunchTime(DateTime sendtime, DateTime last, int EvaluateTime)
        {
            // Times are counted from the last send, or from now when LastSend has never been set.
            DateTime nextsend = DateTime.Now;   //tady by to padalo, kdyz je v last MinValue

            if (last != new DateTime()) { nextsend = last; }

            switch (EvaluateTime)
            {
                // The day after the base date at the send time. For example, last 1 Jan 23:00 with
                // send time 06:00 gives 2 Jan 06:00.
                case -1: // daily
                    return new DateTime(nextsend.Year, nextsend.Month, nextsend.Day,
                        sendtime.Hour, sendtime.Minute, sendtime.Second).AddDays(1);
                case -2: // weekly
                    // Steps day by day to the next Monday after the base date; a Monday base moves
                    // a full week on. Seven days in a row always hold a Monday, so the loop
                    // returns from inside.
                    for (int i = 1; i <= 7; i++)
                    {
                        nextsend = nextsend.AddDays(1);
                        if (nextsend.DayOfWeek == DayOfWeek.Monday)
                        {
                            return new DateTime(nextsend.Year, nextsend.Month, nextsend.Day,
                                sendtime.Hour, sendtime.Minute, sendtime.Second);
                        }
                    }
                    return nextsend;
                // First day of the following month at the send time, for example base 31 Jan gives
                // 1 Feb.
                case -3: // monthly
                    return new DateTime(nextsend.Year, nextsend.Month, 1,
                        sendtime.Hour, sendtime.Minute, sendtime.Second).AddMonths(1);
                case -4: // quarterly
                    // (Month - 1) / 3 is the quarter index 0 to 3, and the result is the first day
                    // of the next quarter: Jan-Mar gives 1 Apr, Apr-Jun gives 1 Jul, Jul-Sep gives
                    // 1 Oct, and Oct-Dec gives 1 Jan of the next year, so 15 Nov 2024 gives 1 Jan
                    // 2025.
                    int month = 4, year = nextsend.Year;
                    if (((nextsend.Month - 1) / 3) > 2) { year++; month = 1; }
                    else if (((nextsend.Month - 1) / 3) > 1) { month = 10; }
                    else if (((nextsend.Month - 1) / 3) > 0) { month = 7; }
                    else { month = 4; }
                    return new DateTime(year, month, 1,
                        sendtime.Hour, sendtime.Minute, sendtime.Second);
                case -5: // yearly
                    // 1 January of the following year at the send time.
                    return new DateTime(nextsend.Year, 1, 1,
                        sendtime.Hour, sendtime.Minute, sendtime.Second).AddYears(1);
                default:
                    // Hour periods ignore sendtime and keep the base time of day; last 10:30 with
                    // 4 hours gives 14:30.
                    if (EvaluateTime > 0)
                    {
                        return nextsend.AddHours(EvaluateTime);
                    }
                    else
                    {
                        // Unknown codes give DateTime.MinValue, which is always in the past.
                        return DateTime.MinValue;
                    }
            }
        }
        /// <summary>
        /// Povolí nebo zakáže požadavky v seznamu
        /// </summary>
        /// <param name="log"></param>
        /// <returns></returns>
        public void DisableEnable(Msg Mes)
        {
            if (Mes == null)
            {
                return;
            }
            if (Mes.bd == null)
            {
                return;
            }
            // Bool holds the new enabled state, and ListInt the IDs it applies to.
            DisableEnable(Mes.bd.ListInt, Mes.bd.Bool);
        }
        /// <summary>
        /// Povolí nebo zakáže požadavky v seznamu
        /// </summary>
        /// <param name="log"></param>
        /// <returns></returns>
        public void DisableEnable(List<int> IDs, bool enable)
        {
            lock (List_Lock)
            {
                foreach (int ID in IDs)
                {
                    if (Dict.ContainsKey(ID) && Dict[ID] != null)
                    {
                        // IDs that are missing or hold null are skipped.
                        Dict[ID].enabled = enable;
                        if (Dict[ID].enabled)
                        {
                            // NextSend comes from the old LastSend, so a setting that was off for
                            // several periods gets a NextSend in the past, fires after 1 ms, and
                            // GenerateReport's loop then catches up.
                            DateTime launchTime = CalculateLaunchTime(Dict[ID]);
                            Dict[ID].NextSend = launchTime;
                            list.RemoveByOperID(ID);
                            AddToLaunchTimes(new LaunchTimes(ID, launchTime.Ticks));
                        }
                        else
                        {
                            // Turning a setting off only drops its launch entry; NextSend stays as
                            // it was.
                            list.RemoveByOperID(ID);
                        }
                    }
                }
            }
            this.Save();
        }
        /// <summary>
        /// Povolí nebo zakáže požadavky v seznamu
        /// </summary>
        /// <param name="log"></param>
        /// <returns></returns>
        public void DisableEnable(int ID, bool enable)
        {
            lock (List_Lock)
            {
                if (Dict.ContainsKey(ID) && Dict[ID] != null)
                {
                    Dict[ID].enabled = enable;
                    if (Dict[ID].enabled)
                    {
                        DateTime launchTime = CalculateLaunchTime(Dict[ID]);
                        Dict[ID].NextSend = launchTime;
                        list.RemoveByOperID(ID);
                        AddToLaunchTimes(new LaunchTimes(ID, launchTime.Ticks));
                    }
                    else
                    {
                        list.RemoveByOperID(ID);
                    }
                }
            }
            this.Save();
        }
        /// <summary>
        /// Vrací vlastnosti všech reportů
        /// </summary>
        /// <returns></returns>
        public List<ReportSetting> GetAllReportSetting()
        {
            // The list is new, but it holds the same setting objects as Dict, so a change to them
            // changes the live settings.
            List<ReportSetting> List = new List<ReportSetting>();
            lock (List_Lock)
            {
                foreach (KeyValuePair<long, ReportSetting> a in Dict)
                {
                    List.Add(a.Value);
                }
            }
            return List;
        }
        /// <summary>
        /// Vrací -ReportSetting- IDček zadaných v Msg
        /// </summary>
        /// <param name="Mes"></param>
        /// <returns></returns>
        public List<ReportSetting> GetReportSetting(Msg Mes)
        {
            if (Mes == null)
            {
                return null;
            }
            if (Mes.bd == null)
            {
                return null;
            }
            return GetReportSetting(Mes.bd.ListInt);
        }
        /// <summary>
        /// Vrací -ReportSetting- všech požadovaných IDček
        /// </summary>
        /// <param name="IDs"></param>
        /// <returns></returns>
        public List<ReportSetting> GetReportSetting(List<int> IDs)
        {
            List<ReportSetting> List = new List<ReportSetting>();
            lock (List_Lock)
            {
                // The result keeps the order of IDs; unknown IDs are left out, so the list can be
                // shorter than IDs.
                foreach (int ID in IDs)
                {
                    if (Dict.ContainsKey(ID) && Dict[ID] != null)
                    {
                        List.Add(Dict[ID]);
                    }
                }
            }
            return List;
        }
        /// <summary>
        /// Vrací -ReportSetting- jednoho požadovaného IDčka
        /// </summary>
        /// <param name="ID"></param>
        /// <returns></returns>
        public ReportSetting GetReportSetting(long ID)
        {
            ReportSetting result = null;
            lock (List_Lock)
            {
                // Returns null for an unknown ID; LaunchOperation uses that to skip settings
                // removed after they were queued.
                if (Dict.ContainsKey(ID) && Dict[ID] != null)
                {
                    result = Dict[ID];
                }
            }
            return result;
        }
        /// <summary>
        /// Nastaví 
        /// </summary>
        /// <param name="ID"></param>
        public void SetFailure(long ID)
        {
            lock (List_Lock)
            {
                if (Dict.ContainsKey(ID) && Dict[ID] != null)
                {
                    // GenerateReport reads this count and turns the setting off once it goes above
                    // 5.
                    Dict[ID].ConsecutiveFailures++;
                }
            }
            this.Save();
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="ID"></param>
        public void ResetFailure(long ID)
        {
            lock (List_Lock)
            {
                if (Dict.ContainsKey(ID) && Dict[ID] != null)
                {
                    // Called after a successful mail so that later failures count again from zero.
                    Dict[ID].ConsecutiveFailures = 0;
                }
            }
            this.Save();
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="ID"></param>
        /// <param name="result"></param>
        public void SetResult(int ID, Result result)
        {
            lock (List_Lock)
            {
                if (Dict.ContainsKey(ID) && Dict[ID] != null)
                {
                    // A setting with no result list yet, such as one from an older file, gets an
                    // empty one here.
                    if (Dict[ID].ListResults == null)
                    {
                        Dict[ID].ListResults = new List<Result>();
                    }

                    // With more than 5 results, the list is sorted with the setting's
                    // SortDescendingTime comparison and its last element is dropped before the new
                    // one is added. The list grows to 6 and then stays at 6.
                    if (Dict[ID].ListResults.Count > 5)
                    {
                        Dict[ID].ListResults.Sort(new Comparison<Result>(Dict[ID].SortDescendingTime));
                        Dict[ID].ListResults.RemoveAt(Dict[ID].ListResults.Count - 1);
                    }
                    Dict[ID].ListResults.Add(result);

                    // Only error results go to the service log; all results are kept in the
                    // history.
                    if (result != null && result.Status == Result.State.Error)
                    {
                        ServiceLog.Error(result.Message + Environment.NewLine + result.Excep);
                    }
                }
            }
            this.Save();
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="ID"></param>
        /// <returns></returns>
        public int GetFailures(int ID)
        {
            lock (List_Lock)
            {
                if (Dict.ContainsKey(ID) && Dict[ID] != null)
                {
                    // 0 for an unknown ID, so the > 5 checks in GenerateReport never turn off a
                    // missing setting.
                    return (Dict[ID].ConsecutiveFailures);
                }
            }
            return 0;
        }
        public string GetBckFolder(int ID)
        {
            lock (List_Lock)
            {
                if (Dict.ContainsKey(ID) && Dict[ID] != null)
                {
                    // The backup folder that SendReportByMail fills after repeated mail failures;
                    // string.Empty for an unknown ID.
                    return (Dict[ID].BackupFolder);
                }
            }
            return string.Empty;
        }
        public void SetBckFolder(int ID, string bckfolder)
        {
            lock (List_Lock)
            {
                if (Dict.ContainsKey(ID) && Dict[ID] != null)
                {
                    Dict[ID].BackupFolder = bckfolder;
                }
            }
            this.Save();
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="setting"></param>
        /// <param name="path"></param>
        private void StoreReports(ReportSetting setting, string frompath)
        {
            ServiceLog.Debug("Storing");
            // An empty StoreFolder means no copy is kept.
            if (!string.IsNullOrEmpty(setting.StoreFolder))
            {
                ServiceLog.Debug("store folder not null");
                if (!Directory.Exists(setting.StoreFolder))
                {
                    // A folder that cannot be created is logged and the copy is skipped; the
                    // report is still mailed.
                    if (!main.CheckAndCreateFolder(setting.StoreFolder))
                    {
                        ServiceLog.Error(string.Format("Failed to create folder for reports: {0}",setting.StoreFolder));
                        return;
                    }
                }
                ServiceLog.Debug("Folder exists : " + setting.StoreFolder);

                string filename = Path.GetFileName(frompath); 

                int i = 0;
                try
                {
                    // Existing names get a counter. "Hall-05_03_24_0.pdf" is cut at its last
                    // underscore and becomes "Hall-05_03_24_1.pdf", then "_2.pdf" and so on; a
                    // name without an underscore, such as "a.pdf", becomes "a_1.pdf".
                    while (File.Exists(setting.StoreFolder + "\\" + filename))
                    {
                        if (filename.Contains("_"))
                        {
                            filename = filename.Remove(filename.LastIndexOf("_"));
                            filename = filename + "_" + (++i) + ".pdf";
                        }
                        else
                        {
                            ServiceLog.Debug("_ not found");
                            try
                            {
                                filename = Path.GetFileNameWithoutExtension(filename);
                            }
                            catch { }
                            filename = filename + "_" + (++i) + ".pdf";
                        }
                    }

                    // The source PDF is copied, not moved, so it is still there to be mailed.
                    File.Copy(frompath, setting.StoreFolder + "\\" + filename);
                }
                catch (Exception e)
                {
                    ServiceLog.Error(e);
                    ServiceLog.Debug("File copying failed");
                }
            }
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="setting"></param>
        public void GenerateReport(ReportSetting setting)
        {
            string message = "";
            string bckfolder = "";
            string envisonlinefolderandfile = "" ;

            // tempSetting marks a setting with no database of its own but OtherSetting set: no PDF
            // is built and only the mail is sent. onlyattachements means no report section is
            // selected.
            bool tempSetting = false;
            bool onlyattachements = false;

            //není nastaveněno stahování reportu, není nastavena ani žádná záložka, není zajímavé generovat nesmysly
            if (setting == null)
            {
                return;
            }
            //není definovaná databáze ani odkaz na další databázi ve formě SOAP
            if (setting.Databases == null || setting.Databases.Count == 0 || setting.Databases[0] == null)
            {
                // Without a database and without OtherSetting the setting cannot run: it is turned
                // off, an error is recorded and a notice is mailed.
                if (!setting.OtherSetting)
                {
                    DisableEnable(setting.ID, false);
                    SetResult(setting.ID, new Result(Result.State.Error, DateTime.Now,
                        Translation.NoDatabaseSet, ""));
                    this.SendMailNow(setting, "", ref message, string.Format("{0}{1}", Translation.NoDatabaseSet, Environment.NewLine));
                    return;
                }
                else
                {
                    tempSetting = true;
                }
            }
            // None of the eight content flags is set, so no PDF is built, but the mail is still
            // sent on schedule.
            if (!setting.ShowMain && !setting.ShowArchives && !setting.ShowPQ && !setting.ShowElmer && 
                !setting.StatACurrent && !setting.StatAOther && !setting.StatAVoltage && !setting.StatAPower)
            {
                onlyattachements = true;
            }
            //není specifckován mnemo objekt, ani mnemovski název není tady není co dělat, to nemá smysl
            if (setting.MnameObjects == null && !setting.OtherSetting)
            {
                // Settings without objects are treated like those without a database: turned off,
                // recorded and notified.
                if (!setting.OtherSetting)
                {
                    DisableEnable(setting.ID, false);
                    SetResult(setting.ID, new Result(Result.State.Error, DateTime.Now,
                        Translation.NoObjectsAndMeasurenamesSet, ""));
                    this.SendMailNow(setting, "", ref message, string.Format("{0}{1}", Translation.NoObjectsAndMeasurenamesSet, Environment.NewLine));
                    return;
                }
                else {
                    tempSetting = true;
                }
            }

            //vytvoření pdf reportu
            int sleeptime = 1;
            // The LastSend at the start. Failure paths pass it back to SetTime so NextSend returns
            // to the same slot, and Complete queues that slot again after the one-minute sleep,
            // which retries it.
            DateTime tmpTimeReminder = setting.LastSend;
            try
            {
                List<string> attachements = new List<string>();

                DateRange evalRange;
                InfoClass info;

                // Each pass handles one period. SetTime moves NextSend on, and the loop repeats
                // while NextSend is still not in the future, so missed periods are worked through
                // in order.
                do
                {
                    //nastaví interval tak aby pro každý cyklus byl uvažován vhodný časový interval
                    evalRange = null;
                    info = null;
                    if (!tempSetting)
                    {
                        // GetRange returns an InfoClass only for an unsupported period code, with
                        // SetTime 0 and Complete true. The setting then moves its LastSend to now,
                        // gets a notice mail and stops.
                        evalRange = GetRange(setting, out info);
                        if (info != null && info.SetTime == 0 && info.Complete)
                        {
                            string onliner = "";
                            string advice = "";
                            if (info.Result != null)
                            {
                                onliner = info.Result.Message;
                                advice = info.Result.Excep;
                            }
                            this.SendMailNow(setting, "", ref message, string.Format("{0}{1}{2}", onliner, Environment.NewLine, advice));
                            this.SetTime(setting.ID);
                            this.Complete(setting);
                            return;
                        }
                    }
                    MainReport ThisReport = null;
                    if (!tempSetting && !onlyattachements)
                    {
                        //vytvoření jednoho reportu
                        ThisReport = CreateReport(setting, evalRange, out info);
                        // The InfoClass from CreateReport controls the scheduling steps below, in
                        // this order: record, move times, requeue, sleep, count failure.
                        if (info != null)
                        {
                            if (info.Result != null)
                            {
                                SetResult(setting.ID, info.Result);
                            }
                            // int.MaxValue leaves the times as they are; a negative value repeats
                            // the slot from the old LastSend, 0 counts from now, and a positive
                            // value moves on to NextSend.
                            if (info.SetTime != int.MaxValue)
                            {
                                if (info.SetTime < 0)
                                {
                                    this.SetTime(setting.ID, tmpTimeReminder);
                                }
                                else if (info.SetTime == 0)
                                {
                                    this.SetTime(setting.ID);
                                }
                                else if (info.SetTime > 0)
                                {
                                    this.SetTime(setting.ID, setting.NextSend);
                                }
                            }
                            // Queues the next launch. Paths that return later can call Complete
                            // again, and each call adds one more launch entry.
                            if (info.Complete)
                            {
                                Complete(setting);
                            }

                            // A one-minute pause before the steps that follow.
                            if (info.Sleep)
                            {
                                Thread.Sleep(sleeptime * minutes);
                            }

                            if (info.SetFailure)
                            {
                                SetFailure(setting.ID);
                            }
                            // A failure that also ends the run: the InfoClass text is mailed, then
                            // the slot is retried, or the setting is turned off.
                            if (info.SetFailure && info.Complete)
                            {
                                string onliner = "";
                                string advice = "";
                                if (info.Result != null)
                                {
                                    onliner = info.Result.Message;
                                    advice = info.Result.Excep;
                                }
                                this.SendMailNow(setting, "", ref message, string.Format("{0}{1}{2}", onliner, Environment.NewLine, advice));

                                int fl = GetFailures(setting.ID);
                                // The sixth consecutive failure turns the setting off without
                                // queuing another launch.
                                if (fl > 5)
                                {
                                    this.DisableEnable(setting.ID, false);
                                    return;
                                }
                                // Waits one minute, repeats the slot from the old LastSend and
                                // queues it again; the timer then fires at once because that
                                // NextSend is in the past.
                                Thread.Sleep(sleeptime * minutes);
                                this.SetTime(setting.ID, tmpTimeReminder);
                                this.Complete(setting);
                                return;
                            }
                        }
                    }
                    
                    if (ThisReport != null && !tempSetting && !onlyattachements)
                    {
                        //Setting instance of class that paramentgerise creation of pdf
                        PdfExportOptions pdfOptions = new PdfExportOptions();
                        // File names come from the report header, or the translated word for
                        // report when it is empty, with invalid characters replaced, followed by
                        // "-" and the date as dd_MM_yy.
                        string rheader = ValidateFileName(ThisReport.HeaderText.Length>0 ? ThisReport.HeaderText : Translation.Report);
                        string seppar = "-";
                        string docname = rheader + seppar + DateTime.Now.ToString("dd_MM_yy");
                        string bckpath = string.Format(@"{0}\{1}", main.ReportsFolderName, docname);
                        string onlinepath = bckpath + ".pdf";
                        // If the reports folder cannot be created, this counts as a failure, with
                        // the same mail, turn-off and retry steps as a failed report.
                        if (!main.CheckAndCreateFolder(main.ReportsFolderName))
                        {
                            const string mesage = "Failed to create Reports folder";
                            SetResult(setting.ID, new Result(Result.State.Error, DateTime.Now, mesage, string.Empty));
                            SetFailure(setting.ID);
                            SendMailNow(setting, "", ref message, string.Format("{0}{1}{2}", mesage, Environment.NewLine, ""));
                            if (GetFailures(setting.ID) > 5)
                            {
                                DisableEnable(setting.ID, false);
                                return;
                            }
                            Thread.Sleep(sleeptime * minutes);
                            SetTime(setting.ID, tmpTimeReminder);
                            Complete(setting);
                            return;
                        }

                        int count = 0;
                        // The first free index is used: "Hall-05_03_24_0.pdf", then "_1.pdf" if
                        // that exists, and so on, so earlier reports of the same day are kept.
                        onlinepath = bckpath + "_0" + ".pdf";
                        while (File.Exists(onlinepath))
                        {
                            onlinepath = string.Format(@"{0}_{1}.pdf", bckpath, ++count);
                            
                        }
                        try
                        {
                            // The PDF is written to the reports folder first; the store-folder
                            // copy and the mail attachment both use this path.
                            ThisReport.ExportToPDF(onlinepath, pdfOptions);
                            if (setting.StoreReports)
                            {
                                StoreReports(setting, onlinepath);
                            }
                            attachements.Add(onlinepath);
                        }
                        catch (Exception tr)
                        {
                            string outmess = "Failed to export report to PDF";
                            ServiceLog.Error(tr);
                            SetResult(setting.ID, new Result(Result.State.Error, DateTime.Now, outmess, tr.Message));
                            SetFailure(setting.ID);
                            bckfolder = "Složka která neexistuje";
                            SendMailNow(setting, "", ref message, string.Format("{0}{1}{2}", outmess, Environment.NewLine, tr.Message));
                            if (GetFailures(setting.ID) > 5)
                            {
                                DisableEnable(setting.ID, false);
                                return;
                            }
                            Thread.Sleep(sleeptime * minutes);
                            SetTime(setting.ID, tmpTimeReminder);
                            Complete(setting);
                            return;
                        }
                    }

                    // NextSend is kept as text for the log line at the end of the pass, before
                    // SetTime changes it.
                    DateTime next = setting.NextSend;
                    string nexttotime = next.ToString("g");
                    DateTime afternext = GetAfterNextDownloadTime(setting.ID);


                    // A period is only sent when the slot after it is still in the future. Daily
                    // at 06:00 with NextSend 1 Jan 06:00 and now 3 Jan 10:00: 1 Jan and 2 Jan are
                    // skipped, and 3 Jan 06:00 is sent, because its next slot, 4 Jan, lies ahead.
                    if (afternext.Ticks > DateTime.Now.Ticks)
                    {
                        // Loads the backup folder from earlier failed runs, so its PDFs are sent
                        // with this mail.
                        bckfolder = GetBckFolder(setting.ID);
                        ServiceLog.Error("Bck folder loaded as :" + bckfolder);
                        if (attachements.Count > 0 || tempSetting || onlyattachements)
                        {
                            int mailefail = 0;
                            message = "";
                            envisonlinefolderandfile = "";
                            // Up to five tries one minute apart. On the fifth, SendReportByMail
                            // moves the attachments into the backup folder, whose path is stored
                            // on every failure so a later run can send them.
                            while (!SendReportByMail(setting, attachements, ref message, ref envisonlinefolderandfile, ref bckfolder, mailefail, ""))
                            {
                                ServiceLog.Error("Setting bck folder to:" + bckfolder);
                                SetBckFolder(setting.ID, bckfolder);
                                mailefail++;
                                // After the fifth failure the period counts as done: the error is
                                // recorded, LastSend moves on to NextSend and the next slot is
                                // queued.
                                if (mailefail > 4)
                                {
                                    SetResult(setting.ID, new Result(Result.State.Error, DateTime.Now, message, envisonlinefolderandfile));
                                    SetTime(setting.ID, setting.NextSend);
                                    Complete(setting);
                                    return;
                                }
                                Thread.Sleep(1 * minutes);
                            }
                            // Success resets the failure count and stores the backup folder, which
                            // SendReportByMail empties only after deleting it.
                            SetResult(setting.ID, new Result(Result.State.Result, DateTime.Now, Translation.MailRepSent, ""));
                            ResetFailure(setting.ID);
                            ServiceLog.Error("--------------------Done--------------------------");
                            SetBckFolder(setting.ID, bckfolder);
                            SetTime(setting.ID, setting.NextSend);
                            Complete(setting);
                        }
                        else
                        {
                            // No PDF came out and nothing else was to be sent: a notice is mailed
                            // and the slot is retried from the old LastSend. The count checked
                            // here is not raised first.
                            SendMailNow(setting, "", ref message, "No reports were created, check log file for info");
                            
                            if (GetFailures(setting.ID) > 5)
                            {
                                DisableEnable(setting.ID, false);
                                return;
                            }
                            Thread.Sleep(sleeptime * minutes);
                            SetTime(setting.ID, tmpTimeReminder);
                            Complete(setting);
                            return;
                        }
                    }
                    else
                    {
                        // A skipped period only moves LastSend to NextSend; Complete is not
                        // called, and the loop condition then decides whether another pass
                        // follows.
                        ServiceLog.Error("--------------------Skip------------------------------");
                        SetTime(setting.ID, setting.NextSend);
                    }

                    // Logs the old and new NextSend so each pass of the catch-up loop can be
                    // followed in the log.
                    ServiceLog.Error("Next: " + nexttotime + "-:-" + setting.NextSend.ToString("g"));
                }
                while (setting.NextSend.Ticks <= DateTime.Now.Ticks);

            }
            catch (Exception Exc)
            {
                // Any other exception is recorded. The setting is turned off when it has already
                // failed more than 5 times; otherwise, after one minute, it is queued from its
                // current LastSend.
                SetResult(setting.ID, new Result(Result.State.Error, DateTime.Now, Translation.ErrorOccured, Exc.Message));
                if (GetFailures(setting.ID) > 5)
                {
                    DisableEnable(setting.ID, false);
                }
                else
                {
                    Thread.Sleep(sleeptime * minutes);
                    Complete(setting);
                }
            }

        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="setting"></param>
        /// <param name="Info"></param>
        /// <returns></returns>
        private DateRange GetRange(ReportSetting setting, out InfoClass Info)
        {
            // Works out the report period that ends at the start of NextSend's day. Both ends are
            // local times, converted to UTC at the end.
            DateRange evalRange = null;
            Info = null;
            DateTime first = new DateTime();

            DateTime proposedFirst = setting.NextSend;
            // Midnight of NextSend's date; calendar periods end here, not at the send time.
            DateTime proposedLast = 
                new DateTime(proposedFirst.Year, setting.NextSend.Month, setting.NextSend.Day, 0, 0, 0);
            first = new DateTime();
            // Period length in seconds for the midnight end, or long.MaxValue for an unsupported
            // code.
            long difference = GetEvaluatingTimeInSeconds(setting.EvaluatingTime, proposedLast);
            if (difference == long.MaxValue)
            {
                // This InfoClass has a null Result, SetTime 0 and Complete true; GenerateReport
                // reads it as "notify and move on".
                Info = new InfoClass(null, false, false, false, 0, false, true);
                return null;
            }
            // Monthly with NextSend 1 Mar 2024 06:00: last is 1 Mar 00:00, February has 29 days,
            // so the period is 1 Feb 00:00 to 1 Mar 00:00. Daily gives the whole previous day.
            first = proposedLast.AddSeconds(-difference);
            // Hour periods end at NextSend itself, so 4 hours with NextSend 14:30 covers 10:30 to
            // 14:30.
            if (setting.EvaluatingTime > 0)
            {
                proposedLast = setting.NextSend;
                first = proposedLast.AddHours(-setting.EvaluatingTime);
            }
            
            evalRange = new DateRange(first.ToUniversalTime(), proposedLast.ToUniversalTime());

            return evalRange;
        }
        /// <summary>
        /// Funkce pro sestavení RegExp masky
        /// </summary>   
        /// <param name="docname"></param>
        /// <returns></returns>
        public string GetPatern(string str)
        {
            // Turns a wildcard mask into a regex. "*.pdf" escapes to "\*\.pdf", the dot becomes
            // "." (any character), the star becomes ".*", and "$" gives ".*.pdf$", which matches
            // any name ending that way, since there is no "^" at the start.
            str = Regex.Escape(str);
            str = str.Replace(@"\.", ".");
            str = str.Replace(@"\*", ".*");
            str += "$";
            return str;
        }
        
        /// <summary>
        /// 
        /// </summary>
        /// <param name="setting"></param>
        /// <param name="path"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        private bool SendReportByMail(ReportSetting setting, List<string> attachementss,
            ref string message, ref string exmessage, ref string bckfolder, int failures, string messagetobody)
        {
            //načtení typů stahovaných dat konkretního reportu
            //Pokud není definována kontrola systému není co dělat
            if (setting == null)
            {
                // Returning false for a null setting lets the caller's retry loop count it like a
                // failed mail.
                return false;
            }

            List<string> emailaddreslist = setting.EmailAddrList;

            // Attachments go into a new list, so the backup and removal steps below do not change
            // the caller's list.
            List<string> attachements = new List<string>();

            if (attachementss != null)
            {
                attachements.AddRange(attachementss);
            }
            string additionalattachements = "";
            string buildreportmesage = "";
            // With StateReport, the HTML status report goes at the start of the body and a log
            // file is attached; otherwise DeviceStatus adds only the device status text.
            if (setting.StateReport)
            {
                additionalattachements = main.CreateHTMLReport(setting.DeviceStatus);
                string devlogpath = main.SendMail.CreateLogAttachement(1);
                attachements.Add(devlogpath);

                buildreportmesage += (additionalattachements);
            }
            else if (setting.DeviceStatus)
            {
                buildreportmesage += (main.GetDevicesStatusStringForMail());
            }


            // Body order: status part, report summary, a line break, then messagetobody.
            buildreportmesage += GetReportBody(setting);

            buildreportmesage += Environment.NewLine;

            buildreportmesage += messagetobody;
            
            string subject = GetSubject(setting);



            // PDFs left in the backup folder by earlier failures are attached as well; a listing
            // error is ignored.
            if (Directory.Exists(bckfolder))
            {
                ServiceLog.Info("Attaching backup");
                try
                {
                    string[] list = Directory.GetFiles(bckfolder, "*.pdf");
                    if (list != null)
                    {
                        attachements.AddRange(list);
                    }
                }
                catch (Exception) { }
            }

            ServiceLog.Debug("Sending mail");
            // SendMail fills exmessage with its error text, which GenerateReport records when it
            // gives up.
            if (main.SendMail.SendMail(emailaddreslist, attachements,buildreportmesage,
                subject, ref exmessage))
            {
                // After a successful mail, when reports are also stored elsewhere, the sent files
                // are deleted. Each file is tried up to six times, 500 ms apart.
                if (setting.StoreReports && !object.Equals(setting.StoreFolder, main.ReportsFolderName))
                {
                    foreach (string attach in attachements)
                    {
                        int count = 0;
                        while (File.Exists(attach))
                        {
                            try
                            {
                                File.Delete(attach);
                                ServiceLog.Info(string.Format("File {0} removed", attach));
                                break;
                            }
                            catch (Exception e)
                            {
                                count++;
                                ServiceLog.Error("Unable to remove file: " + attach, e);
                                Thread.Sleep(500);
                            }
                            if (count > 5)
                            {
                                break;
                            }
                        }
                    }
                    // The backup folder is deleted, and cleared so the caller stores an empty
                    // path, only here, after its files have been sent.
                    if (Directory.Exists(bckfolder))
                    {
                        try
                        {
                            Directory.Delete(bckfolder, true);
                            bckfolder = string.Empty;
                        }
                        catch { }
                    }
                }
                return true;
            }
            else
            {
                // The backup happens only when failures is above 3. GenerateReport passes 0 to 4,
                // so the files are moved on the fifth and last try.
                if (failures > 3)
                {
                    if (string.IsNullOrEmpty(bckfolder) || !Directory.Exists(bckfolder))
                    {
                        // A new folder named Backup, Backup_1, Backup_2 and so on, whichever first
                        // does not exist, inside the reports folder.
                        string maskedname = string.Format(@"{0}\{1}", main.ReportsFolderName, "Backup");

                        int i = 0;
                        String origenal = maskedname;
                        while (Directory.Exists(origenal))
                            origenal = maskedname + "_" + (++i);
                        bckfolder = origenal;
                        main.CheckAndCreateFolder(bckfolder);
                    }
                    List<string> tmp = new List<string>();
                    List<string> removefromorigenal = new List<string>();
                    foreach (string attach in attachements)
                    {
                        int count = 0;
                        while (File.Exists(attach))
                        {
                            try
                            {
                                // A name clash in the backup folder adds a counter before the
                                // extension, so "Hall-05_03_24_0.pdf" becomes
                                // "Hall-05_03_24_0_1.pdf".
                                string filewithpath = string.Format(@"{0}\{1}", bckfolder, Path.GetFileName(attach));
                                string pathbck1 = filewithpath;
                                int i = 0;
                                while (File.Exists(filewithpath))
                                {
                                    filewithpath = string.Format(@"{0}\{1}_{2}{3}", bckfolder, 
                                        Path.GetFileNameWithoutExtension(pathbck1), 
                                        ++i, Path.GetExtension(pathbck1));
                                    ServiceLog.Error("File name to save: " + filewithpath);
                                    ServiceLog.Error("Original file name: " + pathbck1);
                                }
                                // Files whose path already contains the backup folder path were
                                // attached from there and stay where they are.
                                if (!attach.Contains(bckfolder))
                                {
                                    File.Move(attach, filewithpath);
                                    removefromorigenal.Add(attach);
                                    ServiceLog.Info(string.Format("File {0} moved to {1}", attach, filewithpath));
                                    tmp.Add(filewithpath);
                                }
                                break;
                            }
                            catch (Exception e)
                            {
                                count++;
                                ServiceLog.Error("Unable to move file: " + attach, e);
                                Thread.Sleep(500);
                            }
                            // A file that cannot be moved after six tries, 500 ms apart, is left
                            // in place and not listed.
                            if (count > 5)
                            {
                                break;
                            }
                        }
                    }
                    //Remove from origenal files that were sucesfully moved to backup
                    foreach (string attach in removefromorigenal)
                    {
                        try
                        {
                            attachements.Remove(attach);
                        }
                        catch { }
                    }
                    // This message becomes the recorded error text when GenerateReport gives up.
                    message = Translation.Failedtosendreports + Environment.NewLine
                            + Translation.Fileswerebackedup +Environment.NewLine;
                    //Fill report in body with info
                    int i1 = tmp.Count - 1;
                    // Lists at most the last ten moved files, newest first: with 12 files, indexes
                    // 11 down to 2 are listed and "..." is added.
                    int stoploop = tmp.Count - 10 > 0 ? tmp.Count - 10 : 0;
                    for (int i = i1; i >= stoploop; i--)
                    {
                        message = message + tmp[i] + Environment.NewLine;
                    }
                    if (tmp.Count > 10)
                    {
                        message = message + "...";
                    }
                    message = message.Trim();
                    ServiceLog.Debug("Message: " + message);
                }
                return false;
            }
        }
        private string GetSubject(ReportSetting setting)
        {
            // The subject is the same for every setting.
            string subject = string.Format("ENVIS.Online {0}", Translation.Report);
            return subject;
        }
        private string GetReportBody(ReportSetting setting)
        {
            // An HTML summary with <br/> line breaks; a null setting gets only the heading line.
            string Body = string.Format("<b>ENVIS.Online PDF {0}</b>", Translation.Report);
            Body += string.Format("<br/>");
            if (setting == null)
            {
                return Body;
            }
            if (!string.IsNullOrEmpty(setting.HeaderReporter))
            {
                Body += string.Format("{0}: {1}", Translation.Reporter, setting.HeaderReporter);
            }

            Body += string.Format("<br/>");
            if (!string.IsNullOrEmpty(setting.HeaderDescription))
            {
                Body += string.Format("{0}: {1}", Translation.Description, setting.HeaderDescription);
            }

            Body += string.Format("<br/>");
            Body += string.Format("<br/>");
            Body += string.Format("{0}:", Translation.ReportContains);
            Body += string.Format("<br/>");
            if (setting.ShowMain)
            {
                Body += string.Format("{0},", Translation.MainReport)
                    + ("<br/>");
            }
            if (setting.ShowElmer)
            {
                Body += string.Format("{0},", Translation.ElmerReport)
                    + ("<br/>");
            }
            if (setting.ShowArchives)
            {
                Body += string.Format("{0},", Translation.ArchivesReport)
                    + ("<br/>");
            }
            if (setting.ShowPQ)
            {
                Body += string.Format("{0},", Translation.PQReports)
                    + ("<br/>");
            }
            // The "analysed data" heading appears only when there is at least one database and one
            // object; the lists below are written with each item's ToString.
            if (setting.Databases != null && setting.Databases.Count >= 1 && setting.MnameObjects != null && 
                setting.MnameObjects.Count >=1)
            {
                Body += string.Format("<br/>");
                Body += string.Format("{0}:", Translation.AnalysedData);
                Body += string.Format("<br/>");
            }
            if (setting.Databases != null && setting.Databases.Count > 0)
            {
                foreach (ToDB db in setting.Databases)
                {
                    Body += string.Format("{0}{1}",
                            db
                        ,("<br/>"));
                }
            }
            if (setting.MnameObjects != null && setting.MnameObjects.Count > 0)
            {
                foreach (MnameObject data in setting.MnameObjects)
                {
                    Body += string.Format("{0}{1}{2}",
                        "\t",data
                        , ("<br/>"));
                }
            }
            Body += Environment.NewLine;
            
            // States the store folder when reports are also stored there.
            if (setting.StoreReports && !string.IsNullOrEmpty(setting.StoreFolder))
            {
                Body += string.Format("{0}: {1}",
                    Translation.ReportsWereStoredTo, setting.StoreFolder);
            }

            return Body;
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        private static string ValidateFileName(string name)
        {
            // Each run of characters that Path.GetInvalidFileNameChars reports for the platform
            // becomes a single underscore, so "a<>b" gives "a_b" on Windows.
            String regexsearch = Regex.Escape(new string(Path.GetInvalidFileNameChars()));
            String pattern = string.Format("[{0}]+", regexsearch);
            String newFileName = Regex.Replace(name, pattern, "_");
            return newFileName;
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="Mes"></param>
        public void SendNow(Msg Mes)
        {

            // Builds and mails a report at once for each ID in ListInt, sending a status message
            // back with the original header for each one. The result is a message, not a return
            // value.
            if (Mes == null)
            {
                return;
            }
            if (Mes.bd == null)
            {
                return;
            }
            if (Mes.bd.ListInt == null)
            {
                return;
            }
            foreach (int ID in Mes.bd.ListInt)
            {
                // The whole report build and mail for each ID runs while holding List_Lock, so
                // scheduled runs that need the dictionary wait until it ends.
                lock (List_Lock)
                {
                    int DevID = ID;
                    // An unknown ID and a null entry both get the same "not found" reply, and the
                    // loop goes on with the next ID.
                    if (!Dict.ContainsKey(DevID))
                    {
                        Msg O = new Msg();
                        O.hd = Mes.hd;
                        O.bd = new MsgBody { ServiceMessage = "Report configuration not found" };
                        main.queues.SerializeAndSend(O);
                        continue;
                    }
                    ReportSetting reportSetting = this.Dict[DevID];
                    if (reportSetting == null)
                    {
                        Msg O = new Msg();
                        O.hd = Mes.hd;
                        O.bd = new MsgBody { ServiceMessage = "Report configuration not found" };
                        main.queues.SerializeAndSend(O);
                        continue;
                    }
                    DateRange evalRange = null;
                    // The period ends at today's midnight rather than at the setting's NextSend,
                    // so it is the last full period before now.
                    evalRange = GetRangeByEvalTime(reportSetting.EvaluatingTime);
                    if (evalRange == null)
                    {
                        Msg O = new Msg();
                        O.hd = Mes.hd;
                        O.bd = new MsgBody { ServiceMessage = "Failed to evaluate report interval" };
                        main.queues.SerializeAndSend(O);
                        continue;
                    }
                    InfoClass Info = null;

                    MainReport ThisReport = null;
                    ThisReport = this.CreateReport(reportSetting, evalRange, out Info);

                    // A missing report is accepted only for OtherSetting settings, which then send
                    // the mail without a PDF.
                    if (ThisReport == null && !(reportSetting.OtherSetting))
                    {
                        Msg O = new Msg();
                        O.hd = Mes.hd;
                        O.bd = new MsgBody { ServiceMessage = "Failed to create report" };
                        main.queues.SerializeAndSend(O);
                        continue;
                    }
                    if (!main.CheckAndCreateFolder(main.TempFolderName))
                    {
                        Msg O = new Msg();
                        O.hd = Mes.hd;
                        O.bd = new MsgBody { ServiceMessage = "Failed to save report" };
                        main.queues.SerializeAndSend(O);
                        continue;
                    }

                    //Setting instance of class that paramentgerise creation of pdf
                    string onlinepath = "";
                    if (ThisReport != null)
                    {
                        PdfExportOptions pdfOptions = new PdfExportOptions();
                        //Now setting path for files;
                        string rheader = ValidateFileName(ThisReport.HeaderText.Length > 0 ? ThisReport.HeaderText : Translation.Report);
                        string seppar = "-";
                        string docname = rheader + seppar + DateTime.Now.ToString("dd_MM_yy");
                        string bckpath = string.Format(@"{0}\{1}", main.TempFolderName, docname);
                        int count = 0;
                        // Old files from earlier runs are deleted to reuse the lowest index. If
                        // "_0.pdf" is gone after about 600 ms of polling it is used; if deleting
                        // fails or the file is still there, "_1.pdf" is checked next.
                        while (File.Exists(bckpath + "_" + count + ".pdf"))
                        {
                            try
                            {
                                File.Delete(bckpath + "_" + count + ".pdf");
                                int filelocks = 0;
                                while (File.Exists(bckpath + "_" + count + ".pdf"))
                                {
                                    Thread.Sleep(100);
                                    filelocks++;
                                    if (filelocks > 5)
                                    {
                                        break;
                                    }
                                }
                                if (!File.Exists(bckpath + "_" + count + ".pdf"))
                                {
                                    break;
                                }
                            }
                            catch (Exception Exc)
                            {
                                ServiceLog.Error(Exc);
                            }
                            count = count + 1;
                        }

                        onlinepath = bckpath + "_" + count + ".pdf";
                        try
                        {
                            // An export error clears onlinepath, which the check below turns into
                            // a "Failed to generate pdf" reply.
                            ThisReport.ExportToPDF(onlinepath, pdfOptions);
                        }
                        catch (Exception et)
                        {
                            onlinepath = string.Empty;
                            ServiceLog.Error(et);
                        }

                        if (string.IsNullOrEmpty(onlinepath))
                        {
                            Msg O = new Msg();
                            O.hd = Mes.hd;
                            O.bd = new MsgBody { ServiceMessage = "Failed to generate pdf" };
                            main.queues.SerializeAndSend(O);
                            continue;
                        }
                    }
                    string exmessage = string.Empty;
                    // The bool result is not used; success is judged only by whether exmessage
                    // stayed empty.
                    SendMailNow(reportSetting, onlinepath, ref exmessage, "");
                    if (string.IsNullOrEmpty(exmessage))
                    {
                        Msg O = new Msg();
                        O.hd = Mes.hd;
                        O.bd = new MsgBody { ServiceMessage = "Report Succesfully send" };
                        main.queues.SerializeAndSend(O);
                    }
                    else
                    {
                        Msg O = new Msg();
                        O.hd = Mes.hd;
                        O.bd = new MsgBody { ServiceMessage = string.Format("Report: {0}", exmessage) };
                        main.queues.SerializeAndSend(O);
                    }
                }
            }
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="EvaluateTime"></param>
        /// <returns></returns>
        private DateRange GetRangeByEvalTime(int EvaluateTime)
        {
            // Same period rules as GetRange, but measured back from the current date rather than
            // from NextSend.
            DateRange evalRange = null;
            DateTime last = new DateTime();
            DateTime first = new DateTime();

            // Midnight of the current UTC date; daily on 5 Mar gives 4 Mar 00:00 to 5 Mar 00:00.
            last = new DateTime(DateTime.Now.ToUniversalTime().Year,
                DateTime.Now.ToUniversalTime().Month, DateTime.Now.ToUniversalTime().Day,
                0, 0, 0);
            first = new DateTime();
            long difference = GetEvaluatingTimeInSeconds(EvaluateTime, last);
            if (difference == long.MaxValue)
            {
                return null;
            }
            first = last.AddSeconds(-difference);
            // Hour periods end now, for example 6 hours gives the last six hours.
            if (EvaluateTime > 0)
            {
                last = DateTime.Now.ToUniversalTime();
                first = last.AddHours(-EvaluateTime);
            }
            evalRange = new DateRange(first.ToUniversalTime(), last.ToUniversalTime());

            return evalRange;
        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="setting"></param>
        /// <param name="finpath"></param>
        /// <param name="message"></param>
        /// <param name="p"></param>
        /// <param name="p_3"></param>
        private bool SendMailNow(ReportSetting setting, string finpath,
            ref string exmessage, string usermessage)
        {
            ServiceLog.Debug("------------SEND NOW--------------------");
            
            // Mails one file together with the setting's summary and usermessage, and returns
            // SendMail's result with its error text in exmessage.
            if (setting == null)
            {
                exmessage = "Configuration is empty";
                return false;
            }
            // A non-empty path must exist unless OtherSetting is set; an empty path passes this
            // check.
            if (finpath != "" && !File.Exists(finpath) && !setting.OtherSetting)
            {
                exmessage = "PDF file not found";
                return false;
            }
            List<string> emailaddreslist = setting.EmailAddrList;
            List<string> attachements = new List<string>();
            attachements.Add(finpath);

            string additionalattachements = "";
            string buildreportmesage = "";
            // The same status part and body order as SendReportByMail, with two line breaks before
            // usermessage.
            if (setting.StateReport)
            {
                additionalattachements = main.CreateHTMLReport(setting.DeviceStatus);
                string devlogpath = main.SendMail.CreateLogAttachement(1);
                attachements.Add(devlogpath);

                buildreportmesage += (additionalattachements);
            }
            else if (setting.DeviceStatus)
            {
                buildreportmesage += (main.GetDevicesStatusStringForMail());
            }


            buildreportmesage += GetReportBody(setting);

            buildreportmesage += Environment.NewLine;


            string subject = GetSubject(setting);

            buildreportmesage += Environment.NewLine;

            buildreportmesage += usermessage;

            return main.SendMail.SendMail(emailaddreslist, attachements, buildreportmesage,
                subject, ref exmessage);
        }

        #region Rozhraní

        /// <summary>
        /// Thin wrappers that ProcessMessage calls; their bool results are not read there.
        /// </summary>
        private bool AddReportSetting(Msg Mes)
        {
            return this.Add(Mes);

        }
        private bool EditReportSetting(Msg mes)
        {
            return this.Edit(mes);
        }
        private void RemoveReportSetting(Msg Mes)
        {
            this.Remove(Mes);
        } //odstraní log
        private void Report_SendNow(Msg Mes)
        {
            this.SendNow(Mes);
        }
        private void EnableDisableReportSetting(Msg Mes)
        {
            this.DisableEnable(Mes);
        }
        private List<ReportSetting> GetAllReportSetting(Msg Mes)
        {
            return GetAllReportSetting();
        }
        #endregion
        #region class - OperationTimer

        /// <summary>
        /// Wraps a System.Timers.Timer so that each handler set in Elapsed runs once: Done clears
        /// Elapsed before calling the handler, and the owner has to set it again before the next
        /// start. The timer raises its event on a thread-pool thread.
        /// </summary>
        public class OperationTimer
        {
            public OperationTimer()
            {
                // Lock_MainTimer is static, so every OperationTimer instance shares one lock.
                lock (Lock_MainTimer)
                {
                    this.Timer_Main.Elapsed += this.Done;
                }
            }

            public OperationTimer(double interval, EventHandler elapsed)
            {
                lock (Lock_MainTimer)
                {
                    this.Timer_Main.Elapsed += this.Done;
                    this.Timer_Main.Interval = interval;
                    this.Elapsed = elapsed;
                }
            }

            // Events
            private event EventHandler _Elapsed;

            // Méthodes
            private void Done(object obj, EventArgs e)
            {
                // The handler is copied before it is cleared, so it still runs even though Elapsed
                // is null from here on.
                EventHandler elapsed = this._Elapsed;
                lock (Lock_MainTimer)
                {
                    this.Elapsed = null;
                }
                if (elapsed != null)
                {
                    elapsed(obj, e);
                }
            }

            // Propriétés
            public EventHandler Elapsed
            {
                get
                {
                    return this._Elapsed;
                }
                set
                {
                    this._Elapsed = value;
                }
            }

            /// <summary>
            /// Stored under its own lock and not used by the timer itself.
            /// </summary>
            public LaunchTimes SetFor
            {
                get
                {
                    LaunchTimes _SetForTMP;
                    lock (Lock_SetFor)
                    {
                        _SetForTMP = this._SetFor;
                    }
                    return _SetForTMP;
                }
                set
                {
                    lock (Lock_SetFor)
                    {
                        this._SetFor = value;
                    }
                }
            }

            public bool Running
            {
                get
                {
                    bool _RunningTMP;
                    lock (Lock_MainTimer)
                    {
                        _RunningTMP = this.Timer_Main.Enabled;
                    }
                    return _RunningTMP;
                }
            }

            public bool AutoReset
            {
                get
                {
                    bool _AutoResetTMP;
                    lock (Lock_MainTimer)
                    {
                        _AutoResetTMP = this.Timer_Main.AutoReset;
                    }
                    return _AutoResetTMP;
                }
                set
                {
                    lock (Lock_MainTimer)
                    {
                        this.Timer_Main.AutoReset = value;
                    }
                }
            }

            private double Interval
            {
                get
                {
                    double _IntervalTMP;
                    lock (Lock_MainTimer)
                    {
                        _IntervalTMP = this.Timer_Main.Interval;
                    }
                    return _IntervalTMP;
                }
                set
                {
                    lock (Lock_MainTimer)
                    {
                        this.Timer_Main.Interval = value;
                    }
                }
            }

            // Méthodes
            public void SetIntervalAndStart(double interval)
            {
                // Stops a running timer before the new interval is set, then enables it, so the
                // wait counts from this call.
                if (this.Running)
                {
                    this.Stop();
                }
                this.Interval = interval;
                this.Start();
            }

            public void Start()
            {
                lock (Lock_MainTimer)
                {
                    this.Timer_Main.Enabled = true;
                }
            }
            public void Stop()
            {
                lock (Lock_MainTimer)
                {
                    this.Timer_Main.Enabled = false;
                }
            }

            // Champs
            private System.Timers.Timer Timer_Main = new System.Timers.Timer();
            private LaunchTimes _SetFor;
            /// <summary>
            /// Both locks are static and shared by all instances.
            /// </summary>
            private static object Lock_MainTimer = new object();
            private static object Lock_SetFor = new object();
        }
        #endregion
        #region class - LaunchTimes

        /// <summary>
        /// Launch entries kept in ascending time order (OperIdent[2]) by Add_My. LaunchOperation
        /// and SetTimer read the earliest entry from here.
        /// </summary>
        public class ListLaunchTimes
        {
            // Champs
            private List<LaunchTimes> _list = new List<LaunchTimes>();
            /// <summary>
            /// Static, so every ListLaunchTimes instance shares the lock.
            /// </summary>
            private static object Lock_List = new object();

            // Méthodes
            public long FindMin(int index)
            {
                // Smallest value in the given OperIdent column, or -1 for an empty list; SetTimer
                // treats -1 as "nothing scheduled".
                long value;
                lock (Lock_List)
                {
                    value = long.MaxValue;
                    if (this._list == null || this._list.Count == 0)
                    {
                        return -1L;
                    }
                    foreach (LaunchTimes current in this._list)
                    {
                        if (current.OperIdent[index] < value)
                        {
                            value = current.OperIdent[index];
                        }
                    }
                }
                return value;
            }

            // Propriétés
            public List<LaunchTimes> List
            {
                get
                {
                    List<LaunchTimes> _ListTMP;
                    lock (Lock_List)
                    {
                        _ListTMP = this._list;
                    }
                    return _ListTMP;
                }
                set
                {
                    lock (Lock_List)
                    {
                        this._list = value;
                    }
                }
            }

            public int Count
            {
                get
                {
                    int _CountTMP;
                    lock (Lock_List)
                    {
                        _CountTMP = this._list.Count;
                    }
                    return _CountTMP;
                }
            }

            // Méthodes
            public bool Add_My(LaunchTimes item)
            {
                bool tmp;
                lock (Lock_List)
                {
                    // The first entry is added without a search, and false is returned.
                    if (this._list.Count <= 0)
                    {
                        this._list.Add(item);
                        return false;
                    }
                    // Inserts before the first entry with a later time, so entries with equal
                    // times keep the order they were added in.
                    int index = this._list.FindIndex((LaunchTimes p) => p.OperIdent[2] > item.OperIdent[2]);
                    if (index < 0)
                    {
                        this._list.Add(item);
                    }
                    else
                    {
                        this._list.Insert(index, item);
                    }

                    SetTimerNext();

                    // false when the new entry became the earliest, true when it went further
                    // back; AddToLaunchTimes ignores this and arms the timer again anyway.
                    if (index == 0)
                    {
                        return false;
                    }
                    tmp = true;
                }
                return tmp;
            }


            private void SetTimerNext()
            {
            }
            /// <summary>
            /// 
            /// </summary>
            /// <returns></returns>
            public long GetNextDownloadTime()
            {
                // Earliest launch time in ticks, or -1 when the list is empty.
                return this.FindMin(2);
            }
            /// <summary>
            /// 
            /// </summary>
            /// <returns></returns>
            public List<LaunchTimes> GetNextTimes()
            {
                lock (Lock_List)
                {
                    if (this._list != null && this._list.Count > 0)
                    {
                        // Nothing is returned while the earliest entry is still in the future.
                        long min = FindMin(2);
                        if (min > DateTime.Now.Ticks)
                        {
                            return null;
                        }
                        // One second in ticks. With entries at T, T+0.5 s and T+3 s and T due, the
                        // first two are returned and removed together, while T+3 s stays for a
                        // later timer tick.
                        long treshold = TimeSpan.TicksPerSecond;
                        List<LaunchTimes> tmp = _list.FindAll(
                            delegate(LaunchTimes a)
                            {
                                return a.OperIdent[2] < min + treshold;
                            }
                            );
                        // The returned entries are taken out of the list, so each launch runs only
                        // once; Complete puts the next one back in.
                        RemoveAllByTime(min, treshold);
                        SetTimerNext();
                        return tmp;
                    }
                    return null;
                }
            }
            public void Clear()
            {
                lock (Lock_List)
                {
                    this._list.Clear();
                }
            }
            public void SortByTime()
            {
                lock (Lock_List)
                {
                    if (this._list != null)
                    {
                        this._list.Sort(
                            delegate(LaunchTimes a, LaunchTimes b)
                            {
                                // Orders by launch time, the same order Add_My keeps.
                                return a.OperIdent[2].CompareTo(b.OperIdent[2]);
                            }
                        );
                    }
                }
            }
            public void SortByOperID()
            {
                lock (Lock_List)
                {
                    if (this._list != null)
                    {
                        this._list.Sort(
                            delegate(LaunchTimes a, LaunchTimes b)
                            {
                                return a.OperIdent[1].CompareTo(b.OperIdent[1]);
                            }
                        );
                    }
                }
            }
            public void RemoveByOperID(long OperID)
            {
                RemoveAll(
                    delegate(LaunchTimes a)
                    {
                        // Removes every entry of one setting, whatever its time.
                        return a.OperIdent[1] == OperID;
                    }
                );
            }
            public void RemoveByTime(long Time)
            {
                RemoveAll(
                    delegate(LaunchTimes a)
                    {
                        // Only entries at exactly this tick count are removed.
                        return a.OperIdent[2] == Time;
                    }
                );
            }
            public void RemoveAll(Predicate<LaunchTimes> p)
            {
                lock (Lock_List)
                {
                    if (this._list != null)
                    {
                        this._list.RemoveAll(p);
                    }
                }
            }
            public void RemoveAllByTime(long Time, long Treshold)
            {
                RemoveAll(
                    delegate(LaunchTimes a)
                    {
                        // Removes every entry up to one threshold after Time, overdue ones
                        // included.
                        return (a.OperIdent[2] <= Time + Treshold);
                    }
                );
            }
        }

        /// <summary>
        /// A three-slot launch record: [0] is set to 0, [1] holds the setting ID and [2] the launch
        /// time in ticks.
        /// </summary>
        public class LaunchTimes
        {
            private long[] _OperIdent;
            private static object Lock_OperIdent = new object();

            public long[] OperIdent
            {
                get
                {
                    return _OperIdent;
                }
                set
                {
                    _OperIdent = value;
                }
            }

            /// <summary>
            /// Keeps the caller's array as it is; ListLaunchTimes reads indexes 1 and 2, so the
            /// array needs at least three elements.
            /// </summary>
            public LaunchTimes(long[] OperIdent)
            {
                _OperIdent = OperIdent;
            }

            public LaunchTimes(long OperID, long Time)
            {
                _OperIdent = new long[3];
                _OperIdent[0] = 0;
                _OperIdent[1] = OperID;
                _OperIdent[2] = Time;
            }
        }
        #endregion
        /// <summary>
        /// Results and scheduling directives that CreateReport passes back to GenerateReport;
        /// GenerateReport reads Result, SetTime, Complete, Sleep and SetFailure.
        /// </summary>
        public class InfoClass
        {
            public Result Result {get;set;}
            public bool SetFailure {get;set;}
            public bool Disable {get;set;}
            public bool Sleep {get;set;}
            public int SetTime {get;set;}
            public bool ResetFails {get;set;}
            public bool Complete {get;set;}

            public InfoClass()
            {
                Result = new Result();
                SetFailure = false;
                Disable = false;
                Sleep = false;
                // int.MaxValue is the "leave LastSend and NextSend alone" value in GenerateReport.
                SetTime = int.MaxValue;
                Complete = false;
            }

            /// <summary>
            /// GetRange uses this form with a null Result, SetTime 0 and Complete true for an
            /// unsupported period code.
            /// </summary>
            public InfoClass(Result result, bool setFailure, bool disable, bool sleep, int setTime, bool resetFails, bool complete)
            {
                Result = result;
                SetFailure = setFailure;
                Disable = disable;
                Sleep = sleep;
                SetTime = setTime;
                ResetFails = resetFails;
                Complete = complete;
            }
        }
    }
}
