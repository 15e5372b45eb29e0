/*
 * Drives an IProgress<int> with paced steps, blocking the calling thread between reports.
 */
using Esigner.Library;

namespace Esigner.Services.Loader
{
    public static class TaskProgressHelper
    {
        /// <summary>
        /// Any message other than exactly "Success" reports 1 to 10 with 10 ms waits, logs the
        /// message and returns false.
        /// </summary>
        public static bool ValidateAndReportProgress(string processedDataMessage, IProgress<int> progress)
        {
            if (processedDataMessage != "Success")
            {
                for (int i = 1; i <= 10; i++)
                {
                    int millisecondsDelay = 10;
                    progress.Report(i);
                    Task.Delay(millisecondsDelay).Wait();
                }


                Console.WriteLine("Error: " + processedDataMessage);
                LogService.LogData("Failed:" + $"{processedDataMessage}", "TaskProgressHelper.cs");
                return false;
            }
            return true;
        }


        public static void ReportProgressToCompletion(DateTime startTime, IProgress<int> progress, int startPercentage, int endpercentage)
        {
            TimeSpan elapsed = (DateTime.Now - startTime);
            for (int i = startPercentage; i <= endpercentage; i++)
            {
                // Spreads the time since startTime over the range: 300 ms elapsed over 15 to 30
                // gives 20 ms per step across 16 reports. SignXML passes DateTime.Now, so its
                // waits are near zero.
                int millisecondsDelay = (int)(elapsed.TotalMilliseconds / (endpercentage - startPercentage));
                progress.Report(i);
                Task.Delay(millisecondsDelay).Wait();
            }
        }
    }
}
