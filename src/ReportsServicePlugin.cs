/*
 * Schedules, builds and emails PDF reports for a set of ReportSetting entries kept in Dict under
 * integer IDs, and saves that set to an XML file after each change. ProcessMessage reads the
 * request string and calls the add, edit, remove, enable/disable or send-now handlers; each one
 * changes Dict under List_Lock and then calls Save. Every enabled entry has a LaunchTimes record
 * (ID plus due ticks) in the time-ordered list. SetTimer arms the one-shot MainTimer for the
 * earliest record, and LaunchOperation starts GenerateReport on its own thread for each record
 * that is due. GenerateReport records a Result and a failure count, then calls SetTime and
 * Complete to compute the next send time and queue it again. SetMainThread has to run first,
 * because every path that saves, loads or mails goes through main.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Serialization;
using DevExpress.Xpo;
using DevExpress.XtraPrinting;
using ENVIS;
using ENVIS.Business;
using ENVIS.Facade;
using ENVIS.Model;
using QUADETOR.Remoting;
using QUADETOR.Remoting.Message;
using QUADETOR.Remoting.Structures;
using QUADETOR.Types;
using ENVIS.Online;
using Resources;
using log4net;
using System.Collections.Concurrent;
using Result = QUADETOR.Remoting.Structures.Result;

namespace EOnlineReports.eplug
{
    /// <summary>
    /// The plugin class: Dict, list and MainTimer are instance fields, so two instances keep
    /// separate schedules. DB_Lock is static, so calls to CreateReport from every instance in the
    /// process run one at a time.
    /// </summary>
    [PluginID(769)]
    [PluginDescAttribute("ENVIS.Online Reporting service", "Reporting service"),
    PluginDescAttribute("de", "ENVIS.Online Berichterstattungsdienst", "Report-Service."),
    PluginDescAttribute("cs", "Služba ENVIS.Online protokoly", "Služba pro zasílání protokolů")]
    public class ReportsServicePlugin : ENVIS.Facade.IOnlineReportsPlugin
    {
        #region Fields and Properties

        /// <summary>
        /// Millisecond multipliers for Thread.Sleep and timer intervals. GenerateReport sleeps
        /// Sleeptime * minutes, which with Sleeptime = 1 is 60000 ms.
        /// </summary>
        public const int seconds = 1000;

        public const int minutes = 60000;

        public const int hours = 3600000;

        /// <summary>
        /// Report settings keyed by the ID that GetNextDevID hands out. Lookups pass int IDs, which
        /// widen to the long key. Every read and write goes through List_Lock, and this is the
        /// collection that Save writes out.
        /// </summary>
        private Dictionary<long, ReportSetting> Dict = new Dictionary<long, ReportSetting>();

        /// <summary>
        /// Guards Dict together with the matching changes to list, so a setting and its pending
        /// launch change as one step. Monitor locks are re-entrant, so methods that already hold it
        /// can call SetNextDownloadTime, SetTimer or GetNextDevID, which take it again.
        /// </summary>
        private object List_Lock = new object();

        /// <summary>
        /// Static, so it serialises database session creation and report building across all plugin
        /// instances in the process.
        /// </summary>
        private static object DB_Lock = new object();

        /// <summary>
        /// Joined directly to main.ConfigsFolderName with no separator in between, so the resulting
        /// path is exactly that folder string followed by this name.
        /// </summary>
        private string FileName = "ReportsSetting.xml";

        /**
         * neni static, pokud pluginu jsou dva instance pluginu -> dve ruzne plugin dll
         */
        private OperationTimer MainTimer = new OperationTimer();

        /// <summary>
        /// One logger shared by every instance and by the nested classes, which log through
        /// ReportsServicePlugin.ServiceLog.
        /// </summary>
        public static readonly ILog ServiceLog = LogManager.GetLogger(typeof(ReportsServicePlugin));

        /// <summary>
        /// Wraps a System.Timers.Timer as a one-shot callback. Done clears Elapsed before it
        /// invokes the handler, so each arming has to set Elapsed again; SetTimer does this every
        /// time. Elapsed runs on a thread-pool thread, not on the thread that armed the timer.
        /// </summary>
        public class OperationTimer
        {
            /// <summary>
            /// Both locks are static, so they are shared by every OperationTimer in the process,
            /// not per instance. Lock_MainTimer guards the timer state and the Elapsed handler.
            /// </summary>
            private static object Lock_MainTimer = new object();
            private static object Lock_SetFor = new object();

            /// <summary>
            /// Read and written only under Lock_SetFor through the SetFor property; nothing in the
            /// timer logic consults it.
            /// </summary>
            private LaunchTimes _SetFor = null;

            private System.Timers.Timer Timer_Main = new System.Timers.Timer();

            /// <summary>
            /// Hooks Done to the timer but does not start it and leaves Interval at the timer's
            /// default. A caller must set Elapsed and call SetIntervalAndStart.
            /// </summary>
            public OperationTimer()
            {
                lock (Lock_MainTimer)
                {
                    Timer_Main.Elapsed += new System.Timers.ElapsedEventHandler(Done);
                }
            }

            /// <summary>
            /// Same wiring as the parameterless constructor, but it also sets the interval and
            /// handler. It still does not enable the timer.
            /// </summary>
            public OperationTimer(double interval, EventHandler elapsed)
            {
                lock (Lock_MainTimer)
                {
                    Timer_Main.Elapsed += new System.Timers.ElapsedEventHandler(Done);
                    Timer_Main.Interval = interval;
                    Elapsed = elapsed;
                }
            }

            /// <summary>
            /// Private event used as plain delegate storage. The Elapsed property replaces it by
            /// assignment, so at most the last assigned handler chain is kept.
            /// </summary>
            private event EventHandler _Elapsed;

            public EventHandler Elapsed
            {
                get { return _Elapsed; }
                set { _Elapsed = value; }
            }

            /// <summary>
            /// Takes a local copy of the handler, then clears the stored one under the lock, and
            /// invokes the copy outside the lock. A second firing before anyone re-arms finds null
            /// and does nothing. Other threads are not blocked on Lock_MainTimer while a long
            /// handler runs.
            /// </summary>
            private void Done(object obj, EventArgs e)
            {
                EventHandler elapsed = _Elapsed;

                lock (Lock_MainTimer)
                {
                    Elapsed = null;
                }

                if (elapsed != null)
                {
                    elapsed(obj, e);
                }
            }

            /// <summary>
            /// Plain locked get and set of a LaunchTimes value; the timer logic itself never
            /// consults it.
            /// </summary>
            public LaunchTimes SetFor
            {
                get { lock (Lock_SetFor) { return _SetFor; } }
                set { lock (Lock_SetFor) { _SetFor = value; } }
            }

            /// <summary>
            /// Reports Timer.Enabled. With AutoReset false the timer disables itself after firing,
            /// so this turns false once the one shot has elapsed.
            /// </summary>
            public bool Running
            {
                get { lock (Lock_MainTimer) { return Timer_Main.Enabled; } }
            }

            /// <summary>
            /// SetTimer sets this to false, so the timer fires once per arming and LaunchOperation
            /// decides when to fire next.
            /// </summary>
            public bool AutoReset
            {
                get { lock (Lock_MainTimer) { return Timer_Main.AutoReset; } }
                set { lock (Lock_MainTimer) { Timer_Main.AutoReset = value; } }
            }

            /// <summary>
            /// System.Timers.Timer rejects intervals that are zero or below or above int.MaxValue,
            /// which is why SetTimer clamps its milliseconds to that range before calling
            /// SetIntervalAndStart.
            /// </summary>
            private double Interval
            {
                get { lock (Lock_MainTimer) { return Timer_Main.Interval; } }
                set { lock (Lock_MainTimer) { Timer_Main.Interval = value; } }
            }

            /// <summary>
            /// Stops a running timer, sets the new interval and enables it again, so the countdown
            /// always restarts from the new value. Each step takes Lock_MainTimer on its own rather
            /// than as one block.
            /// </summary>
            public void SetIntervalAndStart(double interval)
            {
                if (Running) { Stop(); }
                Interval = interval;
                Start();
            }

            public void Start()
            {
                lock (Lock_MainTimer)
                {
                    Timer_Main.Enabled = true;
                }
            }

            public void Stop()
            {
                lock (Lock_MainTimer)
                {
                    Timer_Main.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Pending launches kept in ascending order of due ticks (OperIdent[2]), with the setting
        /// ID in OperIdent[1]. Lock_List is static, so all instances share one lock even though
        /// each plugin owns its own list object.
        /// </summary>
        public class ListLaunchTimes
        {
            private static object Lock_List = new object();

            private List<LaunchTimes> _list = new List<LaunchTimes>();

            /// <summary>
            /// Scans for the smallest value at the given OperIdent index and returns -1 for an
            /// empty list. Example: due ticks 50, 30, 90 at index 2 give 30. It can be called from
            /// GetNextTimes while the lock is already held, because the lock is re-entrant.
            /// </summary>
            public long FindMin(int index)
            {
                lock (Lock_List)
                {
                    long ret = long.MaxValue;

                    if (_list == null || _list.Count == 0)
                    {
                        return -1;

                    }

                    foreach (LaunchTimes e in _list)
                    {

                        if (e.OperIdent[index] < ret)
                        {
                            ret = e.OperIdent[index];
                        }
                    }

                    return ret;
                }
            }

            /// <summary>
            /// Hands out the live list, not a copy, so changes made through it bypass Lock_List
            /// once the getter returns.
            /// </summary>
            public List<LaunchTimes> List
            {
                get { lock (Lock_List) { return _list; } }
                set { lock (Lock_List) { _list = value; } }
            }

            public int Count
            {
                get { lock (Lock_List) { return _list.Count; } }
            }

            /// <summary>
            /// Inserts before the first entry whose time is strictly greater, so entries with equal
            /// times keep their arrival order. Example: times [10, 20, 30] with a new 20 finds
            /// index 2, giving [10, 20, 20, 30]. Returns false when the list was empty or the item
            /// became the first, and true otherwise (including an append at the end).
            /// AddToLaunchTimes calls SetTimer whatever the result is.
            /// </summary>
            public bool Add_My(LaunchTimes item)
            {
                lock (Lock_List)
                {
                    if (_list.Count <= 0)
                    {
                        _list.Add(item);
                        return false;
                    }

                    int pos = _list.FindIndex(p => p.OperIdent[2] > item.OperIdent[2]);

                    if (pos < 0)
                    {
                        _list.Add(item);
                    }
                    else
                    {
                        _list.Insert(pos, item);
                    }

                    SetTimerNext();

                    if (pos == 0)
                    {
                        return false;
                    }
                    return true;
                }
            }

            private void SetTimerNext()
            {
            }

            /// <summary>
            /// The earliest pending due time in ticks, or -1 when nothing is pending. SetTimer
            /// treats -1 as nothing to arm.
            /// </summary>
            public long GetNextDownloadTime()
            {
                return FindMin(2);
            }

            /// <summary>
            /// Returns null when the list is empty or the earliest entry is still in the future,
            /// which happens when a clamped or early firing wakes LaunchOperation ahead of time.
            /// Otherwise it returns and removes the whole batch due within one second of the
            /// earliest. Example: entries at T, T+0.4 s and T+3 s give the first two; T+3 s stays
            /// queued.
            /// </summary>
            public List<LaunchTimes> GetNextTimes()
            {
                lock (Lock_List)
                {
                    if (_list != null && _list.Count > 0)
                    {
                        long Time = FindMin(2);

                        // Due times come from DateTime.Now-based values in CalculateLaunchTime, so
                        // the comparison uses local-time ticks on both sides.
                        if (Time > DateTime.Now.Ticks)
                        {
                            return null;
                        }

                        // One second is 10,000,000 ticks. It groups settings scheduled for the
                        // same moment into one firing.
                        long treshold = TimeSpan.TicksPerSecond;

                        List<LaunchTimes> ret = _list.FindAll(a => (a.OperIdent[2] < Time + treshold));
                        RemoveAllByTime(Time, treshold);

                        SetTimerNext();

                        return ret;
                    }
                    else
                    {
                        return null;
                    }
                }
            }

            public void Clear()
            {
                lock (Lock_List)
                {
                    _list.Clear();
                }
            }

            /// <summary>
            /// Reorders by due time. The comparison delegate uses only OperIdent[2], so the
            /// relative order of equal times is not guaranteed after this sort.
            /// </summary>
            public void SortByTime()
            {
                lock (Lock_List)
                {
                    if (_list != null)
                    {
                        _list.Sort(delegate(LaunchTimes a, LaunchTimes b) { return a.OperIdent[2].CompareTo(b.OperIdent[2]); });
                    }
                }
            }

            /// <summary>
            /// Reorders by setting ID (OperIdent[1]), which breaks the time ordering that Add_My
            /// and GetNextTimes rely on until SortByTime runs again.
            /// </summary>
            public void SortByOperID()
            {
                lock (Lock_List)
                {
                    if (_list != null)
                    {
                        _list.Sort(delegate(LaunchTimes a, LaunchTimes b) { return a.OperIdent[1].CompareTo(b.OperIdent[1]); });
                    }
                }
            }

            /// <summary>
            /// Drops every pending launch for one setting. Edit and DisableEnable call it before
            /// queueing a fresh launch, so the old time does not fire as well.
            /// </summary>
            public void RemoveByOperID(long OperID)
            {
                RemoveAll(a => a.OperIdent[1] == OperID);
            }

            public void RemoveByTime(long Time)
            {
                RemoveAll(a => a.OperIdent[2] == Time);
            }

            /// <summary>
            /// All removals funnel through here so they happen under Lock_List; nothing happens if
            /// the list is null.
            /// </summary>
            public void RemoveAll(Predicate<LaunchTimes> p)
            {
                lock (Lock_List)
                {
                    if (_list != null)
                    {
                        _list.RemoveAll(p);
                    }
                }
            }

            /// <summary>
            /// Removes every entry due at or before Time + Treshold; GetNextTimes calls it right
            /// after collecting its batch.
            /// </summary>
            public void RemoveAllByTime(long Time, long Treshold)
            {
                RemoveAll(a => a.OperIdent[2] <= Time + Treshold);
            }
        }

        /// <summary>
        /// Holds one pending launch as a three-element array. The (OperID, Time) constructor puts 0
        /// in [0], the setting ID in [1] and the due ticks in [2]. The array constructor stores
        /// whatever it is given without checking its length, and ListLaunchTimes indexes [1] and
        /// [2] directly.
        /// </summary>
        public class LaunchTimes
        {
            private static object Lock_OperIdent = new object();

            private long[] _OperIdent = null;

            public long[] OperIdent
            {
                get { return _OperIdent; }
                set { _OperIdent = value; }
            }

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

        /// <summary>
        /// Outcome that CreateReport hands to GenerateReport. Result is recorded, SetFailure
        /// increments the failure counter, Sleep pauses one minute and Complete allows mailing the
        /// error and rescheduling. SetTime = int.MaxValue means the send time is left unchanged; a
        /// negative value restores LastSend, 0 means now and a positive value means NextSend.
        /// </summary>
        public class InfoClass
        {
            public QUADETOR.Remoting.Structures.Result Result { get; set; }
            public bool SetFailure { get; set; }
            public bool Disable { get; set; }
            public bool Sleep { get; set; }
            public int SetTime { get; set; }
            public bool ResetFails { get; set; }
            public bool Complete { get; set; }

            public InfoClass()
            {
                Result = new QUADETOR.Remoting.Structures.Result();
                SetFailure = false;
                Disable = false;
                Sleep = false;
                // int.MaxValue is the "no change" marker that GenerateReport checks before it
                // considers the other SetTime codes.
                SetTime = int.MaxValue;
                Complete = false;
            }

            public InfoClass(QUADETOR.Remoting.Structures.Result result, bool setFailure, bool disable, bool sleep, int setTime, bool resetFails, bool complete)
            {
                this.Result = result;
                this.SetFailure = setFailure;
                this.Disable = disable;
                this.Sleep = sleep;
                this.SetTime = setTime;
                this.ResetFails = resetFails;
                this.Complete = complete;
            }
        }

        #endregion

        public ReportsServicePlugin()
        {
        }

        public override string ToString()
        {
            return "ENVIS.Online Reporting";
        }

        /// <summary>
        /// Host service set by SetMainThread. ProcessMessage returns null while it is unset, but
        /// Load, Save and the report paths dereference it directly.
        /// </summary>
        ServiceMainThread main;
        /// <summary>
        /// Accepts only a ServiceMainThread. Any other object, including null (for which the is
        /// test is false), throws a plain Exception, and main stays unchanged.
        /// </summary>
        public void SetMainThread(object mainThread)
        {
            if (mainThread is ENVIS.Online.ServiceMainThread)
            {
                main = mainThread as ServiceMainThread;
            }
            else
            {
                throw new Exception();
            }
        }

        /// <summary>
        /// Dispatches on the Mes.hd.Req string. reply controls whether the same Mes, refilled with
        /// every setting and the mail groups, goes back through main.queues, and rtrn matters only
        /// for BACKUP_SAVE. Unknown requests fall through, and every path returns null except a
        /// BACKUP_SAVE with rtrn set.
        /// </summary>
        public Msg ProcessMessage(Msg Mes, bool reply, bool rtrn)
        {
            if (main == null)
            {
                return null;
            }

            // The reply is filled after Add, so the returned list already carries the ID and
            // NextSend that Add assigned to the new entry.
            if (Mes.hd.Req == "REPORTS_ADDLOOP")
            {
                AddReportSetting(Mes);

                if (reply)
                {
                    Mes.bd.ListReportSetting = GetAllReportSetting(Mes);
                    Mes.bd.ListEmailGroups = main.SendMail.GetMailGroups();
                    main.queues.SerializeAndSend(Mes);
                }
            }
            else if (Mes.hd.Req == "REPORTS_LOADLOOPS")
            {
                // Appends the incoming settings to the current ones, giving each a new ID. No
                // reply is sent for this request.
                LoadFromStructure(Mes.bd);
            }
            else if (Mes.hd.Req == "REPORTS_EDITLOOP")
            {
                EditReportSetting(Mes);

                if (reply)
                {
                    Mes.bd.ListEmailGroups = main.SendMail.GetMailGroups();
                    Mes.bd.ListReportSetting = GetAllReportSetting(Mes);
                    main.queues.SerializeAndSend(Mes);
                }
            }
            else if (Mes.hd.Req == "REPORTS_REMOVELOOP")
            {
                RemoveReportSetting(Mes);

                if (reply)
                {
                    Mes.bd.ListEmailGroups = main.SendMail.GetMailGroups();
                    Mes.bd.ListReportSetting = GetAllReportSetting(Mes);
                    main.queues.SerializeAndSend(Mes);
                }
            }
            else if (Mes.hd.Req == "REPORTS_GETALLLOOPS")
            {
                if (reply)
                {
                    Mes.bd.ListEmailGroups = main.SendMail.GetMailGroups();
                    Mes.bd.ListReportSetting = GetAllReportSetting(Mes);
                    main.queues.SerializeAndSend(Mes);
                }
            }
            else if (Mes.hd.Req == "REPORTS_GETSETTING")
            {
                // Answers whether or not reply is set, and returns only the settings whose IDs are
                // listed in Mes.bd.ListInt.
                Mes.bd.ListEmailGroups = main.SendMail.GetMailGroups();
                Mes.bd.ListReportSetting = GetReportSetting(Mes);
                main.queues.SerializeAndSend(Mes);
            }
            else if (Mes.hd.Req == "REPORTS_ENABLEDISABLELOOP")
            {
                EnableDisableReportSetting(Mes);

                if (reply)
                {
                    Mes.bd.ListEmailGroups = main.SendMail.GetMailGroups();
                    Mes.bd.ListReportSetting = GetAllReportSetting(Mes);
                    main.queues.SerializeAndSend(Mes);
                }
            }
            else if (Mes.hd.Req == "REPORTS_SENDNOW")
            {
                // Runs report creation and mailing synchronously on the calling thread; SendNow
                // posts its own status message for each ID.
                Report_SendNow(Mes);
            }
            else if (Mes.hd.Req == "REPORTS_REMOVEALL")
            {
                RemoveAll();

                if (reply)
                {
                    Mes.bd.ListEmailGroups = main.SendMail.GetMailGroups();
                    Mes.bd.ListReportSetting = GetAllReportSetting(Mes);
                    main.queues.SerializeAndSend(Mes);
                }
            }
            else if (Mes.hd.Req == "BACKUP_SAVE")
            {
                // Builds a fresh Msg with only the setting list filled, taking a snapshot of Dict
                // under the lock so it is not enumerated while another thread changes it.
                Msg backup = new Msg();
                backup.bd = new MsgBody();
                backup.bd.ListReportSetting = new List<ReportSetting>();

                lock (List_Lock)
                {
                    foreach (KeyValuePair<long, ReportSetting> item in Dict)
                    {
                        backup.bd.ListReportSetting.Add(item.Value);
                    }
                }

                if (rtrn)
                {
                    return backup;
                }
            }

            return null;
        }

        /// <summary>
        /// Pending launches for this instance; Dict and list are changed together under List_Lock.
        /// </summary>
        ListLaunchTimes list = new ListLaunchTimes();

        /// <summary>
        /// Returns the smallest positive key not in Dict. Only 1 to Count is scanned; if all of
        /// those are taken, the loop ends at Count + 1, which must be free. Examples: keys {1, 2,
        /// 4} give 3, keys {1, 2, 3} give 4, and an empty Dict gives 1. IDs freed by Remove are
        /// therefore reused.
        /// </summary>
        int GetNextDevID()
        {
            int ret = 0;

            lock (List_Lock)
            {
                for (ret = 1; ret <= Dict.Count; ++ret)
                {
                    if (!Dict.ContainsKey(ret))
                    {
                        break;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Reads the file that Save writes (a MsgBody in UTF-16) and hands it to LoadFromStructure,
        /// which queues enabled entries and saves. On a format, I/O or other error it logs and
        /// returns without saving, leaving the file as it is. If the file is missing it skips
        /// loading but still calls Save.
        /// </summary>
        public void Load()
        {
            try
            {
                if (File.Exists(main.ConfigsFolderName + FileName) == true)
                {
                    // Same serializer type and Encoding.Unicode as Save, so the file round-trips
                    // between the two.
                    XmlSerializer serializer = new XmlSerializer(typeof(MsgBody));
                    MsgBody Bd;
                    TextReader TR;

                    using (TR = new StreamReader(main.ConfigsFolderName + FileName, Encoding.Unicode))
                    {
                        Bd = (MsgBody)serializer.Deserialize(TR);
                    }

                    LoadFromStructure(Bd);
                }
            }
            catch (InvalidOperationException ioex)
            {
                ServiceLog.Error("Wrong format of file", ioex);
                return;
            }
            catch (IOException ioex)
            {
                ServiceLog.Error("File read error", ioex);
                return;
            }
            catch (Exception ex)
            {
                ServiceLog.Fatal("Unsuported exception", ex);
                return;
            }
            ServiceLog.Info("List of reports loops loaded");

            Save();
        }

        /// <summary>
        /// Copies the Dict values into a MsgBody and overwrites the config file (append false),
        /// creating the folder first. The whole write runs inside List_Lock, so concurrent changes
        /// wait for it. Errors are logged, not rethrown, so callers never see a failed save.
        /// </summary>
        public void Save()
        {
            List<ReportSetting> ListLog = new List<ReportSetting>();

            lock (List_Lock)
            {
                foreach (KeyValuePair<long, ReportSetting> item in Dict)
                {
                    ListLog.Add(item.Value);
                }

                try
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(MsgBody));

                    MsgBody Bd = new MsgBody();

                    Bd.ListReportSetting = ListLog;

                    TextWriter TW;

                    main.CheckAndCreateFolder(main.ConfigsFolderName);

                    using (TW = new StreamWriter(main.ConfigsFolderName + FileName, false, Encoding.Unicode))
                    {
                        serializer.Serialize(TW, Bd);
                        TW.Flush();
                    }

                    ReportsServicePlugin.ServiceLog.Info("List of ReportsSetting saved");
                }
                catch (IOException ioex)
                {
                    ServiceLog.Error("Error while saving list alarms" + ioex);
                }
                catch (Exception ex)
                {
                    ServiceLog.Fatal("Unsuported exception", ex);
                }
            }
        }

        /// <summary>
        /// Takes the IDs from Mes.bd.ListInt; a null Mes or Mes.bd does nothing.
        /// </summary>
        public void Remove(Msg Mes)
        {
            if (Mes == null) { return; }
            if (Mes.bd == null) { return; }

            Remove(Mes.bd.ListInt);
        }

        /// <summary>
        /// Removes each known ID from Dict together with its pending launches; unknown IDs are
        /// skipped. SetTimer then re-arms for the new earliest launch. If none is left, SetTimer
        /// returns without touching the timer, and a later firing finds nothing in GetNextTimes.
        /// </summary>
        public void Remove(List<int> IDs)
        {
            lock (List_Lock)
            {
                foreach (int item in IDs)
                {
                    if (Dict.ContainsKey(item))
                    {
                        Dict.Remove(item);
                        list.RemoveByOperID(item);
                    }
                }

                SetTimer();
            }

            Save();
        }

        /// <summary>
        /// Each non-null incoming item gets a new ID (its own ID is overwritten) and a NextSend
        /// computed from its own LastSend. Enabled ones are queued. A failure on one item is logged
        /// and the rest still load, and the result is saved once at the end.
        /// </summary>
        public void LoadFromStructure(MsgBody bd)
        {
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
                                    // The ID is taken and used within the same held lock, so no
                                    // other add can claim it between GetNextDevID and Dict.Add.
                                    int Dev_ID = GetNextDevID();

                                    item.ID = Dev_ID;

                                    DateTime NextSend = CalculateLaunchTime(item);

                                    item.NextSend = NextSend;

                                    Dict.Add(Dev_ID, item);

                                    if (Dict[Dev_ID].enabled == true)
                                    {
                                        AddToLaunchTimes(new LaunchTimes(Dev_ID, NextSend.Ticks));
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                ReportsServicePlugin.ServiceLog.Error(e);
                            }
                        }
                    }
                }
            }
            Save();
        }

        /// <summary>
        /// Copies the keys first, because removing from Dict while enumerating Dict.Keys would
        /// throw. The long keys are cast to int for Remove.
        /// </summary>
        public void RemoveAll()
        {
            List<int> IDsTODelete = new List<int>();

            foreach (long i in Dict.Keys)
            {
                IDsTODelete.Add((int)i);
            }

            Remove(IDsTODelete);
        }

        /// <summary>
        /// Gives the new setting the next free ID and sets LastSend to now, so the first NextSend
        /// counts from now. Example: a daily send time of 06:00 added at 14:00 on the 3rd gives
        /// 06:00 on the 4th. It returns false for missing input or on an exception, and saves only
        /// on success.
        /// </summary>
        public bool Add(Msg Mes)
        {
            if (Mes == null) { return false; }
            if (Mes.bd == null) { return false; }
            if (Mes.bd.ReportSetting == null) { return false; }

            lock (List_Lock)
            {
                try
                {
                    int Dev_ID = GetNextDevID();

                    Mes.bd.ReportSetting.ID = Dev_ID;
                    Mes.bd.ReportSetting.LastSend = System.DateTime.Now;

                    DateTime NextSend = CalculateLaunchTime(Mes.bd.ReportSetting);

                    Mes.bd.ReportSetting.NextSend = NextSend;

                    Dict.Add(Dev_ID, Mes.bd.ReportSetting);

                    if (Dict[Dev_ID].enabled == true)
                    {
                        AddToLaunchTimes(new LaunchTimes(Dev_ID, NextSend.Ticks));
                    }
                }
                catch (Exception e)
                {
                    ReportsServicePlugin.ServiceLog.Error(e);

                    return false;
                }
            }
            Save();
            return true;
        }

        /// <summary>
        /// Replaces the stored object for an existing ID with the incoming one, keeping the old
        /// enabled flag, ListResults and LastSend. This lets a client edit the schedule without
        /// resetting history or state. NextSend is recomputed from the kept LastSend. An unknown ID
        /// changes nothing but still saves and returns true.
        /// </summary>
        public bool Edit(Msg Mes)
        {
            if (Mes == null) { return false; }
            if (Mes.bd == null) { return false; }
            if (Mes.bd.ReportSetting == null) { return false; }

            lock (List_Lock)
            {
                try
                {
                    if (Dict.ContainsKey(Mes.bd.ReportSetting.ID))
                    {
                        bool enabled = Dict[Mes.bd.ReportSetting.ID].enabled;
                        List<Result> results = Dict[Mes.bd.ReportSetting.ID].ListResults;
                        DateTime last = Dict[Mes.bd.ReportSetting.ID].LastSend;

                        // Drops the old pending launch before recomputing, so the previous
                        // schedule cannot fire alongside the new one.
                        list.RemoveByOperID(Mes.bd.ReportSetting.ID);

                        DateTime NextSend = CalculateLaunchTime(Mes.bd.ReportSetting);

                        Mes.bd.ReportSetting.NextSend = NextSend;
                        Mes.bd.ReportSetting.LastSend = last;

                        Mes.bd.ReportSetting.enabled = enabled;
                        Mes.bd.ReportSetting.ListResults = results;

                        Dict[Mes.bd.ReportSetting.ID] = Mes.bd.ReportSetting;

                        if (Dict[Mes.bd.ReportSetting.ID].enabled == true)
                        {
                            AddToLaunchTimes(new LaunchTimes(Mes.bd.ReportSetting.ID, NextSend.Ticks));
                        }
                        else
                        {
                            // When disabled, no launch is added, so SetTimer is called here to
                            // re-arm for whatever else is still pending.
                            SetTimer();
                        }
                    }
                }
                catch (Exception e)
                {
                    ReportsServicePlugin.ServiceLog.Error(e);
                    return false;
                }
            }
            Save();
            return true;
        }
        
        /// <summary>
        /// A null setting gives new DateTime(), whose Ticks is 0. If that value is queued it lies
        /// in the past, so SetTimer fires in 1 ms.
        /// </summary>
        private DateTime CalculateLaunchTime(ReportSetting reportSetting)
        {
            if (reportSetting == null)
            {
                ReportsServicePlugin.ServiceLog.Debug("ReportSetting null");
                return new DateTime();
            }
            else
            {
                return CalculateLaunchTime(reportSetting.SendTime, reportSetting.LastSend, reportSetting.EvaluatingTime);
            }
        }

        /// <summary>
        /// Counts from last, or from now when last is DateTime.MinValue. Only the time of day is
        /// taken from sendtime. Codes: -1 next day, -2 next Monday, -3 day 1 of next month, -4 day
        /// 1 of next quarter, -5 January 1 of next year, and a positive value adds that many hours.
        /// Zero and other negatives give DateTime.MinValue.
        /// </summary>
        private DateTime CalculateLaunchTime(DateTime sendtime, DateTime last, int EvaluateTime)
        {
            DateTime now = System.DateTime.Now;

            if (last != DateTime.MinValue)
            {
                now = last;
            }

            switch (EvaluateTime)
            {
                // Today's date at the send time, plus one day, whether or not today's send time
                // has passed. Example: base 03:00 on the 3rd with send time 06:00 gives 06:00 on
                // the 4th, not the 3rd.
                case (-1):
                    DateTime DailyDateTime = new DateTime(now.Year, now.Month, now.Day, sendtime.Hour, sendtime.Minute, sendtime.Second);

                    return DailyDateTime.AddDays(1.0);

                // Steps forward a day at a time until it reaches a Monday, so a Monday base gives
                // the following Monday (7 days later) and a Sunday base gives the next day.
                case (-2):
                    for (int i = 1; i <= 7; ++i)
                    {
                        now = now.AddDays(1.0);
                        if (now.DayOfWeek == DayOfWeek.Monday)
                        {
                            return new DateTime(now.Year, now.Month, now.Day, sendtime.Hour, sendtime.Minute, sendtime.Second);
                        }
                    }

                    return now;

                // Day 1 of the base month at the send time, plus one month. Example: a base
                // anywhere in month 3 gives day 1 of month 4.
                case (-3):
                    DateTime MonthlyDateTime = new DateTime(now.Year, now.Month, 1, sendtime.Hour, sendtime.Minute, sendtime.Second);


                    return MonthlyDateTime.AddMonths(1);
                // (Month - 1) / 3 is the quarter index 0 to 3, and the result is day 1 of the next
                // quarter. Example: month 5 gives index 1, so month 7. Month 11 gives index 3, so
                // month 1 of the following year.
                case (-4):

                    int m = 4;
                    int year = now.Year;

                    if (((now.Month - 1) / 3) > 2)
                    {
                        year++;
                        m = 1;
                    }
                    else if (((now.Month - 1) / 3) > 1)
                    {
                        m = 10;
                    }
                    else if (((now.Month - 1) / 3) > 0)
                    {
                        m = 7;
                    }
                    else
                    {
                        m = 4;
                    }

                    return new DateTime(year, m, 1, sendtime.Hour, sendtime.Minute, sendtime.Second);

                case (-5):

                    DateTime YearlyDateTime = new DateTime(now.Year, 1, 1, sendtime.Hour, sendtime.Minute, sendtime.Second);

                    return YearlyDateTime.AddYears(1);

                // Example: EvaluateTime 6 with base 10:00 gives 16:00 the same day. Without a
                // positive value, MinValue is returned, which lies in the past once it is queued.
                default:

                    if (EvaluateTime > 0)
                    {
                        return now.AddHours(EvaluateTime);
                    }

                    return DateTime.MinValue;
            }

        }

        /// <summary>
        /// The IDs come from Mes.bd.ListInt and the new state from Mes.bd.Bool; a null Mes or
        /// Mes.bd does nothing.
        /// </summary>
        public void DisableEnable(Msg Mes)
        {
            if (Mes == null) { return; }
            if (Mes.bd == null) { return; }

            DisableEnable(Mes.bd.ListInt, Mes.bd.Bool);
        }

        /// <summary>
        /// Enabling recomputes NextSend from the stored LastSend and replaces any pending launch;
        /// disabling only drops it. If LastSend is old, NextSend can be in the past. Example: a
        /// daily setting last sent a week ago gets the day after that, fires in 1 ms, and
        /// GenerateReport's loop catches up.
        /// </summary>
        public void DisableEnable(List<int> IDs, bool enable)
        {
            lock (List_Lock)
            {
                foreach (int item in IDs)
                {
                    if (Dict.ContainsKey(item) == true && Dict[item] != null)
                    {
                        Dict[item].enabled = enable;

                        if (Dict[item].enabled == true)
                        {
                            DateTime NextSend = CalculateLaunchTime(Dict[item]);
                            Dict[item].NextSend = NextSend;
                            list.RemoveByOperID(item);
                            AddToLaunchTimes(new LaunchTimes(item, NextSend.Ticks));
                        }
                        else
                        {
                            list.RemoveByOperID(item);
                        }
                    }
                }

                SetTimer();
            }

            Save();
        }

        /// <summary>
        /// Single-ID form of the same logic; SetTimer runs inside AddToLaunchTimes when enabling
        /// and explicitly when disabling.
        /// </summary>
        public void DisableEnable(int ID, bool enable)
        {
            lock (List_Lock)
            {
                if (Dict.ContainsKey(ID) == true && Dict[ID] != null)
                {
                    Dict[ID].enabled = enable;

                    if (Dict[ID].enabled == true)
                    {
                        DateTime NextSend = CalculateLaunchTime(Dict[ID]);
                        Dict[ID].NextSend = NextSend;
                        list.RemoveByOperID(ID);
                        AddToLaunchTimes(new LaunchTimes(ID, NextSend.Ticks));
                    }
                    else
                    {
                        list.RemoveByOperID(ID);
                        SetTimer();
                    }
                }
            }

            Save();
        }

        /// <summary>
        /// Arms the one-shot timer for the earliest pending launch and leaves it untouched when
        /// nothing is pending. Example: a launch 90 s ahead gives 90000 ms. Past times clamp to 1
        /// ms, and times beyond int.MaxValue ms (about 24.8 days) clamp there. That early firing
        /// finds nothing due and re-arms. Elapsed is reassigned on every call because Done clears
        /// it.
        /// </summary>
        private void SetTimer()
        {
            try
            {
                MainTimer.AutoReset = false;

                long min = list.GetNextDownloadTime();

                if (min == (-1))
                {
                    return;
                }

                // A negative difference (launch already overdue) gives a negative span, which the
                // clamp below turns into 1 ms.
                TimeSpan Sp = new TimeSpan(min - DateTime.Now.Ticks);

                long Ms = (long)Sp.TotalMilliseconds;

                if (Ms <= 0)
                {
                    Ms = 1;
                }

                if (Ms > int.MaxValue)
                {
                    Ms = int.MaxValue;
                }

                MainTimer.Elapsed = LaunchOperation;
                MainTimer.SetIntervalAndStart(Ms);
            }
            catch (Exception e)
            {
                ServiceLog.Error("Error in SetTimer", e);
            }
        }

        /// <summary>
        /// Queues the launch and immediately re-arms, so a launch earlier than the current timer
        /// target takes effect.
        /// </summary>
        private void AddToLaunchTimes(LaunchTimes lch)
        {
            list.Add_My(lch);
            SetTimer();
        }

        public bool isForService()
        {
            return true;
        }

        /// <summary>
        /// Runs on the timer's thread. It takes and removes the due batch, then re-arms for the
        /// remaining launches before doing any work. Each launch is looked up by ID again, so
        /// settings removed since queueing return null and are skipped. A setting comes back into
        /// the list only when GenerateReport calls Complete.
        /// </summary>
        private void LaunchOperation(object sender, EventArgs arg)
        {
            List<LaunchTimes> times = list.GetNextTimes();

            SetTimer();

            if (times == null)
            {
                return;
            }

            foreach (LaunchTimes lch in times)
            {
                ReportSetting config = null;
                config = GetReportSetting(lch.OperIdent[1]);

                if (config != null)
                {
                    if (config != null)
                    {
                        // Each report runs on its own thread because GenerateReport can sleep for
                        // minutes and retry. config is declared inside the loop, so each lambda
                        // captures its own setting.
                        new Thread(() => { GenerateReport(config); }).Start();
                    }
                }
            }
        }

        /// <summary>
        /// Reads the setting ID from Mes.bd.Int; a missing Mes, Mes.hd or Mes.bd does nothing.
        /// </summary>
        public void SetNextDownloadTime(Msg Mes)
        {
            if (Mes != null && Mes.hd != null && Mes.bd != null)
            {
                long OperID = Mes.bd.Int;
                SetNextDownloadTime(OperID);
            }
        }

        /// <summary>
        /// Recomputes NextSend from the stored LastSend without touching the pending launch list,
        /// so the timer is not re-armed here.
        /// </summary>
        public void SetNextDownloadTime(long OperID)
        {
            lock (List_Lock)
            {
                if (Dict.ContainsKey(OperID) == true)
                {
                    Dict[OperID].NextSend = CalculateLaunchTime(Dict[OperID]);
                }
            }
        }

        /// <summary>
        /// Reads the ID from Mes.bd.Int and returns DateTime.MinValue when the message is
        /// incomplete.
        /// </summary>
        public DateTime GetNextDownloadTime(Msg Mes)
        {
            if (Mes != null && Mes.hd != null && Mes.bd != null)
            {
                long OperID = Mes.bd.Int;
                return GetNextDownloadTime(OperID);
            }
            else
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// The stored NextSend, or DateTime.MinValue for an unknown ID.
        /// </summary>
        public DateTime GetNextDownloadTime(long OperID)
        {
            lock (List_Lock)
            {
                if (Dict.ContainsKey(OperID) == true)
                {
                    return Dict[OperID].NextSend;
                }
                else
                {
                    return DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// The slot after NextSend, found by passing NextSend as the base. Example: daily with
        /// NextSend 06:00 on the 4th gives 06:00 on the 5th. GenerateReport skips mailing when even
        /// this time has passed. An unknown ID gives DateTime.MaxValue, which always counts as in
        /// the future.
        /// </summary>
        public DateTime GetAfterNextDownloadTime(int OperID)
        {
            lock (List_Lock)
            {
                if (Dict.ContainsKey(OperID) == true)
                {
                    return CalculateLaunchTime(Dict[OperID].SendTime, Dict[OperID].NextSend, Dict[OperID].EvaluatingTime);
                }
                else
                {
                    return DateTime.MaxValue;
                }
            }
        }

        /// <summary>
        /// Tick form of GetNextDownloadTime; an unknown ID gives 0, the ticks of DateTime.MinValue.
        /// </summary>
        public long GetNextDownloadTimeTicks(long OperID)
        {
            return GetNextDownloadTime(OperID).Ticks;
        }

        public long GetNextDownloadTimeTicks(Msg Mes)
        {
            return GetNextDownloadTime(Mes).Ticks;
        }

        /// <summary>
        /// Re-queues a setting after a run. NextSend is computed from the passed setting's LastSend
        /// (callers run SetTime first) and stored on the Dict entry with the same ID. It is queued
        /// only if that entry is enabled, and the state is saved even when setting is null.
        /// </summary>
        private void Complete(ReportSetting setting)
        {
            if (setting != null)
            {
                lock (List_Lock)
                {
                    if (Dict.ContainsKey(setting.ID) == true)
                    {
                        DateTime nextsend = CalculateLaunchTime(setting);
                        Dict[setting.ID].NextSend = nextsend;
                        if (Dict[setting.ID].enabled == true)
                        {
                            AddToLaunchTimes(new LaunchTimes(setting.ID, nextsend.Ticks));
                        }
                    }
                }
            }
            Save();
        }

        /// <summary>
        /// Marks the setting as sent now and recomputes NextSend from that. Example: EvaluatingTime
        /// 6 at 10:00 gives 16:00.
        /// </summary>
        public void SetTime(int ID)
        {
            lock (List_Lock)
            {
                if (Dict.ContainsKey(ID) == true && Dict[ID] != null)
                {
                    Dict[ID].LastSend = DateTime.Now;
                    SetNextDownloadTime(ID);
                }
            }
            Save();
        }

        /// <summary>
        /// GenerateReport calls this with NextSend after a success, so the following slot comes
        /// next, or with the earlier LastSend to retry. Example: daily with LastSend 06:00 on the
        /// 3rd and NextSend 06:00 on the 4th. Passing the 4th moves NextSend to the 5th; passing
        /// the 3rd keeps the 4th, which Complete re-queues and, being past, fires in 1 ms.
        /// </summary>
        public void SetTime(int ID, DateTime Last)
        {
            lock (List_Lock)
            {
                if (Dict.ContainsKey(ID) == true && Dict[ID] != null)
                {
                    Dict[ID].LastSend = Last;
                    SetNextDownloadTime(ID);
                }
            }
            Save();
        }

        /// <summary>
        /// Length in seconds of the period that ends at next. -1 gives 86400 and -2 gives 604800.
        /// -3 uses the days of the month before next (month 3 gives 28 × 86400 = 2,419,200 in a
        /// non-leap year). -4 adds up the three months before. A positive value gives hours × 3600,
        /// and anything else gives long.MaxValue as a "no range" marker.
        /// </summary>
        public long GetEvaluatingTimeInSeconds(int time, DateTime next)
        {
            TimeSpan ts;
            switch (time)
            {
                case -1:
                    {
                        ts = new TimeSpan(1, 0, 0, 0);
                        return (long)ts.TotalSeconds;
                    }
                case -2:
                    {
                        ts = new TimeSpan(7, 0, 0, 0);
                        return (long)ts.TotalSeconds;
                    }
                case -3:
                    {
                        DateTime prvni = next.AddMonths(-1);
                        ts = new TimeSpan(DateTime.DaysInMonth(prvni.Year, prvni.Month), 0, 0, 0);

                        return (long)ts.TotalSeconds;
                    }
                // Example: next on day 1 of month 4 adds months 3, 2 and 1: 31 + 28 + 31 = 90 days
                // = 7,776,000 s in a non-leap year.
                case -4:
                    {
                        DateTime prvni = next.AddMonths(-1);
                        DateTime dva = next.AddMonths(-2);
                        DateTime tri = next.AddMonths(-3);
                        ts = new TimeSpan(DateTime.DaysInMonth(prvni.Year, prvni.Month) + DateTime.DaysInMonth(dva.Year, dva.Month) + DateTime.DaysInMonth(tri.Year, tri.Month), 0, 0, 0);

                        return (long)ts.TotalSeconds;
                    }
                // Adds up all twelve months of the year before next, giving 365 or 366 days.
                case (-5):
                    {
                        int days = 0;
                        for (int i = 1; i <= 12; ++i)
                        {
                            days += DateTime.DaysInMonth(next.Year - 1, i);
                        }

                        ts = new TimeSpan(days, 0, 0, 0, 0);
                        return (long)ts.TotalSeconds;
                    }
                default:
                    if (time > 0)
                    {
                        return time * 60 * 60;
                    }

                    return long.MaxValue;
            }
        }

        /// <summary>
        /// A new list holding the entries currently in Dict; the ReportSetting objects themselves
        /// are the ones Dict holds.
        /// </summary>
        public List<ReportSetting> GetAllReportSetting()
        {
            List<ReportSetting> ret = new List<ReportSetting>();

            lock (List_Lock)
            {
                foreach (KeyValuePair<long, ReportSetting> item in Dict)
                {
                    ret.Add(item.Value);
                }
            }

            return ret;
        }

        /// <summary>
        /// IDs come from Mes.bd.ListInt; a null Mes or Mes.bd gives null rather than an empty list.
        /// </summary>
        public List<ReportSetting> GetReportSetting(Msg Mes)
        {
            if (Mes == null) { return null; }
            if (Mes.bd == null) { return null; }

            return GetReportSetting(Mes.bd.ListInt);
        }

        /// <summary>
        /// Keeps the order of the requested IDs and silently skips unknown or null entries.
        /// </summary>
        public List<ReportSetting> GetReportSetting(List<int> IDs)
        {
            List<ReportSetting> ret = new List<ReportSetting>();

            lock (List_Lock)
            {
                foreach (int item in IDs)
                {
                    if (Dict.ContainsKey(item) == true && Dict[item] != null)
                    {
                        ret.Add(Dict[item]);
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns null for unknown IDs; LaunchOperation relies on this to skip settings removed
        /// after queueing.
        /// </summary>
        public ReportSetting GetReportSetting(long ID)
        {
            ReportSetting ret = null;

            lock (List_Lock)
            {
                if (Dict.ContainsKey(ID) == true && Dict[ID] != null)
                {
                    ret = Dict[ID];
                }
            }

            return ret;
        }

        /// <summary>
        /// Increments the consecutive-failure count that GenerateReport compares with 5 (50 after a
        /// PDF export failure) to stop retrying, and saves it.
        /// </summary>
        public void SetFailure(long ID)
        {
            lock (List_Lock)
            {
                if (Dict.ContainsKey(ID) == true && Dict[ID] != null)
                {
                    Dict[ID].ConsecutiveFailures++;
                }
            }
            Save();
        }

        /// <summary>
        /// Called after a successful mailing, so the next failure starts counting from 1 again.
        /// </summary>
        public void ResetFailure(long ID)
        {
            lock (List_Lock)
            {
                if (Dict.ContainsKey(ID) == true && Dict[ID] != null)
                {
                    Dict[ID].ConsecutiveFailures = 0;
                }
            }
            Save();
        }


        /// <summary>
        /// Keeps a short history. When more than 5 results are stored, the list is sorted with
        /// SortDescendingTime and the entry that sorts last is dropped before the new one is added,
        /// so the list settles at 6. Example: 6 stored become 5, then 6 again. Error results are
        /// also logged, and the whole method swallows exceptions after logging them.
        /// </summary>
        public void SetResult(int ID, QUADETOR.Remoting.Structures.Result result)
        {
            try
            {
                lock (List_Lock)
                {
                    if (Dict.ContainsKey(ID) == true && Dict[ID] != null)
                    {
                        if (Dict[ID].ListResults == null)
                        {
                            Dict[ID].ListResults = new List<QUADETOR.Remoting.Structures.Result>();
                        }
                        try
                        {
                            if (Dict[ID].ListResults.Count > 5)
                            {
                                Dict[ID].ListResults.Sort(Dict[ID].SortDescendingTime);
                                Dict[ID].ListResults.RemoveAt(Dict[ID].ListResults.Count - 1);
                            }
                        }
                        catch (Exception e)
                        {
                            ReportsServicePlugin.ServiceLog.Error(e);
                        }
                        Dict[ID].ListResults.Add(result);

                        if (result != null && result.Status == QUADETOR.Remoting.Structures.Result.State.Error)
                        {
                            ReportsServicePlugin.ServiceLog.Error(result.Message + Environment.NewLine + result.Excep);
                        }
                    }
                }
                Save();
            }
            catch (Exception o)
            {
                ReportsServicePlugin.ServiceLog.Error(o);
            }
        }

        /// <summary>
        /// Returns 0 for an unknown ID, so the caller's "&gt; 5" check then does not stop anything.
        /// </summary>
        public int GetFailures(int ID)
        {
            lock (List_Lock)
            {
                if (Dict.ContainsKey(ID) == true && Dict[ID] != null)
                {
                    return Dict[ID].ConsecutiveFailures;
                }
            }
            return 0;
        }

        /// <summary>
        /// The backup folder path saved after a failed mailing; empty for unknown IDs.
        /// </summary>
        public string GetBckFolder(int ID)
        {
            lock (List_Lock)
            {
                if (Dict.ContainsKey(ID) == true && Dict[ID] != null)
                {
                    return Dict[ID].BackupFolder;
                }
            }
            return string.Empty;
        }

        public void SetBckFolder(int ID, string bckfolder)
        {
            lock (List_Lock)
            {
                if (Dict.ContainsKey(ID) == true && Dict[ID] != null)
                {
                    Dict[ID].BackupFolder = bckfolder;
                }
            }
            Save();
        }

        /// <summary>
        /// Builds the report from the first database only. Under DB_Lock it opens a session,
        /// resolves every object/measure name to a record and loads the layout. It then calls
        /// SetRange for TimeOfReport. When that range equals repRange, it disposes the report and
        /// returns null with info left null, which lets GenerateReport skip repeated ranges. The
        /// session is disposed in finally whatever the outcome.
        /// </summary>
        public MainReport CreateReport(ReportSetting setting, DateTime TimeOfReport, out InfoClass info, ref DateRange repRange)
        {
            MainReport rep = null;

            info = null;

            // No database gives null with info still null, so the caller gets no Result or failure
            // count from this path.
            if (setting.Databases == null || setting.Databases.Count < 1)
            {
                return null;
            }

            ToDB toDB = setting.Databases[0];

            string DB = toDB.DBName;
            string SQL = toDB.SQLServerName;
            string User = toDB.UserID;
            string Password = toDB.PasswordD;

            DBDataSource DB_Helper = null;
            Session Session = null;
            lock (DB_Lock)
            {
                try
                {
                    List<SmpMeasNameDB> records = new List<SmpMeasNameDB>();
                    try
                    {
                        QUADETOR.Lib.DownloadManager.EDownloadResul result = QUADETOR.Lib.DownloadManager.EDownloadResul.Error;
                        // result is filled in by CreateSession, and its name is added to the error
                        // text when no session comes back.
                        Session = ServiceFacade.serviceBll.CreateSession(SQL, DB, User, Password, ref result, true, -1);

                        if (Session == null)
                        {
                            // SetFailure and Sleep are set, but Complete is not. GenerateReport
                            // therefore records the error, sleeps a minute and counts a failure.
                            // With no report made it then reaches its "no reports were created"
                            // branch, which retries the same slot or stops after more than 5
                            // failures.
                            info = new InfoClass(new QUADETOR.Remoting.Structures.Result(QUADETOR.Remoting.Structures.Result.State.Error, DateTime.Now, Resources.GlobalTR.FailedToCreateReport + " " + result.ToString(), Resources.GlobalTR.CheckLogFileForAdditionalInfo), true, false, true, int.MaxValue, false, false);
                            return null;
                        }

                        DB_Helper = new DBDataSource(Session);
                        DB_Helper.Init(null);
                    }
                    catch (Exception dbex)
                    {
                        ServiceLog.Error("1: " + dbex);
                        string message = Resources.GlobalTR.FailedToConnectToDB;
                        // The same outcome as a missing session except that there is no one-minute
                        // sleep; the database error text goes into the Result.
                        info = new InfoClass(new QUADETOR.Remoting.Structures.Result(QUADETOR.Remoting.Structures.Result.State.Error, DateTime.Now, message, dbex.Message), true, false, false, int.MaxValue, false, false);
                        return null;
                    }

                    try
                    {
                        // Each MnameObject becomes a one-element path lookup. Duplicate records
                        // are added only once, by Contains. A null MnameObjects list throws here
                        // and ends up in the catch below.
                        foreach (MnameObject MO in setting.MnameObjects)
                        {
                            if (MO != null)
                            {
                                string[] path = new string[] { MO.Object };

                                SmpMeasNameDB record = DB_Helper.GetRecordByPath(path, MO.SmpIdentify, MO.MName, Session);

                                if (records.Contains(record) == false)
                                {
                                    records.Add(record);
                                }
                            }
                        }
                    }
                    catch (Exception dbex)
                    {
                        ServiceLog.Error("2: " + dbex);
                        // A lookup failure discards every record found so far, so the report is
                        // not built from a partial set.
                        records = null;
                    }

                    if (records != null && records.Count > 0)
                    {
                        // ReportType picks where the layout comes from (user file, database or
                        // built-in default); see LoadReportSetting.
                        ENVIS.Model.SettingTreeNode Set = LoadReportSetting(DB_Helper, setting.ReportPath, setting.ReportType, setting.ReportUserPath);

                        if (Set == null)
                        {
                            ServiceLog.Error("ReportNotFound");
                            info = new InfoClass(new QUADETOR.Remoting.Structures.Result(QUADETOR.Remoting.Structures.Result.State.Error, DateTime.Now, Resources.GlobalTR.FailedToCreateReport + "Report Not Found", Resources.GlobalTR.CheckLogFileForAdditionalInfo), true, false, true, int.MaxValue, false, false);
                            return null;
                        }
                        rep = new MainReport(records, DB_Helper, null, Set.Data);
                        rep.Init();

                        try
                        {
                            // Unlicensed installations still get a report, but with an evaluation
                            // watermark.
                            if (new ENVIS.Model.VerifyPluginLicense().isPluginLicensed(GetType()) == false)
                            {
                                rep.WatermarkText = Resources.GlobalTR.ForEvaluationPurposesOnly;
                                rep.ShowWatermark = true;
                            }

                            rep.Init2();
                            // The range is derived from TimeOfReport by the report itself. SendNow
                            // passes DateTime.MinValue here, and GenerateReport passes NextSend.
                            DateRange catchdaterange = rep.SetRange(null, TimeOfReport);

                            if (catchdaterange != null && repRange != null
                                && catchdaterange.DateMin == repRange.DateMin
                                && catchdaterange.DateMax == repRange.DateMax)
                            {
                                rep.Dispose();
                                return null;
                            }
                            else
                            {
                                // Stores the new range so the next call in GenerateReport's loop
                                // can detect a repeat.
                                repRange = catchdaterange;
                                rep.CreateReport();

                                if (rep == null)
                                {
                                    info = new InfoClass(new QUADETOR.Remoting.Structures.Result(QUADETOR.Remoting.Structures.Result.State.Error, DateTime.Now, Resources.GlobalTR.FailedToCreateReport, Resources.GlobalTR.CheckLogFileForAdditionalInfo), true, false, true, int.MaxValue, false, false);
                                    return null;
                                }
                            }
                        }
                        catch (Exception generex)
                        {
                            ServiceLog.Error("3: " + generex);
                            ServiceLog.Error(generex.StackTrace);
                            rep.Dispose();
                            // Complete is true here, so GenerateReport also mails the error and,
                            // while failures stay at 5 or fewer, rolls back and retries the same
                            // slot after a minute.
                            info = new InfoClass(new QUADETOR.Remoting.Structures.Result(QUADETOR.Remoting.Structures.Result.State.Error, DateTime.Now, Resources.GlobalTR.FailedToCreateReport, generex.Message), true, false, true, int.MaxValue, false, true);
                            return null;
                        }
                    }
                    else
                    {
                        // Reached when no record matched, including after a lookup error; it is
                        // treated like a build failure with Complete set.
                        info = new InfoClass(new QUADETOR.Remoting.Structures.Result(QUADETOR.Remoting.Structures.Result.State.Error, DateTime.Now, Resources.GlobalTR.NoneOfObjectsOrMeasuresNameAgreesWithTheDatabaseContent, ""), true, false, true, int.MaxValue, false, true);
                        return null;
                    }
                }
                finally
                {
                    if (Session != null)
                    {
                        Session.Dispose();
                    }
                }
            }

            return rep;
        }

        /// <summary>
        /// Copies the exported PDF into StoreFolder, creating it if needed, and does nothing when
        /// StoreFolder is empty. ProcessFileName, called with empty values and the current time,
        /// expands any remaining time placeholders and appends _0, _1 and so on until the name is
        /// unused. A failed copy is logged and otherwise ignored.
        /// </summary>
        private void StoreReports(ReportSetting setting, string frompath, string filename)
        {
            ServiceLog.Debug("Storing");

            if (string.IsNullOrEmpty(setting.StoreFolder) == false)
            {
                ServiceLog.Debug("store folder not null");

                if (Directory.Exists(setting.StoreFolder) == false)
                {
                    if (main.CheckAndCreateFolder(setting.StoreFolder) == false)
                    {
                        ServiceLog.Error(string.Format("Failed to create folder for reports: {0}", setting.StoreFolder));
                        return;
                    }
                }

                ServiceLog.Debug("Folder exists : " + setting.StoreFolder);

                // filename is the bare name ProcessFileName returned; it is empty when
                // Path.GetFileName failed there.
                if (filename.Length == 0)
                {
                    ServiceLog.Error(string.Format("Invalid filename"));
                    return;
                }

                string finpath = setting.StoreFolder + @"\" + filename;

                string finpath2 = "";
                string filename2 = "";

                finpath2 = ProcessFileName(finpath, "", "", "", "", "", "", "", DateTime.Now, out filename2);

                try
                {
                    File.Copy(frompath, finpath2);
                }
                catch (Exception ex)
                {
                    ReportsServicePlugin.ServiceLog.Error(ex);
                    ReportsServicePlugin.ServiceLog.Debug("File copying failed");
                }
            }
        }

        /// <summary>
        /// Runs on a worker thread for one due setting. Each pass builds the report for NextSend
        /// and exports it. When the following slot is still ahead, it mails every PDF gathered so
        /// far and moves to the next slot. When the following slot has also passed, it only
        /// advances the slot and keeps the PDF for a later mailing. The loop ends once NextSend is
        /// in the future; failures roll back to the starting LastSend and retry after a minute.
        /// </summary>
        public void GenerateReport(ReportSetting setting)
        {
            string message = "";
            string exmessage = "";
            string bckfolder = "";
            bool userreport = false;
            bool OtherSetting = false;

            if (setting == null)
            {
                return;
            }

            if (setting.Databases == null || setting.Databases.Count == 0 || setting.Databases[0] == null)
            {
                // Without a database the setting records an error, mails it and returns without
                // calling Complete, so it gets no new pending launch. OtherSetting lets it go on
                // with no report.
                if (setting.OtherSetting == false)
                {
                    SetResult(setting.ID, new Result(Result.State.Error, DateTime.Now, Resources.GlobalTR.NoDatabaseSet, ""));
                    SendMailNow(setting, "", ref exmessage, Resources.GlobalTR.NoDatabaseSet + Environment.NewLine);
                    return;
                }
                else
                {
                    OtherSetting = true;
                }
            }

            string ObjectName = "";
            string ObjectAlias = "";
            string SmpIdentify = "";
            string DeviceNo = "";
            // Filled only for exactly one object. They feed ProcessFileName as %RE%, %OB%, %DN%
            // and %SN%, and empty values become "Export" there, as does %DT%, which is always
            // passed empty.
            if (setting.MnameObjects != null && setting.MnameObjects.Count == 1)
            {
                ObjectName = setting.MnameObjects[0].MNameAlias;
                ObjectAlias = setting.MnameObjects[0].ObjectAlias;
                SmpIdentify = setting.MnameObjects[0].SmpIdentify.IdentifyString;
                DeviceNo = setting.MnameObjects[0].SmpIdentify.DeviceNo.ToString();
            }

            // Only a single-element path gives a name; it is passed for %US%, which
            // ProcessFileName does not validate.
            string reportName = "";
            if (setting.ReportPath != null && setting.ReportPath.Length == 1)
            {
                reportName = setting.ReportPath[0];
            }

            if (setting.MnameObjects == null && setting.OtherSetting == false)
            {
                if (setting.OtherSetting == false)
                {
                    SetResult(setting.ID, new Result(Result.State.Error, DateTime.Now, Resources.GlobalTR.NoObjectsAndMeasureNamesSet, ""));
                    SendMailNow(setting, "", ref exmessage, Resources.GlobalTR.NoObjectsAndMeasureNamesSet + Environment.NewLine);
                    return;
                }
                else
                {
                    OtherSetting = true;
                }
            }

            // Multiplier for the retry pauses; with 1, each wait is one minute.
            int Sleeptime = 1;

            // Captured before any slot is advanced; failure paths pass it back to SetTime so the
            // same, still unsent, slot is retried.
            DateTime LastSend = setting.LastSend;

            MainReport rep = null;

            try
            {
                List<string> attach = new List<string>();

                // Carried across passes so CreateReport can return null when a pass would cover
                // the same range as the previous one.
                DateRange repRng = null;

                do
                {
                    InfoClass info = null;

                    rep = null;

                    if (userreport == false && OtherSetting == false)
                    {
                        rep = CreateReport(setting, setting.NextSend, out info, ref repRng);

                        if (info != null)
                        {
                            if (info.Result != null)
                            {
                                SetResult(setting.ID, info.Result);
                            }

                            // Every InfoClass that CreateReport builds carries int.MaxValue, so
                            // with those values this block leaves the times unchanged.
                            if (info.SetTime != int.MaxValue)
                            {
                                if (info.SetTime < 0)
                                {
                                    SetTime(setting.ID, LastSend);
                                }
                                else if (info.SetTime == 0)
                                {
                                    SetTime(setting.ID);
                                }
                                else if (info.SetTime > 0)
                                {
                                    SetTime(setting.ID, setting.NextSend);
                                }
                            }

                            if (info.Complete == true)
                            {
                                Complete(setting);
                            }

                            if (info.Sleep == true)
                            {
                                Thread.Sleep(Sleeptime * minutes);
                            }

                            if (info.SetFailure == true)
                            {
                                SetFailure(setting.ID);
                            }

                            // A failed build with Complete set mails the error text. After more
                            // than 5 failures it returns without rescheduling, so the setting
                            // stays idle. Otherwise it waits a minute, restores the starting
                            // LastSend and re-queues the same slot.
                            if (info.SetFailure == true && info.Complete == true)
                            {
                                string rmessage = "";
                                string rexmessage = "";

                                if (info.Result != null)
                                {
                                    rmessage = info.Result.Message;
                                    rexmessage = info.Result.Excep;
                                }

                                SendMailNow(setting, "", ref exmessage, rmessage + Environment.NewLine + rexmessage);

                                if (GetFailures(setting.ID) > 5)
                                {
                                    return;
                                }
                                else
                                {
                                    if (rep != null)
                                    {
                                        rep.Dispose();
                                        rep = null;
                                    }

                                    Thread.Sleep(Sleeptime * minutes);
                                    SetTime(setting.ID, LastSend);
                                    Complete(setting);
                                    return;
                                }
                            }
                        }
                    }

                    if (rep != null && userreport == false && OtherSetting == false)
                    {
                        PdfExportOptions PDFOptions = new PdfExportOptions();

                        try
                        {
                            PDFOptions.Compressed = true;
                            PDFOptions.ConvertImagesToJpeg = true;
                            PDFOptions.ImageQuality = PdfJpegImageQuality.Medium;
                        }
                        catch
                        {
                        }

                        // Falls back to ReportName and writes that back into the setting object,
                        // so the fallback is stored by the next Save when the object is the Dict
                        // entry.
                        if(setting.filename == "" || setting.filename == null)
                        {
                            setting.filename = setting.ReportName;
                        }

                        string filename = setting.filename;

                        // The PDF goes under main.ReportsFolderName; the placeholders in the name
                        // are expanded by ProcessFileName below.
                        string naplnenifilename = main.ReportsFolderName + @"\" + filename + ".pdf";

                        // Without the reports folder the pass counts a failure and, unless there
                        // are more than 5, retries the same slot after a minute.
                        if (main.CheckAndCreateFolder(main.ReportsFolderName) == false)
                        {
                            string mess = "Failed to create Reports folder";

                            SetResult(setting.ID, new Result(Result.State.Error, DateTime.Now, mess, string.Empty));
                            SetFailure(setting.ID);

                            SendMailNow(setting, "", ref exmessage, mess + Environment.NewLine + "");

                            if (GetFailures(setting.ID) > 5)
                            {
                                return;
                            }

                            Thread.Sleep(Sleeptime * minutes);


                            SetTime(setting.ID, LastSend);
                            Complete(setting);

                            return;

                        }

                        string uname = "";
                        string uname2 = "";

                        uname = ProcessFileName(naplnenifilename, ObjectName, ObjectAlias, SmpIdentify, DeviceNo, "", reportName, "", DateTime.Now, out uname2);


                        try
                        {
                            // The report is disposed and cleared right after export, so the
                            // finally block does not dispose it a second time.
                            rep.ExportToPDF(uname, PDFOptions);
                            rep.Dispose();
                            rep = null;

                            if (setting.StoreReports == true)
                            {
                                StoreReports(setting, uname, uname2);
                            }

                            // attach gathers PDFs across passes, so skipped slots are mailed
                            // together with the first slot that is mailed.
                            attach.Add(uname);
                        }
                        catch (Exception expdf)
                        {
                            string mess = "Failed to export report to PDF";

                            ReportsServicePlugin.ServiceLog.Error(expdf);
                            SetResult(setting.ID, new Result(Result.State.Error, DateTime.Now, mess, expdf.Message));
                            SetFailure(setting.ID);
                            bckfolder = "Složka která neexistuje";

                            SendMailNow(setting, "", ref exmessage, mess + Environment.NewLine + expdf.Message);

                            // The stop threshold is 50 here, not the 5 used elsewhere, so export
                            // failures keep retrying much longer.
                            if (GetFailures(setting.ID) > 50)
                            {
                                return;
                            }

                            Thread.Sleep(Sleeptime * minutes);


                            SetTime(setting.ID, LastSend);
                            Complete(setting);

                            return;
                        }
                    }

                    DateTime NextSend = setting.NextSend;
                    string newtime = NextSend.ToString("g");

                    // Example: daily with NextSend 06:00 on the 4th at 07:00 on the 6th. The
                    // following slot (the 5th) has passed, so this pass only advances. At 07:00 on
                    // the 4th the 5th is ahead, so the gathered PDFs are mailed.
                    DateTime AfterNextSend = GetAfterNextDownloadTime(setting.ID);

                    if (AfterNextSend.Ticks > DateTime.Now.Ticks)
                    {
                        // A backup folder left by an earlier failed mailing is loaded so
                        // SendReportByMail attaches the PDFs stored there.
                        bckfolder = GetBckFolder(setting.ID);
                        ServiceLog.Error("Bck folder loaded as :" + bckfolder);

                        if (attach.Count > 0 || userreport == true || OtherSetting == true)
                        {
                            int failures = 0;
                            message = "";
                            exmessage = "";
                            // With no selected groups no mail is attempted, and the code goes
                            // straight to the OK result and the reset of the failure count.
                            if (setting.SelectedEmailGroups != null && setting.SelectedEmailGroups.Count > 0)
                            {
                                // Up to five attempts one minute apart. failures is passed before
                                // the increment, so the fifth attempt (failures 4) is the one
                                // where SendReportByMail moves the files into a backup folder.
                                // After that the slot is marked as sent and re-queued, and the
                                // backed-up PDFs ride along with the next successful mailing.
                                while (SendReportByMail(setting, attach, ref message, ref exmessage, ref bckfolder, failures, "") == false)
                                {
                                    ServiceLog.Error("Setting bck folder to:" + bckfolder);
                                    SetBckFolder(setting.ID, bckfolder);
                                    failures++;
                                    if (failures > 4)
                                    {
                                        SetResult(setting.ID, new Result(Result.State.Error, DateTime.Now, message, exmessage));

                                        SetTime(setting.ID, setting.NextSend);

                                        Complete(setting);
                                        return;
                                    }
                                    Thread.Sleep(minutes);
                                }
                            }

                            SetResult(setting.ID, new Result(Result.State.OK, DateTime.Now, Resources.GlobalTR.MailReportSent, ""));
                            ResetFailure(setting.ID);

                            ServiceLog.Error("--------------------Done--------------------------");

                            // SendReportByMail clears bckfolder after it deletes the backup folder
                            // on success, so this persists either the cleared value or the folder
                            // still in use.
                            SetBckFolder(setting.ID, bckfolder);

                            // Marks the slot as sent. NextSend becomes the slot after it, which is
                            // in the future here, so the loop condition below normally ends the
                            // loop.
                            SetTime(setting.ID, setting.NextSend);

                            Complete(setting);
                        }
                        else
                        {
                            // Reached when no PDF was produced, for example after a failed build
                            // without Complete or a repeated range. It mails a notice and retries
                            // the same slot after a minute unless there have been more than 5
                            // failures.
                            SendMailNow(setting, "", ref exmessage, "No reports were created, check log file for info");

                            if (GetFailures(setting.ID) > 5)
                            {
                                return;
                            }

                            Thread.Sleep(Sleeptime * minutes);
                            SetTime(setting.ID, LastSend);
                            Complete(setting);

                            return;
                        }
                    }
                    else
                    {
                        ServiceLog.Error("--------------------Skip------------------------------");

                        // Skipping advances the slot without mailing or re-queueing; the next pass
                        // builds the following slot and mails once it catches up.
                        SetTime(setting.ID, setting.NextSend);
                    }

                    ServiceLog.Error("Next: " + newtime + "-:-" + setting.NextSend.ToString("g"));
                } while (setting.NextSend.Ticks <= DateTime.Now.Ticks);
            }
            catch (Exception e)
            {
                // Any unexpected error records a Result. It re-queues after a minute only while
                // the count, read before this failure is added, is 5 or fewer, and then counts the
                // failure.
                ServiceLog.Error(e);

                SetResult(setting.ID, new Result(Result.State.Error, DateTime.Now, Resources.GlobalTR.AnErrorOccurred, e.Message));

                if (GetFailures(setting.ID) <= 5)
                {
                    Thread.Sleep(Sleeptime * minutes);
                    Complete(setting);
                }

                SetFailure(setting.ID);

                return;
            }
            finally
            {
                // Disposes a report left over when an exception interrupted a pass before export.
                if (rep != null)
                {
                    rep.Dispose();
                }
            }
        }

        /// <summary>
        /// Replaces placeholders with time parts and with the values cleaned by ValidateFileName;
        /// us and hr are inserted as given. %yyyy% is replaced before %yy% so the longer token is
        /// not half-consumed, and Replace is case-sensitive, so %MM% (month) and %mm% (minute) stay
        /// apart. Example: "R\Rep_%dd%.pdf" on day 7 gives "R\Rep_07.pdf", then "Rep_07_0.pdf" and
        /// "Rep_07_1.pdf" if those exist.
        /// </summary>
        string ProcessFileName(string origname, string record, string objekt, string dn, string sn, string dt, string us, string hr, DateTime time, out string filename)
        {

            record = ValidateFileName(record);
            objekt = ValidateFileName(objekt);
            dn = ValidateFileName(dn);
            sn = ValidateFileName(sn);
            dt = ValidateFileName(dt);

            origname = origname.Replace("%dd%", time.ToString("dd"));
            origname = origname.Replace("%MM%", time.ToString("MM"));
            origname = origname.Replace("%yyyy%", time.ToString("yyyy"));
            origname = origname.Replace("%yy%", time.ToString("yy"));
            origname = origname.Replace("%HH%", time.ToString("HH"));
            origname = origname.Replace("%mm%", time.ToString("mm"));
            origname = origname.Replace("%ss%", time.ToString("ss"));
            origname = origname.Replace("%RE%", record);
            origname = origname.Replace("%OB%", objekt);
            origname = origname.Replace("%DN%", dn);
            origname = origname.Replace("%SN%", sn);
            origname = origname.Replace("%DT%", dt);
            origname = origname.Replace("%US%", us);
            origname = origname.Replace("%HR%", hr);

            string res = origname;

            int i = 0;
            while (File.Exists(res) == true)
            {
                // The counter goes before the last dot, so the extension is kept; each retry
                // starts from origname, not from the previous candidate.
                res = origname.Insert(origname.LastIndexOf('.'), "_" + i++);
            }

            try
            {
                // The out value is the bare file name StoreReports uses as the copy's name; it
                // becomes empty if GetFileName throws.
                filename = Path.GetFileName(res);
            }
            catch (Exception e)
            {
                ReportsServicePlugin.ServiceLog.Error(e);
                filename = "";
            }

            return res;
        }

        /// <summary>
        /// Strips every character invalid in file names and all spaces. An empty result becomes
        /// "Export", and an exception is logged and gives "export". Example: "Hall A|1" gives
        /// "HallA1".
        /// </summary>
        string ValidateFileName(string novalidatedname)
        {
            try
            {
                StringBuilder sb = new StringBuilder(novalidatedname);
                foreach (char c in Path.GetInvalidFileNameChars())
                {
                    sb.Replace(c.ToString(), string.Empty);
                }

                sb.Replace(" ", string.Empty);

                if (sb.Length > 0)
                {
                    return sb.ToString();
                }

                return "Export";
            }
            catch (Exception ex)
            {
                ReportsServicePlugin.ServiceLog.Error(ex);
                return "export";
            }
        }

        /// <summary>
        /// The period ends at midnight of NextSend's date and starts GetEvaluatingTimeInSeconds
        /// earlier. Example: daily with NextSend 06:00 on the 4th covers 00:00 on the 3rd to 00:00
        /// on the 4th. Positive hours instead end exactly at NextSend. Both ends are converted from
        /// local time to UTC, and an unsupported code returns null with an InfoClass marked
        /// Complete and SetTime 0.
        /// </summary>
        private DateRange GetRange(ReportSetting setting, out InfoClass Info)
        {
            Info = null;

            DateTime end = new DateTime(setting.NextSend.Year, setting.NextSend.Month, setting.NextSend.Day, 0, 0, 0);

            DateTime ret = new DateTime();

            long secs = GetEvaluatingTimeInSeconds(setting.EvaluatingTime, end);

            if (secs == long.MaxValue)
            {
                Info = new InfoClass(null, false, false, false, 0, false, true);
                return null;
            }

            ret = end.AddSeconds(-secs);

            if (setting.EvaluatingTime > 0)
            {
                end = setting.NextSend;
                ret = end.AddHours(-setting.EvaluatingTime);
            }

            return new DateRange(ret.ToUniversalTime(), end.ToUniversalTime());
        }

        /// <summary>
        /// Turns a wildcard into a regex. Dots are unescaped, so they match any character, '*'
        /// becomes '.*', and only the end is anchored. Example: "*.pdf" gives ".*.pdf$", which
        /// matches any text ending in a character followed by "pdf".
        /// </summary>
        public string GetPatern(string str)
        {
            string ret = Regex.Escape(str);
            ret = ret.Replace(@"\.", ".");
            ret = ret.Replace(@"\*", @".*");
            ret = ret + "$";

            return ret;
        }

        /// <summary>
        /// Attaches the given PDFs, any PDFs in bckfolder and, for state reports, a log file. On
        /// success it deletes the sent files and the backup folder when reports are also stored
        /// outside ReportsFolderName, and returns true. A failure with failures above 3 moves the
        /// files into a backup folder and fills message with the moved paths. Every failure returns
        /// false.
        /// </summary>
        private bool SendReportByMail(ReportSetting setting, List<string> attachementss, ref string message,
            ref string exmessage, ref string bckfolder, int failures, string messagetobody)
        {
            if (setting == null)
            {
                return false;
            }

            List<string> paths = new List<string>();

            if (attachementss != null)
            {
                paths.AddRange(attachementss);
            }

            string body = "";
            string htmlbody = "";

            if (setting.StateReport == true)
            {
                body = main.CreateHTMLReport(setting.DeviceStatus);
                string tmp = main.SendMail.CreateLogAttachement();
                paths.Add(tmp);
                htmlbody += body;
            }
            else if (setting.DeviceStatus == true)
            {
                htmlbody += main.GetDevicesStatusStringForMail();
            }

            htmlbody += GetReportBody(setting, "");
            htmlbody += Environment.NewLine;
            htmlbody += messagetobody;
            
            string subject = GetSubject(setting);

            subject += " - ";

            string dodsubject = "";
            try
            {
                if (attachementss != null)
                {
                    foreach (string attpath in attachementss)
                    {
                        // Each distinct report name is added once. Past 260 characters the subject
                        // is cut to 240 and no more names are added. Errors here are swallowed, so
                        // the subject just stays shorter.
                        dodsubject = CreateReportName(attpath);

                        if (subject.Contains(dodsubject) == false)
                        {
                            subject = subject + dodsubject + " ";

                            if (subject.Length > 260)
                            {
                                subject = subject.Substring(0, 240);
                                break;
                            }
                        }
                    }
                }
            }
            catch { }

            // PDFs backed up after earlier failed mailings are sent along with the current ones.
            if (Directory.Exists(bckfolder) == true)
            {
                ServiceLog.Info("Attaching backup");


                try
                {
                    string[] pdfs = Directory.GetFiles(bckfolder, @"*.pdf");

                    if (pdfs != null)
                    {
                        paths.AddRange(pdfs);
                    }
                }
                catch (Exception)
                {

                }
            }

            ServiceLog.Debug("Sending mail");


            if (main.SendMail.SendMail(setting.SelectedEmailGroups, paths, htmlbody, subject, ref exmessage) == true)
            {
                // Deleting happens only when the reports are also kept in a separate store folder.
                // With the same folder, or with storing off, the sent PDFs stay under
                // ReportsFolderName.
                if (setting.StoreReports == true && object.Equals(setting.StoreFolder, main.ReportsFolderName) == false)
                {
                    foreach (string deletefile in paths)
                    {
                        int attemps = 0;

                        // Each file gets up to six delete attempts 500 ms apart before it is left
                        // in place.
                        while (File.Exists(deletefile))
                        {
                            try
                            {
                                File.Delete(deletefile);
                                ReportsServicePlugin.ServiceLog.Info(string.Format("File {0} removed", deletefile));
                                break;
                            }
                            catch (Exception ex)
                            {
                                attemps++;
                                ReportsServicePlugin.ServiceLog.Error("Unable to remove file: " + deletefile, ex);
                                Thread.Sleep(500);
                            }

                            if (attemps > 5)
                            {
                                break;
                            }
                        }
                    }
                    if (Directory.Exists(bckfolder) == true)
                    {
                        try
                        {
                            Directory.Delete(bckfolder, true);
                            // The cleared path is saved at once so GenerateReport does not load a
                            // deleted folder on the next run.
                            bckfolder = string.Empty;
                            SetBckFolder(setting.ID, bckfolder);
                        }
                        catch { }
                    }
                }

                return true;
            }
            else if (failures > 3)
            {
                // Reuses an existing backup folder. Otherwise it picks ReportsFolderName\Backup,
                // or Backup_1, Backup_2 and so on if those exist, and creates it.
                if (string.IsNullOrEmpty(bckfolder) || Directory.Exists(bckfolder) == false)
                {
                    string fols = string.Format(@"{0}\{1}", this.main.ReportsFolderName, "Backup");
                    int i = 0;
                    bckfolder = fols;
                    while (Directory.Exists(bckfolder))
                    {
                        bckfolder = fols + "_" + ++i;
                    }

                    this.main.CheckAndCreateFolder(bckfolder);
                }

                List<string> backuped = new List<string>();
                List<string> topaths = new List<string>();

                foreach (string move in paths)
                {
                    int attemps = 0;

                    while (File.Exists(move))
                    {
                        try
                        {
                            // Keeps the original name inside the backup folder and adds _1, _2 and
                            // so on before the extension if that name is taken.
                            string tf = String.Format(@"{0}\{1}", bckfolder, Path.GetFileName(move));

                            string testfilename = tf;

                            int i = 0;

                            while (File.Exists(tf))
                            {
                                tf = String.Format(@"{0}\{1}_{2}{3}", bckfolder, Path.GetFileNameWithoutExtension(testfilename), ++i, Path.GetExtension(testfilename));
                                ReportsServicePlugin.ServiceLog.Error("File name to save: " + tf);
                                ReportsServicePlugin.ServiceLog.Error("Original file name: " + testfilename);
                            }

                            // Files whose path already contains the backup folder are not moved
                            // again; the break still ends the retry loop for them.
                            if (move.Contains(bckfolder) == false)
                            {

                                File.Move(move, tf);

                                backuped.Add(move);
                                ReportsServicePlugin.ServiceLog.Info(string.Format("File {0} moved to {1}", move, tf));
                                topaths.Add(tf);
                            }
                            break;
                        }
                        catch (Exception ex)
                        {
                            attemps++;
                            ReportsServicePlugin.ServiceLog.Error("Unable to move file: " + move, ex);
                            Thread.Sleep(500);
                        }

                        if (attemps > 5)
                        {
                            break;
                        }
                    }
                }

                foreach (string backup in backuped)
                {
                    try
                    {
                        paths.Remove(backup);
                    }
                    catch
                    {

                    }
                }

                message = Resources.GlobalTR.FailedToSendReports + Environment.NewLine + Resources.GlobalTR.FilesWereBackedUp + @":" + Environment.NewLine;

                // Lists at most the last ten moved paths, newest first. Example: with 12 moved,
                // indexes 11 down to 2 are listed and "..." is added.
                int last = (topaths.Count - 1);
                int first = (topaths.Count - 10) > 0 ? (topaths.Count - 10) : 0;

                for (int i = last; i >= first; --i)
                {
                    message += topaths[i] + Environment.NewLine;
                }

                if (topaths.Count > 10)
                {
                    message += "...";
                }

                message = message.Trim();
                ReportsServicePlugin.ServiceLog.Debug("Message: " + message);
            }

            return false;
        }

        private string GetSubject(ReportSetting setting)
        {
            return "ENVIS.Online " + Resources.GlobalTR.Report;
        }

        /// <summary>
        /// Builds an HTML fragment: a bold title, the given name, then the databases and objects
        /// through their ToString output, and finally the store folder when reports are kept.
        /// Environment.NewLine adds no visible break in HTML; only the &lt;br/&gt; tags do.
        /// </summary>
        private string GetReportBody(ReportSetting setting, string name)
        {
            string body =  "<b>" + "ENVIS.Online" + " PDF " + Resources.GlobalTR.Report;
            body += "</b>";
            body += string.Format("<br/>");

            if (setting == null)
            {
                return body;
            }

            body += string.Format("{0}", name);
            body += string.Format("<br/>");

            body += string.Format("<br/>");
            body += string.Format("<br/>");


            if (setting.Databases != null && setting.Databases.Count >= 1 && setting.MnameObjects != null && setting.MnameObjects.Count >= 1)
            {
                body += string.Format("<br/>");
                body += string.Format("{0}:", Resources.GlobalTR.AnalysedData);
                body += string.Format("<br/>");
            }

            if (setting.Databases != null && setting.Databases.Count > 0)
            {
                foreach (ToDB a in setting.Databases)
                {
                    body += string.Format("{0}{1}", a, @"<br/>");
                }
            }

            if (setting.MnameObjects != null && setting.MnameObjects.Count > 0)
            {
                foreach (MnameObject a in setting.MnameObjects)
                {
                    body += string.Format("{0}{1}{2}", "\t", a, @"<br/>");
                }
            }

            body += Environment.NewLine;

            if (setting.StoreReports == true && string.IsNullOrEmpty(setting.StoreFolder) == false)
            {
                body += string.Format("{0}: {1}", Resources.GlobalTR.ReportsWereSavedTo, setting.StoreFolder);
            }

            return body;
        }

        /// <summary>
        /// For each requested ID it builds the report for DateTime.MinValue, exports it under
        /// ReportsFolderName, stores a copy if configured and mails it, posting one status Msg per
        /// ID with Mes.hd. It does not change LastSend, NextSend, results or failure counts. It
        /// holds List_Lock through report creation and mailing, so other changes to Dict wait until
        /// it finishes.
        /// </summary>
        public void SendNow(Msg Mes)
        {
            if (Mes == null) { return; }
            if (Mes.bd == null) { return; }
            if (Mes.bd.ListInt == null) { return; }

            foreach (int ID in Mes.bd.ListInt)
            {
                lock (List_Lock)
                {

                    if (Dict.ContainsKey(ID) == false)
                    {
                        Msg ls = new Msg();
                        ls.hd = Mes.hd;
                        ls.bd = new MsgBody();
                        ls.bd.ServiceMessage = "Report configuration not found";

                        main.queues.SerializeAndSend(ls);

                        continue;
                    }

                    ReportSetting setting = Dict[ID];

                    if (setting == null)
                    {
                        Msg ls = new Msg();
                        ls.hd = Mes.hd;
                        ls.bd = new MsgBody();
                        ls.bd.ServiceMessage = "Report configuration not found";

                        main.queues.SerializeAndSend(ls);

                        continue;
                    }

                    InfoClass info = null;
                    MainReport rep = null;
                    DateRange repRange = null;


                    // repRange starts as null, so the repeated-range check in CreateReport never
                    // discards this report.
                    rep = CreateReport(setting, DateTime.MinValue, out info, ref repRange);

                    // With OtherSetting a missing report is allowed, and the mail goes out with no
                    // PDF path (uname stays empty).
                    if (rep == null && setting.OtherSetting == false)
                    {
                        Msg ls = new Msg();
                        ls.hd = Mes.hd;
                        ls.bd = new MsgBody();
                        ls.bd.ServiceMessage = "Failed to create report";

                        main.queues.SerializeAndSend(ls);

                        continue;
                    }

                    // If the temp folder cannot be created, this ID is abandoned with a "Failed to
                    // save report" reply, disposing any report built.
                    if (main.CheckAndCreateFolder(main.TempFolderName) == false)
                    {
                        if (rep != null)
                        {
                            rep.Dispose();
                        }

                        Msg ls = new Msg();
                        ls.hd = Mes.hd;
                        ls.bd = new MsgBody();
                        ls.bd.ServiceMessage = "Failed to save report";

                        main.queues.SerializeAndSend(ls);

                        continue;
                    }

                    string ObjectName = "";
                    string ObjectAlias = "";
                    string SmpIdentify = "";
                    string DeviceNo = "";
                    if (setting.MnameObjects != null && setting.MnameObjects.Count == 1)
                    {
                        ObjectName = setting.MnameObjects[0].MNameAlias;
                        ObjectAlias = setting.MnameObjects[0].ObjectAlias;
                        SmpIdentify = setting.MnameObjects[0].SmpIdentify.IdentifyString;
                        DeviceNo = setting.MnameObjects[0].SmpIdentify.DeviceNo.ToString();
                    }

                    string reportName = "";
                    if (setting.ReportPath != null && setting.ReportPath.Length == 1)
                    {
                        reportName = setting.ReportPath[0];
                    }

                    string uname = "";

                    if (rep != null)
                    {
                        if(setting.filename == "" || setting.filename == null)
                        {
                            setting.filename = setting.ReportName;
                        }

                        string filename = setting.filename;

                        string finpath = main.ReportsFolderName + @"\" + filename + ".pdf";

                        PdfExportOptions PDFOptions = new PdfExportOptions();

                        try
                        {
                            PDFOptions.Compressed = true;
                            PDFOptions.ConvertImagesToJpeg = true;
                            PDFOptions.ImageQuality = PdfJpegImageQuality.Medium;
                        }
                        catch
                        {
                        }

                        string uname2 = "";

                        uname = ProcessFileName(finpath, ObjectName, ObjectAlias, SmpIdentify, DeviceNo, "", reportName, "", DateTime.Now, out uname2);
                        try
                        {
                            rep.ExportToPDF(uname, PDFOptions);
                            rep.Dispose();
                            rep = null;
                        }
                        catch (Exception pdfex)
                        {
                            // Clearing uname sends the "Failed to generate pdf" reply below
                            // instead of mailing.
                            uname = string.Empty;
                            rep.Dispose();
                            ReportsServicePlugin.ServiceLog.Error(pdfex);
                        }

                        if (string.IsNullOrEmpty(uname))
                        {

                            Msg ls = new Msg();
                            ls.hd = Mes.hd;
                            ls.bd = new MsgBody();
                            ls.bd.ServiceMessage = "Failed to generate pdf";

                            main.queues.SerializeAndSend(ls);

                            continue;
                        }

                        if (setting.StoreReports == true)
                        {
                            StoreReports(setting, uname, uname2);
                        }
                    }

                    string exmessage = string.Empty;

                    SendMailNow(setting, uname, ref exmessage, "");

                    // Success is judged only by exmessage staying empty, not by SendMailNow's
                    // return value.
                    if (string.IsNullOrEmpty(exmessage))
                    {
                        Msg ls = new Msg();
                        ls.hd = Mes.hd;
                        ls.bd = new MsgBody();
                        ls.bd.ServiceMessage = "Report Succesfully send";

                        main.queues.SerializeAndSend(ls);

                        continue;
                    }
                    else
                    {

                        Msg ls = new Msg();
                        ls.hd = Mes.hd;
                        ls.bd = new MsgBody();
                        ls.bd.ServiceMessage = String.Format("Report: {0}", exmessage);

                        main.queues.SerializeAndSend(ls);

                        continue;

                    }
                }
            }
        }

        /// <summary>
        /// Like GetRange but anchored at midnight of the current UTC date. For positive hours it
        /// covers the last EvaluateTime hours up to the current UTC time. It returns null for codes
        /// GetEvaluatingTimeInSeconds does not support.
        /// </summary>
        private DateRange GetRangeByEvalTime(int EvaluateTime)
        {
            DateTime end = new DateTime(DateTime.Now.ToUniversalTime().Year, DateTime.Now.ToUniversalTime().Month, DateTime.Now.ToUniversalTime().Day, 0, 0, 0);

            DateTime ret = new DateTime();

            long secs = GetEvaluatingTimeInSeconds(EvaluateTime, end);

            if (secs == long.MaxValue)
            {
                return null;
            }

            ret = end.AddSeconds(-secs);

            if (EvaluateTime > 0)
            {
                end = DateTime.Now.ToUniversalTime();
                ret = end.AddHours(-EvaluateTime);
            }

            return new DateRange(ret.ToUniversalTime(), end.ToUniversalTime());
        }

        /// <summary>
        /// Strips the directory and extension. Example: "R\Rep_07.pdf" gives "Rep_07". A path
        /// without a dot makes Remove throw, which is swallowed, so the result is empty.
        /// </summary>
        private string CreateReportName(string finpath)
        {
            string filename = "";
            try
            {
                filename = finpath.Remove(finpath.LastIndexOf("."));
                filename = filename.Replace(finpath.Substring(0, finpath.LastIndexOf("\\") + 1), "");
            }
            catch { }
            return filename;
        }

        /// <summary>
        /// Sends at once to the unique addresses from the selected groups, adding state-report
        /// content when configured. It returns false without sending when no group is selected, and
        /// also when a non-empty finpath does not exist unless OtherSetting is set. The subject is
        /// the fixed prefix plus the bare report name, and usermessage goes at the end of the body.
        /// </summary>
        private bool SendMailNow(ReportSetting setting, string finpath, ref string exmessage, string usermessage)
        {
            if (setting.SelectedEmailGroups == null || setting.SelectedEmailGroups.Count == 0)
            {
                return false;
            }

            ReportsServicePlugin.ServiceLog.Debug("------------SEND NOW--------------------");

            if (setting == null)
            {
                exmessage = "Configuration is empty";
                return false;
            }

            if (finpath != "" && File.Exists(finpath) == false && setting.OtherSetting == false)
            {
                exmessage = "PDF file not found";
                return false;
            }

            List<string> emails = new List<string>();

            if (setting.SelectedEmailGroups != null)
            {
                // An address that appears in several groups is added only once.
                foreach (EmailGroupS eg in setting.SelectedEmailGroups)
                {
                    foreach (QUADETOR.Remoting.Structures.Email em in eg.MailList)
                    {
                        if (emails.Contains(em.EmailAddr) == false)
                        {
                            emails.Add(em.EmailAddr);
                        }
                    }
                }
            }

            List<string> paths = new List<string>() { finpath };

            string body = "";
            string htmlbody = "";

            if (setting.StateReport == true)
            {
                body = main.CreateHTMLReport(setting.DeviceStatus);
                string tmp = main.SendMail.CreateLogAttachement();
                paths.Add(tmp);
                htmlbody += body;
            }

            else if (setting.DeviceStatus == true)
            {
                htmlbody += main.GetDevicesStatusStringForMail();
            }

            string uname2 = "";
            
            try
            {
                uname2 = finpath.Remove(finpath.LastIndexOf("."));
                uname2 = uname2.Replace(finpath.Substring(0, finpath.LastIndexOf("\\") + 1), "");
            }
            catch { }
            htmlbody += GetReportBody(setting, uname2);
            htmlbody += Environment.NewLine;
            string subject = GetSubject(setting);

            uname2 = CreateReportName(finpath);

            subject = "ENVIS.Online " + Resources.GlobalTR.Report + " - " + uname2;


            htmlbody += Environment.NewLine;
            htmlbody += usermessage;

            bool ret = main.SendMail.SendMail(emails, paths, htmlbody, subject, ref exmessage);

            return ret;
        }

        #region Calls From Client

        /// <summary>
        /// Thin wrappers called by ProcessMessage; each forwards the message to the public handler
        /// of the same job.
        /// </summary>
        private bool AddReportSetting(Msg Mes)
        {
            return Add(Mes);
        }

        private bool EditReportSetting(Msg mes)
        {
            return Edit(mes);
        }

        private void RemoveReportSetting(Msg Mes)
        {
            Remove(Mes);
        }

        private void Report_SendNow(Msg Mes)
        {
            SendNow(Mes);
        }

        private void EnableDisableReportSetting(Msg Mes)
        {
            DisableEnable(Mes);
        }

        /// <summary>
        /// Ignores Mes and returns every stored setting.
        /// </summary>
        private List<ReportSetting> GetAllReportSetting(Msg Mes)
        {
            return GetAllReportSetting();
        }

        /// <summary>
        /// source 1 reads the layout tree from the user file at userpath, and a missing file gives
        /// null. source 2 loads it from the database setting "Reports.RepCfgs". Any other value
        /// uses the built-in default resource. The report node is then found by Path, and a null
        /// result makes CreateReport report "Report Not Found".
        /// </summary>
        private SettingTreeNode LoadReportSetting(IDataSource DS, string[] Path, int source, string userpath)
        {
            SettingTreeNode Main = null;

            switch (source)
            {
                case 1:
                    string path = userpath;
                    if (File.Exists(path))
                    {
                        using (FileStream stream = new FileStream(path, FileMode.Open))
                        {
                            Main = SettingTreeNode.LoadReportNodes(stream);
                        }
                    }
                    break;

                case 2:
                    DateTime LastUpdate;
                    Main = SettingTreeNode.LoadReportNodes(DS.LoadSetting<ENVIS.Model.ENVISSettings>("Reports.RepCfgs", out LastUpdate, false, null));
                    break;

                default:
                    Main = SettingTreeNode.LoadReportNodes(new MemoryStream(QUADETOR.GUILib.Properties.Resources.DefaultReport));
                    break;
            }

            if (Main != null)
            {
                return Main.FindByPath(Path);
            }

            return null;
        }
        #endregion
    }
}
