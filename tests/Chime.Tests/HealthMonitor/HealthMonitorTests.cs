/*
 * Checks Chime's health API and the health monitor's mail. Chime's web app starts on a local port
 * with SMTP pointed at an SmtpSink. The health status must first leave a new queue out of its
 * queue list. Then the connection string is sent to an unreachable port, the monitor's private
 * static client is aimed at the server by reflection, and its HealthCheck runs three times.
 * Exactly one mail must then reach the sink. The finally block points the settings back at the
 * test database.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using Chime.Settings;
using Chime.Tests.DataLayer;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json.Linq;
using QueueBot.Base;
using Xunit;

namespace Chime.Tests.HealthMonitor
{
    [Collection("Settings")]
    public class HealthMonitorTests
    {
        /// <summary>
        /// The health monitor asks Chime's health API; the database unreachable is a problem, mailed to the settings'
        /// recipients (the administrators' addresses can't be read) when it is seen again, and not again while it repeats.
        /// Before, with the database reachable, a disabled queue is no problem of the health status.
        /// </summary>
        [Fact]
        public void AProblemChimeReportsIsMailedOnce()
        {
            var disabled = new TestQueue();
            var sink = new SmtpSink();
            ChimeSettings.Smtp.SmtpServer = "127.0.0.1";
            ChimeSettings.Smtp.SmtpPort = sink.Port;
            ChimeSettings.Smtp.SmtpSenderAddress = "chime@chime.test";
            ChimeSettings.Smtp.SmtpAdditionalRecipients = new List<string> { "ops@chime.test" };
            // The monitor is loaded by assembly name, and its private static fields and method are
            // reached by reflection below.
            var monitor = Assembly.Load("ChimeHealthMonitor").GetType("ChimeHealthMonitor.ChimeHealthMonitor");
            var url = "http://127.0.0.1:18081/";
            var options = new StartOptions();
            options.Urls.Add(url + "Chime/");
            try
            {
                using (WebApp.Start<ChimeSH.Startup.Startup>(options))
                {
                    var health = new HttpClient().GetAsync(url + "Chime/API/Health/Status/HealthMonitor").Result.Content.ReadAsStringAsync().Result;
                    // Looks through the status JSON's "Queues" array for an entry whose QueueId is
                    // this queue's.
                    Assert.DoesNotContain(JObject.Parse(health)["Queues"], q => (int)q["QueueId"] == disabled.QueueId);
                    // Built from the current string so that only the server and timeout change.
                    // Port 1 on loopback, with a 1 s timeout, makes each failing database call end
                    // quickly.
                    ChimeSettings.DB.ConnectionString = new SqlConnectionStringBuilder(ChimeSettings.DB.ConnectionString) { DataSource = "127.0.0.1,1", ConnectTimeout = 1 }.ToString();
                    monitor.GetField("_chimeUrl", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new Uri(url));
                    monitor.GetField("_httpClient", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new HttpClient { BaseAddress = new Uri(url) });
                    var healthCheck = monitor.GetMethod("HealthCheck", BindingFlags.NonPublic | BindingFlags.Static);
                    // The same failure is seen three times in a row; the single mail asserted
                    // below shows that the repeats send nothing more.
                    for (var check = 0; check < 3; check++)
                    {
                        healthCheck.Invoke(null, new object[] { null });
                    }
                    // Waits for queued mail sends to finish before the server is disposed.
                    SmtpErrorNotifier.WaitForCompletion();
                }

                // The sink handles connections on its own tasks, so this waits up to 50 × 100 ms =
                // 5 s for a message to arrive.
                for (var i = 0; i < 50 && sink.Messages.IsEmpty; i++)
                {
                    Thread.Sleep(100);
                }
                // Fails on no message and on more than one.
                var mail = Assert.Single(sink.Messages);
                Assert.Contains("Chime Health Monitor: Problem Detected", mail);
                Assert.Contains("ops@chime.test", mail);
                Assert.Contains("SQL", mail);
            }
            finally
            {
                // Runs even when an assertion fails, so that later tests in the collection can
                // reach the database again.
                DatabaseFixture.PointAtTestDatabase();
            }
        }
    }
}
