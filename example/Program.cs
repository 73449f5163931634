using System;
using System.Xml;

namespace StatService.Example
{
    /// <summary>
    /// Records one run as an application does and writes its package to standard output.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            SoftwareStatisticsTracker tracker = new SoftwareStatisticsTracker("example-product", "example-installation");

            SoftwareStatisticsEvent printed = new SoftwareStatisticsEvent("report-printed", DateTime.Now);
            printed.AddParam("format", "pdf");
            printed.AddParam("pages", 12);
            printed.AddLog("spooler", "Job 7 queued on the default printer");
            try
            {
                throw new InvalidOperationException("The printer is offline.");
            }
            catch (InvalidOperationException exception)
            {
                printed.AddException("error", exception.Message);
            }
            tracker.AddEvent(printed);
            tracker.AddEvent(new SoftwareStatisticsEventUninstall());
            // Finish comes before WriteToXml so the package ends with the app-finish event and its
            // run time.
            tracker.Finish();

            // Disposing the writer flushes it to Console.Out, which stays open for the WriteLine
            // below.
            using (XmlWriter writer = XmlWriter.Create(Console.Out, new XmlWriterSettings { Indent = true }))
            {
                tracker.WriteToXml(writer);
            }
            // XmlWriter ends at the closing tag without a newline, so this ends the output line.
            Console.WriteLine();
        }
    }
}
