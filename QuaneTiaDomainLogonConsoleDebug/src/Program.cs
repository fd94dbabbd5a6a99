/*
 * Console host that subscribes to the events of a LogonProcessor and of its LogonListener, prints
 * each event's details, and keeps the process running until ENTER is pressed.
 */
using System;
using QuaneTia.DomainLogon.Listener;
using System.Net.Http;

namespace QuaneTia.DomainLogon.ConsoleDebug
{
    class Program
    {
        static void Main(string[] args)
        {
            LogonProcessor logonProcessor = new LogonProcessor();
            // This handler is attached to the listener itself, so raw logons are printed alongside
            // the processor's outcome events for the same logon.
            logonProcessor.LogonListener.Logon += Listener_Logon;
            logonProcessor.LogonAPISuccess += Processor_LogonAPISuccess;
            logonProcessor.LogonAPIError += Processor_LogonAPIError;
            logonProcessor.LogonAPIException += Processor_LogonAPIException;
            logonProcessor.LogonExcluded += Processor_LogonExcluded;
            logonProcessor.LogonProcessorException += Processor_LogonProcessorException;
            Console.WriteLine($"Listening (ENTER to exit)");
            // The blocking read keeps Main from returning while events arrive.
            Console.ReadLine();
        }

        private static void Processor_LogonProcessorException(object sender, LogonProcessorExeceptionEventArgs e)
        {
            Console.WriteLine($"Exception caught: {e.Reason}");
            Console.WriteLine($"Exception caught from logon: {e.Logon.Username} at {e.Logon.IPAddress}");
        }

        private static void Processor_LogonExcluded(object sender, LogonExcludedEventArgs e)
        {
            Console.WriteLine($"Excluded logon for {e.Logon.Username} at {e.Logon.IPAddress}: {e.Reason}");
        }

        private static void Listener_Logon(object sender, LogonEventArgs e)
        {
            Console.WriteLine($"Listener got Logon: {e.Username} at {e.IPAddress}");
        }

        /// <summary>
        /// Async void lets the handler await the response body, so this line prints only after the
        /// read completes and may interleave with other events' output.
        /// </summary>
        private static async void Processor_LogonAPISuccess(object sender, LogonAPIResponseEventArgs e)
        {
            Console.WriteLine($"Got API response from {e.APIHost}: {e.Response.StatusCode}: {await e.Response.Content.ReadAsStringAsync()}");
        }

        private static async void Processor_LogonAPIError(object sender, LogonAPIResponseEventArgs e)
        {
            // Same output as the success handler, so only the printed status code tells the two
            // apart.
            Console.WriteLine($"Got API response from {e.APIHost}: {e.Response.StatusCode}: {await e.Response.Content.ReadAsStringAsync()}");
        }

        private static void Processor_LogonAPIException(object sender, LogonAPIExceptionEventArgs e)
        {
            Console.WriteLine(e.Message);
        }
    }
}
