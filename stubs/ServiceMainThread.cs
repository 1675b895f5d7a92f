// Stand-in for the ENVIS.Online service, the host program that loads the service plugin (not in this
// repository): its folders under one working folder, the queue that sends replies to the client, and mail
// delivered through SmtpClient's pickup directory into the mail folder, one .eml a mail.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Xml.Serialization;
using ENVIS.Facade;
using QUADETOR.Remoting.Message;
using QUADETOR.Remoting.Structures;

namespace ENVIS.Online
{
    public class ServiceMainThread
    {
        public string ConfigsFolderName { get; private set; }
        public string ReportsFolderName { get; private set; }
        public string TempFolderName { get; private set; }
        public string MailFolderName { get; private set; }
        public string LogFileName { get; private set; }
        public Queues queues = new Queues();
        public MailSender SendMail;

        /// <summary>The service on a working folder; its databases are the data files in its Databases folder.</summary>
        public ServiceMainThread(string workFolder)
        {
            workFolder = Path.GetFullPath(workFolder);
            ConfigsFolderName = Path.Combine(workFolder, "Configs") + Path.DirectorySeparatorChar;
            ReportsFolderName = Path.Combine(workFolder, "Reports");
            TempFolderName = Path.Combine(workFolder, "Temp");
            MailFolderName = Path.Combine(workFolder, "Mail");
            LogFileName = Path.Combine(workFolder, "Logs", "Service.log");
            ServiceFacade.serviceBll.DatabaseFolder = Path.Combine(workFolder, "Databases");
            SendMail = new MailSender(this);
        }

        public bool CheckAndCreateFolder(string path)
        {
            try
            {
                Directory.CreateDirectory(path);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public string CreateHTMLReport(bool deviceStatus)
        {
            string html = string.Format("<h3>ENVIS.Online</h3><p>State at {0:g}: running.</p>", DateTime.Now);
            return deviceStatus ? html + GetDevicesStatusStringForMail() : html;
        }

        public string GetDevicesStatusStringForMail()
        {
            return "<p>Devices: none connected to this service.</p>";
        }
    }

    public class Queues
    {
        /// <summary>Where the replies go: the client that the host connected.</summary>
        public Action<Msg> Connection;

        public void SerializeAndSend(Msg Mes)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(Msg));
            StringWriter writer = new StringWriter();
            serializer.Serialize(writer, Mes);
            Msg copy = (Msg)serializer.Deserialize(new StringReader(writer.ToString()));
            if (Connection != null)
            {
                Connection(copy);
            }
        }
    }

    public class MailSender
    {
        private readonly ServiceMainThread main;

        public string From = "ENVIS.Online <envis.online@localhost>";

        public MailSender(ServiceMainThread main)
        {
            this.main = main;
        }

        /// <summary>The service's e-mail groups, from EmailGroups.xml in the configs folder.</summary>
        public List<EmailGroupS> GetMailGroups()
        {
            string path = main.ConfigsFolderName + "EmailGroups.xml";
            if (!File.Exists(path))
            {
                return new List<EmailGroupS>();
            }
            using (StreamReader reader = new StreamReader(path))
            {
                return (List<EmailGroupS>)new XmlSerializer(typeof(List<EmailGroupS>)).Deserialize(reader);
            }
        }

        public bool SendMail(List<EmailGroupS> groups, List<string> attachments, string htmlBody, string subject, ref string exmessage)
        {
            List<string> addresses = (groups ?? new List<EmailGroupS>()).Where(g => g != null && g.MailList != null)
                .SelectMany(g => g.MailList).Select(m => m.EmailAddr).Distinct().ToList();
            return SendMail(addresses, attachments, htmlBody, subject, ref exmessage);
        }

        public bool SendMail(List<string> addresses, List<string> attachments, string htmlBody, string subject, ref string exmessage)
        {
            try
            {
                using (MailMessage mail = new MailMessage())
                {
                    mail.From = new MailAddress(From);
                    foreach (string address in addresses.Where(a => !string.IsNullOrWhiteSpace(a)))
                    {
                        mail.To.Add(address);
                    }
                    if (mail.To.Count == 0)
                    {
                        exmessage = "No recipients";
                        return false;
                    }
                    mail.Subject = subject;
                    mail.Body = htmlBody;
                    mail.IsBodyHtml = true;
                    foreach (string path in (attachments ?? new List<string>()).Where(File.Exists))
                    {
                        mail.Attachments.Add(new Attachment(new MemoryStream(File.ReadAllBytes(path)), Path.GetFileName(path)));
                    }
                    Directory.CreateDirectory(main.MailFolderName);
                    SmtpClient client = new SmtpClient
                    {
                        DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory,
                        PickupDirectoryLocation = main.MailFolderName,
                    };
                    client.Send(mail);
                }
                return true;
            }
            catch (Exception ex)
            {
                exmessage = ex.Message;
                return false;
            }
        }

        /// <summary>Writes the end of the service's log to a file in the temp folder and returns its path.</summary>
        public string CreateLogAttachement()
        {
            Directory.CreateDirectory(main.TempFolderName);
            string path = Path.Combine(main.TempFolderName, "ServiceLog_" + Guid.NewGuid().ToString("N") + ".txt");
            string[] log = File.Exists(main.LogFileName) ? ReadShared(main.LogFileName) : new string[0];
            File.WriteAllLines(path, log.Skip(Math.Max(0, log.Length - 200)));
            return path;
        }

        private static string[] ReadShared(string path)
        {
            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            }
        }
    }
}
