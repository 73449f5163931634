using System;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Xunit;

namespace StatService.Tests
{
    public class EventTests
    {
        /// <summary>
        /// The writer is disposed before parsing so its buffered output reaches the StringBuilder.
        /// TrackerTests uses this helper too.
        /// </summary>
        internal static XElement Write(Action<XmlWriter> write)
        {
            StringBuilder text = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(text))
            {
                write(writer);
            }
            return XElement.Parse(text.ToString());
        }

        private static string[] Params(XElement statEvent)
        {
            return statEvent.Elements("param")
                .Select(p => p.Attribute("name").Value + "|" + (string)p.Attribute("type") + "|" + p.Attribute("value").Value)
                .ToArray();
        }

        [Fact]
        public void CustomEventWritesTypedParamsWithTrackerKeys()
        {
            SoftwareStatisticsTracker tracker = new SoftwareStatisticsTracker("product", "installation");
            tracker.Finish();
            SoftwareStatisticsEvent statEvent = new SoftwareStatisticsEvent("report-printed", new DateTime(2026, 12, 13, 10, 20, 30, 500));
            statEvent.AddParam("format", "pdf");
            statEvent.AddParam("pages", -1234);
            statEvent.AddLog("log", "spooled");
            statEvent.AddException("error", "Printer is offline");

            XElement xml = Write(writer => statEvent.WriteToXml(writer, tracker));

            Assert.Equal("report-printed", xml.Attribute("name").Value);
            // dt keeps whole seconds, so the 500 ms of the event time are dropped.
            Assert.Equal("2026-12-13T10:20:30", xml.Attribute("dt").Value);
            Assert.Equal(statEvent.Order.ToString(), xml.Attribute("ord").Value);
            Assert.Equal("installation", xml.Attribute("installation").Value);
            Assert.Equal(tracker.ExecutionKey, xml.Attribute("execution").Value);
            // A custom event written on its own carries no value attribute.
            Assert.Null(xml.Attribute("value"));
            // Params keep the order they were added; a string maps to Text and an int to Numeric.
            Assert.Equal(new[] { "format|Text|pdf", "pages|Numeric|-1234", "log|Log|spooled", "error|Error|Printer is offline" }, Params(xml));
        }

        [Fact]
        public void LongValuesAreCutAndParamsWithoutNameOrValueLeftOut()
        {
            SoftwareStatisticsTracker tracker = new SoftwareStatisticsTracker("product", "installation");
            tracker.Finish();
            SoftwareStatisticsEvent statEvent = new SoftwareStatisticsEvent("event", DateTime.Now);
            // 258 characters, so the value is cut to the first 255.
            statEvent.AddLog("log", new string('a', 255) + "bcd");
            statEvent.AddParam("", "no name");
            statEvent.AddParam(null, "no name");
            statEvent.AddParam("empty", "");
            statEvent.AddException("null", null);

            XElement xml = Write(writer => statEvent.WriteToXml(writer, tracker));

            // Params with an empty or null name or value are not written at all.
            Assert.Equal(new[] { "log|Log|" + new string('a', 255) }, Params(xml));
        }

        [Fact]
        public void InitializeTakesEffectOnce()
        {
            DateTime first = new DateTime(2026, 1, 1);
            SoftwareStatisticsEvent statEvent = new SoftwareStatisticsEvent();
            statEvent.Initialize("first", first);
            // Only the first Initialize counts; a later call changes neither name nor time.
            statEvent.Initialize("second", first.AddDays(1));
            SoftwareStatisticsEvent named = new SoftwareStatisticsEvent("named", first);
            // An event built with a name and time counts as initialized already.
            named.Initialize("renamed", first.AddDays(1));

            Assert.Equal("first", statEvent.Name);
            Assert.Equal(first, statEvent.EventTime);
            Assert.Equal("named", named.Name);
            Assert.Equal(first, named.EventTime);
        }

        [Fact]
        public void EventRecordsForegroundWindowAndCursor()
        {
            IntPtr window = Desktop.CreateWindow("Отчёт — Viewer", 100, 50, 640, 480);
            try
            {
                Desktop.SetForegroundWindow(window);
                // The window starts at (100, 50), so the cursor at (130, 90) is at (30, 40) inside
                // it.
                Desktop.SetCursorPos(130, 90);

                SoftwareStatisticsEvent statEvent = new SoftwareStatisticsEvent("click", DateTime.Now);
                SoftwareStatisticsEventUninstall uninstall = new SoftwareStatisticsEventUninstall();

                Assert.Equal(new[] { "window-caption=Отчёт — Viewer", "window-width=640", "window-height=480", "mouse-cursorX=30", "mouse-cursorY=40" },
                    statEvent.ParamList.Select(p => p.Name + "=" + p.Value));
                // Params taken from the desktop carry no type.
                Assert.All(statEvent.ParamList, p => Assert.Equal(SoftwareStatisticsEventParamType.None, p.ParamType));
                Assert.Equal("uninstall", uninstall.Name);
                // The uninstall event records no window params even with a foreground window.
                Assert.Empty(uninstall.ParamList);
            }
            finally
            {
                // Destroyed in finally so tests expecting no foreground window do not see this
                // one.
                Desktop.DestroyWindow(window);
            }
        }

        [Fact]
        public void EventWithoutForegroundWindowHasNoWindowParams()
        {
            SoftwareStatisticsEvent statEvent = new SoftwareStatisticsEvent("click", DateTime.Now);

            Assert.Empty(statEvent.ParamList);
        }
    }
}
