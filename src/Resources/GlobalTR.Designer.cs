namespace Resources
{
    using System.Globalization;
    using System.Resources;

    /// <summary>
    /// The plugin's strings, from GlobalTR.resx.
    /// </summary>
    public class GlobalTR
    {
        private static readonly ResourceManager resourceMan = new ResourceManager("EOnlineReports.eplug.Resources.GlobalTR", typeof(GlobalTR).Assembly);

        public static CultureInfo Culture { get; set; }

        public static string FailedToCreateReport { get { return resourceMan.GetString("FailedToCreateReport", Culture); } }

        public static string CheckLogFileForAdditionalInfo { get { return resourceMan.GetString("CheckLogFileForAdditionalInfo", Culture); } }

        public static string FailedToConnectToDB { get { return resourceMan.GetString("FailedToConnectToDB", Culture); } }

        public static string ForEvaluationPurposesOnly { get { return resourceMan.GetString("ForEvaluationPurposesOnly", Culture); } }

        public static string NoneOfObjectsOrMeasuresNameAgreesWithTheDatabaseContent { get { return resourceMan.GetString("NoneOfObjectsOrMeasuresNameAgreesWithTheDatabaseContent", Culture); } }

        public static string NoDatabaseSet { get { return resourceMan.GetString("NoDatabaseSet", Culture); } }

        public static string NoObjectsAndMeasureNamesSet { get { return resourceMan.GetString("NoObjectsAndMeasureNamesSet", Culture); } }

        public static string MailReportSent { get { return resourceMan.GetString("MailReportSent", Culture); } }

        public static string AnErrorOccurred { get { return resourceMan.GetString("AnErrorOccurred", Culture); } }

        public static string FailedToSendReports { get { return resourceMan.GetString("FailedToSendReports", Culture); } }

        public static string FilesWereBackedUp { get { return resourceMan.GetString("FilesWereBackedUp", Culture); } }

        public static string Report { get { return resourceMan.GetString("Report", Culture); } }

        public static string AnalysedData { get { return resourceMan.GetString("AnalysedData", Culture); } }

        public static string ReportsWereSavedTo { get { return resourceMan.GetString("ReportsWereSavedTo", Culture); } }

        public static string Reports { get { return resourceMan.GetString("Reports", Culture); } }
    }
}
