/*
 * Tests TelService's download sweep against the local stub server. The static constructor writes
 * two trucks and telemetry rows for each, 5 minutes apart, going back 55 minutes. It then starts
 * the stub on a background thread on port 5091 and points TelService's static settings at it. Each
 * test calls Sweep, which resets the static timer, constructs a TelService and treats the timer
 * becoming non-null as the end of a sweep.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace TelemeteryService.Tests
{
    public class TelServiceTests
    {
        static string stub = "http://127.0.0.1:5091";
        static string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The times are taken once, when the class is initialised, so Expected compares against
        /// the same timestamps that went into the CSV.
        /// </summary>
        static DateTime[] times = Enumerable.Range(0, 12).Select(i => DateTime.Now.AddMinutes(-5 * i)).ToArray();

        static TelServiceTests()
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "trucks.json"), "[{\"vehicle_id\":\"1001\"},{\"vehicle_id\":\"1002\"}]");
            File.WriteAllLines(Path.Combine(folder, "telemetry.csv"), new[] { "1001", "1002" }.SelectMany(v => times.Select(t => Row(v, t))));
            new Thread(() => Stub.Program.Main(new[] { "5091", "user", "secret", Path.Combine(folder, "trucks.json"), Path.Combine(folder, "telemetry.csv") })) { IsBackground = true }.Start();
            TelService.portalUrl = stub + "/tem";
            TelService.userName = "user";
            TelService.password = "secret";
        }

        static string Row(string vehicleId, DateTime time)
        {
            // The third field is the minute, so each row's content differs.
            return vehicleId + "," + time.ToString("yyyy-MM-dd HH:mm:ss") + "," + time.Minute;
        }

        static string Expected(string vehicleId, DateTime now)
        {
            DateTime from = now.AddMinutes(-15);
            // This rounds down to a quarter hour. For example, at 10:37 "from" is 10:22, which
            // rounds to 10:15, giving the window [10:15, 10:30). With 5-minute spacing, at most
            // three rows fall in it.
            from = from.Date.AddHours(from.Hour).AddMinutes(from.Minute / 15 * 15);
            return string.Concat(times.Where(t => t >= from && t < from.AddMinutes(15)).Select(t => Row(vehicleId, t) + "\n"));
        }

        static void Sweep(string api, string downloads)
        {
            // Clearing the timer first lets the loop below detect the new sweep finishing.
            TelService.aTimer = null;
            TelService.apiUrl = api;
            TelService.downloadFolder = Path.Combine(folder, downloads);
            Directory.CreateDirectory(TelService.downloadFolder);
            new TelService();
            // The loop polls for about 120 seconds at most, then fails the assertion.
            for (int i = 0; i < 120 && TelService.aTimer == null; i++)
            {
                Thread.Sleep(1000);
            }
            Assert.NotNull(TelService.aTimer);
        }

        [Fact]
        public void SweepDownloadsEachTrucksRowsOfTheLastFullQuarterHour()
        {
            DateTime start = DateTime.Now;
            Sweep(stub + "/login/gettrucks", "sweep");
            foreach (string vehicleId in new[] { "1001", "1002" })
            {
                string file = Assert.Single(Directory.GetFiles(TelService.downloadFolder, "*" + vehicleId + "*"));
                // Both the start time and the finish time are accepted, because a quarter-hour
                // boundary may pass while the sweep runs.
                Assert.Contains(File.ReadAllText(file), new[] { Expected(vehicleId, start), Expected(vehicleId, DateTime.Now) });
            }
        }

        [Fact]
        public void FailingApiOrPortalDownloadsNothingAndStillArmsTheTimer()
        {
            // The stub answers 404 for this path.
            Sweep(stub + "/login/missing", "failing");
            // The stub listens only on 5091, so this request to 5092 cannot connect.
            Sweep("http://127.0.0.1:5092/login/gettrucks", "failing");
            // The stub answers 404 for this portal path, so no login form is found.
            TelService.portalUrl = stub + "/missing";
            Sweep(stub + "/login/gettrucks", "failing");
            TelService.portalUrl = stub + "/tem";
            Assert.Null(TelService.chromeDriver.SessionId);
            // All three failing sweeps share the "failing" folder, so this checks that none of
            // them wrote a file.
            Assert.Empty(Directory.GetFiles(TelService.downloadFolder));
        }
    }
}
