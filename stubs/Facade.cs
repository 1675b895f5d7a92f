// Stand-in for the ENVIS libraries that host the plugin and open the measurement databases (not in this
// repository): plugin attributes and interfaces, and a plain database: one XML data file a database in the
// folder that the host stand-in is given, listing measurement records and stored settings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using DevExpress.Xpo;
using ENVIS.Business;
using QUADETOR.Lib.DownloadManager;
using QUADETOR.Remoting.Message;
using QUADETOR.Remoting.Structures;

namespace ENVIS.Facade
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginIDAttribute : Attribute
    {
        public int ID { get; private set; }

        public PluginIDAttribute(int id)
        {
            ID = id;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class PluginDescAttribute : Attribute
    {
        public string Language { get; private set; }
        public string Name { get; private set; }
        public string Description { get; private set; }

        public PluginDescAttribute(string name, string description) : this("en", name, description) { }

        public PluginDescAttribute(string language, string name, string description)
        {
            Language = language;
            Name = name;
            Description = description;
        }
    }

    public interface IOnlineReportsPlugin
    {
        void SetMainThread(object mainThread);
        bool isForService();
        Msg ProcessMessage(Msg Mes, bool reply, bool rtrn);
        void Load();
        void Save();
    }

    public interface IEOnlineReportClientPlugin
    {
        void CreateForm(object MainForm);
        void ProcessMessage(Msg Mes);
    }

    public static class ServiceFacade
    {
        public static readonly ServiceBll serviceBll = new ServiceBll();
    }
}

namespace QUADETOR.Lib.DownloadManager
{
    public enum EDownloadResul { OK, Error }
}

namespace ENVIS.Business
{
    /// <summary>The measurement database: a data file.</summary>
    [XmlRoot("Database")]
    public class DatabaseFile
    {
        [XmlElement("Record")]
        public List<SmpMeasNameDB> Records = new List<SmpMeasNameDB>();

        [XmlElement("Setting")]
        public List<StoredSetting> Settings = new List<StoredSetting>();

        [XmlIgnore]
        public DateTime Saved;
    }

    public class StoredSetting
    {
        [XmlAttribute]
        public string Key;

        [XmlAnyElement]
        public XmlElement Value;
    }

    /// <summary>A measurement record: an object's measure name of one device.</summary>
    public class SmpMeasNameDB
    {
        [XmlAttribute]
        public string Object;
        [XmlAttribute]
        public int DeviceNo;
        [XmlAttribute]
        public string Identify;
        [XmlAttribute]
        public string MeasName;

        public override string ToString()
        {
            return string.Format("{0} - {1} ({2} #{3})", Object, MeasName, Identify, DeviceNo);
        }
    }

    public class DatabaseSession : Session
    {
        public DatabaseFile Database;
    }

    public class ServiceBll
    {
        /// <summary>The folder of the database files, given by the host.</summary>
        public string DatabaseFolder;

        public Session CreateSession(string server, string database, string user, string password, ref EDownloadResul result, bool check, int timeout)
        {
            string path = Path.Combine(DatabaseFolder ?? "", (database ?? "") + ".xml");
            if (string.IsNullOrEmpty(database) || !File.Exists(path))
            {
                result = EDownloadResul.Error;
                return null;
            }
            using (var reader = File.OpenRead(path))
            {
                var session = new DatabaseSession { Database = (DatabaseFile)new XmlSerializer(typeof(DatabaseFile)).Deserialize(reader) };
                session.Database.Saved = File.GetLastWriteTime(path);
                result = EDownloadResul.OK;
                return session;
            }
        }
    }

    public interface IDataSource
    {
        void Init(object parameter);
        SmpMeasNameDB GetRecordByPath(string[] path, SmpIdentify smpIdentify, string measName, Session session);
        T LoadSetting<T>(string key, out DateTime lastUpdate, bool useCache, object parameter);
    }

    public class DBDataSource : IDataSource
    {
        private readonly DatabaseFile database;

        public DBDataSource(Session session)
        {
            database = ((DatabaseSession)session).Database;
        }

        public void Init(object parameter) { }

        public SmpMeasNameDB GetRecordByPath(string[] path, SmpIdentify smpIdentify, string measName, Session session)
        {
            string obj = path[path.Length - 1];
            SmpMeasNameDB record = database.Records.FirstOrDefault(r => r.Object == obj && r.MeasName == measName
                && (smpIdentify == null || string.IsNullOrEmpty(smpIdentify.IdentifyString)
                    || (r.Identify == smpIdentify.IdentifyString && r.DeviceNo == smpIdentify.DeviceNo)));
            if (record == null)
            {
                throw new KeyNotFoundException(string.Format("No record of object '{0}' and measure name '{1}' in the database", obj, measName));
            }
            return record;
        }

        public T LoadSetting<T>(string key, out DateTime lastUpdate, bool useCache, object parameter)
        {
            lastUpdate = database.Saved;
            StoredSetting setting = database.Settings.FirstOrDefault(s => s.Key == key);
            if (setting == null || setting.Value == null)
            {
                return default(T);
            }
            return (T)new XmlSerializer(typeof(T)).Deserialize(new XmlNodeReader(setting.Value));
        }
    }
}
