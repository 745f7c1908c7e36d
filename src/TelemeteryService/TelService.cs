/*
 * Polls a truck API every fifteen minutes and, for each truck returned, drives a Chrome browser to
 * download that vehicle's telemetry for an earlier quarter-hour window. The constructor makes the
 * first call to GetTrucks. GetTrucks fetches the list, logs into the portal once, opens a tab per
 * vehicle through DownloadTelemeteryJustNewTab, and then closes the browser. All methods share the
 * static chromeDriver, so the download helper can only run after GetTrucks has created and logged
 * in that driver. When the first run ends, SetTelemetryTimer starts a repeating timer whose ticks
 * call GetTrucks again.
 */
using Newtonsoft.Json;
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Configuration;
using System.Linq;
using System.Net.Http;
using System.ServiceProcess;
using System.Threading;
using System.Timers;

namespace TelemeteryService
{
    public class TelService : ServiceBase
    {
       /// <summary>
       /// Shared by GetTrucks and DownloadTelemeteryJustNewTab, and replaced by a new browser on
       /// each run.
       /// </summary>
       public static ChromeDriver chromeDriver;
        public static ChromeOptions options;
       public static DateTime result;
       public static DateTime result1;
        public static System.Timers.Timer aTimer;
        private IContainer components;
        /// <summary>
        /// Read from the application configuration when the type is first used.
        /// </summary>
        public static string apiUrl = ConfigurationManager.AppSettings["apiUrl"];
        public static string portalUrl = ConfigurationManager.AppSettings["portalUrl"];
        public static string userName = ConfigurationManager.AppSettings["userName"];
        public static string password = ConfigurationManager.AppSettings["password"];
        public static string downloadFolder = ConfigurationManager.AppSettings["downloadFolder"];
        public static int truckId = 19458;
        public TelService()
        {
            InitializeComponent();
            // Starts the first poll without awaiting it: GetTrucks is async void, so the
            // constructor returns before the downloads finish.
            GetTrucks(apiUrl);
        }
        protected override void OnStart(string[] args)
        {
        }
        private static void SetTelemetryTimer()
        {
            // The null check makes this a one-time setup: every GetTrucks run calls it, but only
            // the first one creates the timer.
            if (aTimer != null)
            {
                return;
            }
            // Create a timer with a fifteen minute interval.
            aTimer = new System.Timers.Timer(900000);
            // Hook up the Elapsed event for the timer. 
            aTimer.Elapsed += OnTimedEvent;
            // AutoReset keeps the timer firing at every interval instead of once.
            aTimer.AutoReset = true;
            aTimer.Enabled = true;
        }
        private static  void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
             GetTrucks(apiUrl);
        }
        static async void GetTrucks(string url)
        {
            try
            {
                using (HttpClient _httpClient = new HttpClient())
                {
                    using (HttpResponseMessage response = await _httpClient.GetAsync(url))
                    {
                        if (response.IsSuccessStatusCode)

                        {
                            string json = await response.Content.ReadAsStringAsync();
                            // Worked example: at 10:37 this steps back to 10:22 and the minute
                            // floors to 15, so the window runs from 10:15 to 10:30. The clock's
                            // seconds and milliseconds carry into both ends.
                            DateTime newDateTime = DateTime.Now.AddMinutes(-15);
                            int time = newDateTime.Minute;
                            if (time < 15)
                            {
                                time = 0;
                            }
                            else if (time < 30)
                            {
                                time = 15;
                            }
                            else if (time < 45)
                            {
                                time = 30;
                            }
                            else
                            {
                                time = 45;
                            }
                            DateTime fromTime = ChangeTime(newDateTime, newDateTime.Hour, time, newDateTime.Second, newDateTime.Millisecond);
                            DateTime toTime = fromTime.AddMinutes(15);
                            options = new ChromeOptions();
                            options.AddArgument("disable-infobars");
                            options.AddArgument("--start-maximized");
                            // Downloads started by the portal are saved to the configured folder.
                            options.AddUserProfilePreference("download.default_directory", downloadFolder);
                            chromeDriver = new ChromeDriver(options);
                            chromeDriver.Navigate().GoToUrl(portalUrl + "/fleet/main");
                            chromeDriver.FindElement(By.XPath("//*[@id='username']")).SendKeys(userName);
                            chromeDriver.FindElement(By.XPath("//*[@id='password']")).SendKeys(password);
                            // Logs in once, and every tab opened later reuses this session.
                            chromeDriver.FindElement(By.ClassName("buttonText")).Click();
                            List<Trucks> list = JsonConvert.DeserializeObject<List<Trucks>>(json);
                            foreach (Trucks truck in list)
                            {
                                // Convert.ToInt32 throws on a vehicle_id that is not numeric,
                                // which ends the run in the catch below.
                                DownloadTelemeteryJustNewTab(Convert.ToInt32(truck.vehicle_id), fromTime, toTime);
                            }
                            chromeDriver.Close();
                            chromeDriver.Dispose();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The null-conditional covers a failure before any browser was ever created.
                chromeDriver?.Dispose();
                Console.Error.WriteLine(ex);
            }
            // Runs after success, after a non-success status, or after a caught exception, so the
            // timer gets set up however the run ends.
            SetTelemetryTimer();
        }
        public static void DownloadTelemeteryJustNewTab(int vehicleId, DateTime From, DateTime To)
        {
            // Gives year-month-day-hour:minute with the seconds fixed at 00, so a From of 10:15:20
            // ends in 10:15:00.
            var startDateTime = From.Year + "-" + From.Month.ToString("00") + "-" + From.Day.ToString("00") + "-" + From.Hour.ToString("00") + ":" + From.Minute.ToString("00") + ":00";

            var endDateTime = To.Year + "-" + To.Month.ToString("00") + "-" + To.Day.ToString("00") + "-" + To.Hour.ToString("00") + ":" + To.Minute.ToString("00") + ":00";
         
            // The new tab becomes the last window handle, and the next line switches to it.
            chromeDriver.ExecuteScript("window.open();");

            chromeDriver.SwitchTo().Window(chromeDriver.WindowHandles.Last());
            string url = portalUrl + "/telemetryDownload?vehicleId=" + vehicleId + "&startTime=" + startDateTime + "&endTime=" + endDateTime;
            // The fixed one-second pauses give the tab and its download time to start before the
            // tab is closed.
            Thread.Sleep(1000);
            chromeDriver.Navigate().GoToUrl(url);
            Thread.Sleep(1000);
            ReadOnlyCollection<string> handles = chromeDriver.WindowHandles;
            // Closes the second handle and returns to the first, so the next vehicle again starts
            // from the logged-in tab.
            if (handles.Count > 1)
            {
                chromeDriver.SwitchTo().Window(handles[1]);
                chromeDriver.Close();
                chromeDriver.SwitchTo().Window(handles[0]);
            }

        }
        public void OnDebug()
        {
            // Runs OnStart outside the service host. OnStart is empty, so polling still comes only
            // from the constructor.
            OnStart(null);
        }

        protected override void OnStop()
        {
        }

       public static DateTime ChangeTime(DateTime dateTime, int hours, int minutes, int seconds, int milliseconds)
        {
            // Keeps the date and Kind and replaces the time parts. A part that is out of range
            // throws ArgumentOutOfRangeException.
            return new DateTime(
                dateTime.Year,
                dateTime.Month,
                dateTime.Day,
                hours,
                minutes,
                seconds,
                milliseconds,
                dateTime.Kind);
        }

        protected override void Dispose(bool disposing)
        {
            // Releases the container created in InitializeComponent.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            this.ServiceName = "Service1";
        }
    }
}
