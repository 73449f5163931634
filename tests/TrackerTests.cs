using System;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace StatService.Tests
{
    public class TrackerTests
    {
        private static XElement Package(SoftwareStatisticsTracker tracker)
        {
            // The tracker's WriteToXml serves directly as the write callback.
            return EventTests.Write(tracker.WriteToXml);
        }

        private static string[] Names(XElement package)
        {
            return package.Elements("event").Select(e => e.Attribute("name").Value).ToArray();
        }

        [Fact]
        public void PackageHoldsRunKeysAndEventsInOrder()
        {
            SoftwareStatisticsTracker tracker = new SoftwareStatisticsTracker("product", "installation");
            // The third argument sets the order. Events are written by it, and events with equal
            // order keep the order they were added in.
            tracker.AddEvent(new SoftwareStatisticsEvent("third", DateTime.Now, 2000000000));
            tracker.AddEvent(new SoftwareStatisticsEvent("first", DateTime.Now, 1000000000));
            tracker.AddEvent(new SoftwareStatisticsEvent("second", DateTime.Now, 1000000000));

            // Written before Finish, so the package has no app-finish event yet.
            XElement package = Package(tracker);
            tracker.Finish();

            Assert.Equal("package", package.Name.LocalName);
            Assert.Equal("product", package.Attribute("product").Value);
            Assert.Equal("installation", package.Attribute("installation").Value);
            Assert.Equal(tracker.ExecutionKey, package.Attribute("execution").Value);
            SoftwareStatisticsTracker nextRun = new SoftwareStatisticsTracker("product", "installation");
            nextRun.Finish();
            // Each tracker gets its own execution key.
            Assert.NotEqual(nextRun.ExecutionKey, tracker.ExecutionKey);
            Assert.Equal(new[] { "app-start", "first", "second", "third" }, Names(package));
        }

        [Fact]
        public void RunStartsAndFinishesWithItsRunTime()
        {
            SoftwareStatisticsTracker tracker = new SoftwareStatisticsTracker("product", "installation");
            tracker.AddEvent(new SoftwareStatisticsEvent("custom", DateTime.Now));
            tracker.Finish();

            XElement package = Package(tracker);

            Assert.Equal(new[] { "app-start", "custom", "app-finish" }, Names(package));
            // The value of app-finish is the run time as a TimeSpan.
            TimeSpan runTime = TimeSpan.Parse(package.Elements("event").Last().Attribute("value").Value);
            Assert.InRange(runTime, TimeSpan.Zero, TimeSpan.FromMinutes(1));
        }

        [Fact]
        public void FailureIsWrittenLast()
        {
            SoftwareStatisticsTracker tracker = new SoftwareStatisticsTracker("product", "installation");
            DateTime start = DateTime.Now;
            // Added first, yet written last because its order is int.MaxValue. Its value is end
            // minus start: 5 s gives "00:00:05".
            tracker.AddEvent(new SoftwareStatisticsEventAppFailure(start, start.AddSeconds(5)));
            tracker.AddEvent(new SoftwareStatisticsEvent("custom", DateTime.Now));
            tracker.Finish();

            XElement failure = Package(tracker).Elements("event").Last();

            Assert.Equal("app-failure", failure.Attribute("name").Value);
            Assert.Equal("00:00:05", failure.Attribute("value").Value);
            Assert.Equal(int.MaxValue.ToString(), failure.Attribute("ord").Value);
        }
    }
}
