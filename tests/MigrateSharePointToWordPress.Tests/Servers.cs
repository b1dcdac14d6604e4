using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using MigrateSharePointToWordPress.Controls;
using MigrateSharePointToWordPress.Destination;
using MigrateSharePointToWordPress.Source;
using Xunit;

// The tests share one blog and one replacestrings.txt.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MigrateSharePointToWordPress.Tests
{
    /// <summary>
    /// The servers that scripts/start-servers.sh starts, and the project's classes joined as
    /// MainWindow's workers join them.
    /// </summary>
    static class Servers
    {
        public static readonly string WordPressUrl = Environment.GetEnvironmentVariable("WORDPRESS_URL") ?? "http://127.0.0.1:8080";
        public static readonly string SharePointUrl = Environment.GetEnvironmentVariable("SHAREPOINT_URL") ?? "http://127.0.0.1:8081";

        // Credentials as Credentials.GetCredentialData makes them.
        public static CredentialData SourceCredentials(string site = "blog") => new CredentialData { Url = SharePointUrl + "/" + site };
        public static CredentialData DestinationCredentials => new CredentialData { Url = WordPressUrl, Username = "admin", Password = "admin-password" };

        public static BackgroundWorker Worker(List<ProgressReport> reports)
        {
            var worker = new BackgroundWorker { WorkerReportsProgress = true };
            worker.ProgressChanged += (s, e) => reports.Add((ProgressReport)e.UserState);
            return worker;
        }

        /// <summary>
        /// What StartMigration's worker runs.
        /// </summary>
        public static List<BlogPost> Migrate(CredentialData source, BackgroundWorker worker)
        {
            var sharePoint = new SharePointConnection(source, worker);
            sharePoint.Connect();
            var data = sharePoint.GetData();
            new WordPressConnection(DestinationCredentials, sharePoint, worker).MigrateData(data);
            return data;
        }

        /// <summary>
        /// A route of WordPress's REST API, as JavaScriptSerializer reads it.
        /// </summary>
        public static dynamic Rest(string route)
        {
            var json = new WebClient { Encoding = Encoding.UTF8 }.DownloadString(WordPressUrl + "/?rest_route=" + route);
            return new JavaScriptSerializer().DeserializeObject(json);
        }

        /// <summary>
        /// The first column of a query on WordPress's database, which holds trashed items too.
        /// </summary>
        public static string[] Sql(string query)
        {
            var mysql = Process.Start(new ProcessStartInfo("mysql", "-N -B wordpress -e \"" + query + "\"") { RedirectStandardOutput = true, UseShellExecute = false });
            var output = mysql.StandardOutput.ReadToEnd();
            mysql.WaitForExit();
            return output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public static byte[] Download(string url) => new WebClient().DownloadData(url);
    }
}
