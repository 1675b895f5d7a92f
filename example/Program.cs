// The hosts' part, and no more: the ENVIS.Online service stand-in with the service plugin, the ENVIS client's
// main window stand-in, the two connected in-process, and the Reports window opened by the client plugin.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Client;
using ENVIS.Facade;
using ENVIS.Online;
using log4net.Appender;
using log4net.Layout;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // The working directory is the first argument, or "ENVIS.Online" under the current
        // directory, made absolute so later paths do not depend on it.
        string work = Path.GetFullPath(args.Length > 0 ? args[0] : "ENVIS.Online");
        string sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sample");
        foreach (string file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
        {
            // Substring(sample.Length + 1) drops the Sample folder and its separator, keeping each
            // file's relative path under the working directory.
            string target = Path.Combine(work, file.Substring(sample.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // Existing files are left alone, so changes made in the working directory survive
            // later runs.
            if (!File.Exists(target)) File.Copy(file, target);
        }

        ServiceMainThread main = new ServiceMainThread(work);
        PatternLayout layout = new PatternLayout("%date %-5level %logger - %message%newline");
        FileAppender appender = new FileAppender { File = main.LogFileName, Layout = layout };
        // Both log4net objects need ActivateOptions after their properties are set and before
        // Configure uses the appender.
        layout.ActivateOptions();
        appender.ActivateOptions();
        log4net.Config.BasicConfigurator.Configure(appender);

        Assembly plugins = Assembly.Load("EOnlineReports.eplug");
        // Both plugins come from the same assembly and are picked by PluginID: 769 for the service
        // side and 770 for the client side.
        IOnlineReportsPlugin service = LoadPlugin(plugins, 769);
        // The service plugin gets its main thread before Load is called.
        service.SetMainThread(main);
        service.Load();

        Devices_Form form = new Devices_Form { Width = 300, Height = 120 };
        IOnlineReportsPlugin client = LoadPlugin(plugins, 770);
        Queues toService = new Queues { Connection = m => service.ProcessMessage(m, true, false) };
        form.ServiceConnection = toService.SerializeAndSend;
        // Replies from the service are passed to the client plugin through BeginInvoke, so they
        // are handled on the form's UI thread.
        main.queues.Connection = m => form.BeginInvoke(new Action(() => client.ProcessMessage(m, false, false)));

        Button reports = new Button { Text = "Reports", Dock = DockStyle.Fill };
        // SetMainThread is called on the client plugin when the form is first shown and again on
        // each click.
        reports.Click += (s, e) => client.SetMainThread(form);
        form.Controls.Add(reports);
        form.Shown += (s, e) => client.SetMainThread(form);
        Application.Run(form);
    }

    static IOnlineReportsPlugin LoadPlugin(Assembly assembly, int id)
    {
        // First throws if no type carries the requested ID.
        Type type = assembly.GetTypes().First(t => t.GetCustomAttributes(typeof(PluginIDAttribute), false).Cast<PluginIDAttribute>().Any(a => a.ID == id));
        // The true argument lets a non-public parameterless constructor be used.
        return (IOnlineReportsPlugin)Activator.CreateInstance(type, true);
    }
}
