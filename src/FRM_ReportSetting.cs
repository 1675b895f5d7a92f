/*
 * Shows a ReportSetting in a dialog of labelled editors, and writes the edits back to it when
 * Apply is called. The constructor reads each value into its control and turns encoded values into
 * editable text: the first database, the object lines, the '/'-joined report path and the period
 * code as a list index. Apply reverses each of these conversions into the same ReportSetting.
 * Until Apply runs, the setting is only read.
 */
namespace EOnlineReports.eplug
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Forms;
    using QUADETOR.Remoting.Structures;

    /// <summary>
    /// Dialog that sets what the service reads to make and mail a report.
    /// </summary>
    public class FRM_ReportSetting : Form
    {
        /// <summary>
        /// The order is part of the encoding. Indices 0 to 4 stand for EvaluatingTime -1 to -5, and
        /// index 5 for a positive number of hours.
        /// </summary>
        private static readonly string[] Periods = { "Daily", "Weekly", "Monthly", "Quarterly", "Yearly", "Every N hours" };

        /// <summary>
        /// Apply writes into this same instance and returns it, so every holder of the reference
        /// sees the edits.
        /// </summary>
        private readonly ReportSetting setting;
        private readonly TableLayoutPanel table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true };
        private readonly TextBox TB_FileName = new TextBox();
        private readonly TextBox TB_Server = new TextBox();
        private readonly TextBox TB_Database = new TextBox();
        private readonly TextBox TB_User = new TextBox();
        private readonly TextBox TB_Password = new TextBox { UseSystemPasswordChar = true };
        /// <summary>
        /// Holds one object per line, with fields separated by semicolons, which Apply parses back.
        /// </summary>
        private readonly TextBox TB_Objects = new TextBox { Multiline = true, AcceptsReturn = true, Height = 60, ScrollBars = ScrollBars.Vertical };
        private readonly TextBox TB_ReportPath = new TextBox();
        private readonly ComboBox CB_ReportType = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly TextBox TB_UserPath = new TextBox();
        private readonly ComboBox CB_Period = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        /// <summary>
        /// The hours value must lie between 1 and 10000.
        /// </summary>
        private readonly NumericUpDown NUD_Hours = new NumericUpDown { Minimum = 1, Maximum = 10000 };
        private readonly DateTimePicker DTP_SendTime = new DateTimePicker { Format = DateTimePickerFormat.Time, ShowUpDown = true };
        private readonly CheckedListBox CLB_EmailGroups = new CheckedListBox { Height = 60, CheckOnClick = true };
        private readonly CheckBox CHB_StoreReports = new CheckBox();
        private readonly TextBox TB_StoreFolder = new TextBox();
        private readonly CheckBox CHB_StateReport = new CheckBox();
        private readonly CheckBox CHB_DeviceStatus = new CheckBox();

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="setting">The configuration to edit.</param>
        /// <param name="emailGroups">The service's e-mail groups to choose from.</param>
        public FRM_ReportSetting(ReportSetting setting, List<EmailGroupS> emailGroups)
        {
            this.setting = setting;
            Text = Resources.GlobalTR.Report;
            Width = 520;
            Height = 600;
            StartPosition = FormStartPosition.CenterScreen;

            // Only the first database is edited. A null or empty list gives a blank ToDB, and
            // Apply keeps any entries after the first.
            ToDB db = setting.Databases != null && setting.Databases.Count > 0 ? setting.Databases[0] : new ToDB();
            // The item order matches the ReportType codes: 0 is the default, 1 a user file, 2 from
            // the database.
            CB_ReportType.Items.AddRange(new object[] { "Default", "User file", "From database" });
            CB_Period.Items.AddRange(Periods);

            TB_FileName.Text = setting.filename;
            TB_Server.Text = db.SQLServerName;
            TB_Database.Text = db.DBName;
            TB_User.Text = db.UserID;
            TB_Password.Text = db.PasswordD;
            // Each object becomes a line such as "Hall;P;ABC;3" (object, measure name, identify,
            // device no.). Aliases are not shown; Apply carries them over by matching.
            TB_Objects.Text = string.Join(Environment.NewLine, (setting.MnameObjects ?? new List<MnameObject>())
                .Select(o => string.Join(";", o.Object, o.MName, o.SmpIdentify.IdentifyString, o.SmpIdentify.DeviceNo)));
            // For example, {"Energy", "Daily"} shows as "Energy/Daily".
            TB_ReportPath.Text = setting.ReportPath == null ? "" : string.Join("/", setting.ReportPath);
            // Any code other than 1 or 2, for example 0 or 7, shows as Default.
            CB_ReportType.SelectedIndex = setting.ReportType == 1 || setting.ReportType == 2 ? setting.ReportType : 0;
            TB_UserPath.Text = setting.ReportUserPath;
            // A positive value selects "Every N hours". Otherwise -x-1 gives the index, so -3
            // becomes 2 (Monthly). Out-of-range codes are clamped: 0 gives Daily and -9 gives
            // Yearly.
            CB_Period.SelectedIndex = setting.EvaluatingTime > 0 ? 5 : Math.Max(0, Math.Min(4, -setting.EvaluatingTime - 1));
            // With a period code (zero or negative), the hours box shows 1.
            NUD_Hours.Value = Math.Max(1, setting.EvaluatingTime);
            // Only the time of day is kept, placed on today's date.
            DTP_SendTime.Value = DateTime.Today.Add(setting.SendTime.TimeOfDay);
            foreach (EmailGroupS group in emailGroups ?? new List<EmailGroupS>())
            {
                // A group is checked when the setting holds a group of the same Name. Apply then
                // stores the checked objects from the service's list.
                CLB_EmailGroups.Items.Add(group, setting.SelectedEmailGroups != null && setting.SelectedEmailGroups.Any(g => g.Name == group.Name));
            }
            CHB_StoreReports.Checked = setting.StoreReports;
            TB_StoreFolder.Text = setting.StoreFolder;
            CHB_StateReport.Checked = setting.StateReport;
            CHB_DeviceStatus.Checked = setting.DeviceStatus;

            // The two-column table fills row by row, so the order of these calls is the order of
            // the rows.
            AddRow("File name", TB_FileName);
            AddRow("SQL server", TB_Server);
            AddRow("Database", TB_Database);
            AddRow("User", TB_User);
            AddRow("Password", TB_Password);
            AddRow("Objects (object;measure name;identify;device no.)", TB_Objects);
            AddRow("Report path (names separated by /)", TB_ReportPath);
            AddRow("Report type", CB_ReportType);
            AddRow("User report file", TB_UserPath);
            AddRow("Evaluating time", CB_Period);
            AddRow("Hours", NUD_Hours);
            AddRow("Send time", DTP_SendTime);
            AddRow("E-mail groups", CLB_EmailGroups);
            AddRow("Store reports", CHB_StoreReports);
            AddRow("Store folder", TB_StoreFolder);
            AddRow("State report", CHB_StateReport);
            AddRow("Device status", CHB_DeviceStatus);

            // Giving the buttons a DialogResult lets a click close the dialog with that result.
            Button BT_OK = new Button { Text = "OK", DialogResult = DialogResult.OK };
            Button BT_Cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            // The flow runs right to left, so Cancel, added first, sits at the right edge with OK
            // to its left.
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
            buttons.Controls.Add(BT_Cancel);
            buttons.Controls.Add(BT_OK);
            AcceptButton = BT_OK;
            CancelButton = BT_Cancel;
            // WinForms docks starting from the last-added control, so the buttons take the bottom
            // first and the Fill table gets the rest.
            Controls.Add(table);
            Controls.Add(buttons);
        }

        /// <summary>
        /// Writes what is set in the dialog to the configuration and returns it.
        /// </summary>
        public ReportSetting Apply()
        {
            setting.filename = TB_FileName.Text;
            // Replaces the first database with the values in the text boxes and keeps the others.
            // A null list results in a single entry.
            setting.Databases = new List<ToDB> { new ToDB { SQLServerName = TB_Server.Text, DBName = TB_Database.Text, UserID = TB_User.Text, PasswordD = TB_Password.Text } }
                .Concat((setting.Databases ?? new List<ToDB>()).Skip(1)).ToList();
            // The old list is kept only to look up aliases for the new entries.
            List<MnameObject> previous = setting.MnameObjects ?? new List<MnameObject>();
            setting.MnameObjects = new List<MnameObject>();
            // Blank and whitespace-only lines are skipped.
            foreach (string line in TB_Objects.Lines.Where(l => l.Trim().Length > 0))
            {
                // Fields are trimmed. A missing field reads as null through ElementAtOrDefault.
                string[] parts = line.Split(';').Select(p => p.Trim()).ToArray();
                // Matches on both Object and MName. For example, an old Hall/P with alias "Main
                // hall" keeps that alias when the line is "Hall;P;ABC;3", while a new pair gets
                // aliases equal to its names.
                MnameObject old = previous.FirstOrDefault(o => o.Object == parts[0] && o.MName == parts.ElementAtOrDefault(1));
                MnameObject mo = new MnameObject { Object = parts[0], ObjectAlias = old != null ? old.ObjectAlias : parts[0], MName = parts.ElementAtOrDefault(1), MNameAlias = old != null ? old.MNameAlias : parts.ElementAtOrDefault(1) };
                mo.SmpIdentify.IdentifyString = parts.ElementAtOrDefault(2);
                int deviceNo;
                // A missing or non-numeric device number, such as "abc", leaves 0.
                int.TryParse(parts.ElementAtOrDefault(3), out deviceNo);
                mo.SmpIdentify.DeviceNo = deviceNo;
                setting.MnameObjects.Add(mo);
            }
            // Empty parts are dropped, so "Energy//Daily/" gives {"Energy", "Daily"} and empty
            // text gives an empty array.
            setting.ReportPath = TB_ReportPath.Text.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            // The list index is stored directly as the ReportType code.
            setting.ReportType = CB_ReportType.SelectedIndex;
            setting.ReportUserPath = TB_UserPath.Text;
            // Reverses the constructor's mapping: Monthly (index 2) gives -3, and "Every N hours"
            // with 12 gives 12.
            setting.EvaluatingTime = CB_Period.SelectedIndex == 5 ? (int)NUD_Hours.Value : -(CB_Period.SelectedIndex + 1);
            // The stored value carries today's date alongside the chosen time.
            setting.SendTime = DTP_SendTime.Value;
            // The cast holds because only EmailGroupS items were added to the list.
            setting.SelectedEmailGroups = CLB_EmailGroups.CheckedItems.Cast<EmailGroupS>().ToList();
            setting.StoreReports = CHB_StoreReports.Checked;
            setting.StoreFolder = TB_StoreFolder.Text;
            setting.StateReport = CHB_StateReport.Checked;
            setting.DeviceStatus = CHB_DeviceStatus.Checked;
            return setting;
        }

        /// <summary>
        /// Puts the label in the left column and the control in the right. Docking with Fill
        /// stretches the control across its cell.
        /// </summary>
        private void AddRow(string label, Control control)
        {
            control.Dock = DockStyle.Fill;
            table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            table.Controls.Add(control);
        }
    }
}
