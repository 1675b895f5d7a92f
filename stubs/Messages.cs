// Stand-in for the QUADETOR remoting messages and structures that the ENVIS client and service exchange
// (not in this repository). Only the members the plugin uses; XML-serializable like the originals.
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using QUADETOR.Remoting.Structures;

namespace QUADETOR.Remoting.Message
{
    public class MsgHeader
    {
        public string Req;
    }

    public class Msg
    {
        public MsgHeader hd = new MsgHeader();
        public MsgBody bd = new MsgBody();

        public Msg() { }

        public Msg(string req)
        {
            hd.Req = req;
        }
    }

    public class MsgBody
    {
        public List<ReportSetting> ListReportSetting;
        public List<EmailGroupS> ListEmailGroups;
        public ReportSetting ReportSetting;
        public List<int> ListInt;
        public bool Bool;
        public int Int;
        public string ServiceMessage;
    }
}

namespace QUADETOR.Remoting.Structures
{
    public class ReportSetting
    {
        public int ID;
        public bool enabled;
        public DateTime LastSend;
        public DateTime NextSend;
        public DateTime SendTime;
        /// <summary>-1 daily, -2 weekly, -3 monthly, -4 quarterly, -5 yearly, above 0 hours.</summary>
        public int EvaluatingTime;
        public List<Result> ListResults;
        public int ConsecutiveFailures;
        public string BackupFolder;
        public List<ToDB> Databases;
        public List<MnameObject> MnameObjects;
        public string[] ReportPath;
        /// <summary>1 user file, 2 from the database, else the default reports.</summary>
        public int ReportType;
        public string ReportUserPath;
        public bool OtherSetting;
        public string filename;
        public bool StoreReports;
        public string StoreFolder;
        public List<EmailGroupS> SelectedEmailGroups;
        public bool StateReport;
        public bool DeviceStatus;

        /// <summary>The name of the chosen report: the last element of ReportPath.</summary>
        [XmlIgnore]
        public string ReportName
        {
            get { return ReportPath != null && ReportPath.Length > 0 ? ReportPath[ReportPath.Length - 1] : ""; }
        }

        public int SortDescendingTime(Result a, Result b)
        {
            return b.Time.CompareTo(a.Time);
        }
    }

    public class Result
    {
        public enum State { OK, Error }

        public State Status;
        public DateTime Time;
        public string Message;
        public string Excep;

        public Result() { }

        public Result(State status, DateTime time, string message, string excep)
        {
            Status = status;
            Time = time;
            Message = message;
            Excep = excep;
        }

        public override string ToString()
        {
            return string.Format("{0:g} {1} {2}", Time, Status, Message);
        }
    }

    public class ToDB
    {
        public string SQLServerName;
        public string DBName;
        public string UserID;
        public string PasswordD;

        public override string ToString()
        {
            return SQLServerName + " / " + DBName;
        }
    }

    public class SmpIdentify
    {
        public string IdentifyString;
        public int DeviceNo;
    }

    public class MnameObject
    {
        public string Object;
        public string ObjectAlias;
        public string MName;
        public string MNameAlias;
        public SmpIdentify SmpIdentify = new SmpIdentify();

        public override string ToString()
        {
            return string.Format("{0} - {1} ({2} #{3})", Object, MName, SmpIdentify.IdentifyString, SmpIdentify.DeviceNo);
        }
    }

    public class EmailGroupS
    {
        public string Name;
        public List<Email> MailList = new List<Email>();

        public override string ToString()
        {
            return Name;
        }
    }

    public class Email
    {
        public string EmailAddr;
    }
}

namespace QUADETOR.Types
{
    public class DateRange
    {
        public DateTime DateMin;
        public DateTime DateMax;

        public DateRange() { }

        public DateRange(DateTime min, DateTime max)
        {
            DateMin = min;
            DateMax = max;
        }
    }
}
