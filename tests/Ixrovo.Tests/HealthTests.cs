/*
 * Pins down the rules of Health.Check and PcInfo's text properties. Every case starts from a
 * computer where all five items are Good and changes one thing, then expects one item at one level
 * while the titles and their order stay fixed. Times are set relative to DateTime.Now so the
 * results do not depend on when the tests run.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace Ixrovo.Tests
{
    public class HealthTests
    {
        /// <summary>
        /// The baseline: booted 3 hours ago, half the disk free, updated 2 days ago, antivirus
        /// found, on and current, and remote support running.
        /// </summary>
        private static PcInfo Healthy()
        {
            return new PcInfo
            {
                LastBoot = DateTime.Now.AddHours(-3), FreeGb = 100, TotalGb = 200, Drive = "C:",
                LastUpdate = DateTime.Now.AddDays(-2), AvFound = true, AvOn = true, AvCurrent = true, AvName = "Defender",
                Remote = RemoteState.Running
            };
        }

        [Fact]
        public void CheckGivesEachItemEachLevel()
        {
            // item index, what is changed from a healthy computer, the level expected
            var cases = new List<Tuple<int, Action<PcInfo>, Level>>
            {
                Tuple.Create<int, Action<PcInfo>, Level>(0, i => { }, Level.Good),
                Tuple.Create<int, Action<PcInfo>, Level>(0, i => i.LastBoot = null, Level.Unknown),
                Tuple.Create<int, Action<PcInfo>, Level>(0, i => i.LastBoot = DateTime.Now.AddDays(-7.5), Level.Warn),
                Tuple.Create<int, Action<PcInfo>, Level>(1, i => { }, Level.Good),
                Tuple.Create<int, Action<PcInfo>, Level>(1, i => i.TotalGb = 0, Level.Unknown),
                Tuple.Create<int, Action<PcInfo>, Level>(1, i => i.FreeGb = 19.9, Level.Bad),
                Tuple.Create<int, Action<PcInfo>, Level>(1, i => i.FreeGb = 39.9, Level.Warn),
                Tuple.Create<int, Action<PcInfo>, Level>(1, i => i.FreeGb = 40, Level.Good),
                Tuple.Create<int, Action<PcInfo>, Level>(2, i => { }, Level.Good),
                Tuple.Create<int, Action<PcInfo>, Level>(2, i => i.LastUpdate = null, Level.Unknown),
                Tuple.Create<int, Action<PcInfo>, Level>(2, i => i.LastUpdate = DateTime.Now.AddDays(-46), Level.Warn),
                Tuple.Create<int, Action<PcInfo>, Level>(2, i => i.LastUpdate = DateTime.Now.AddDays(-45.5), Level.Good),
                Tuple.Create<int, Action<PcInfo>, Level>(2, i => { i.LastUpdate = null; i.RebootPending = true; }, Level.Warn),
                Tuple.Create<int, Action<PcInfo>, Level>(3, i => { }, Level.Good),
                Tuple.Create<int, Action<PcInfo>, Level>(3, i => i.AvFound = false, Level.Unknown),
                Tuple.Create<int, Action<PcInfo>, Level>(3, i => { i.AvOn = false; i.AvCurrent = false; }, Level.Bad),
                Tuple.Create<int, Action<PcInfo>, Level>(3, i => i.AvCurrent = false, Level.Warn),
                Tuple.Create<int, Action<PcInfo>, Level>(4, i => { }, Level.Good),
                Tuple.Create<int, Action<PcInfo>, Level>(4, i => i.Remote = RemoteState.Stopped, Level.Warn),
                Tuple.Create<int, Action<PcInfo>, Level>(4, i => i.Remote = RemoteState.NotInstalled, Level.Unknown),
            };
            string[] titles = { "Restart", "Storage", "Windows updates", "Antivirus", "Remote support" };
            foreach (var c in cases)
            {
                PcInfo info = Healthy();
                c.Item2(info);
                List<HealthItem> items = Health.Check(info);
                // Checking the titles on every case guarantees that Item1 always points at the
                // same item.
                Assert.Equal(titles, items.ConvertAll(x => x.Title).ToArray());
                Assert.True(c.Item3 == items[c.Item1].Level, titles[c.Item1] + ": " + items[c.Item1].Text + " is " + items[c.Item1].Level + ", not " + c.Item3);
            }
            // An update time 12 hours ahead still reads as today, and 1.5 days ago reads as
            // yesterday.
            Assert.Equal("Up to date. Last update today.", Health.Check(new PcInfo { LastUpdate = DateTime.Now.AddHours(12) })[2].Text);
            Assert.Equal("Up to date. Last update yesterday.", Health.Check(new PcInfo { LastUpdate = DateTime.Now.AddDays(-1.5) })[2].Text);
        }

        [Fact]
        public void PcInfoTextRules()
        {
            // A new PcInfo gives the default texts used whenever nothing was collected.
            var i = new PcInfo();
            Assert.Equal("Unknown", i.BootText);
            Assert.Equal("unknown", i.UpdatesText);
            Assert.Equal("not reported", i.AvText);
            Assert.Equal("Unknown", i.FreeText);
            Assert.Equal("Not installed", i.RemoteText);

            i.LastBoot = DateTime.Now.AddMinutes(-59);
            // Boot ages round down: 59 minutes is less than an hour, 23.9 hours is 23 hours, 25
            // hours is 1 day and 2.9 days is 2 days.
            Assert.Equal("less than an hour ago", i.BootText);
            i.LastBoot = DateTime.Now.AddHours(-23.9);
            Assert.Equal("23 hours ago", i.BootText);
            i.LastBoot = DateTime.Now.AddHours(-25);
            Assert.Equal("1 day ago", i.BootText);
            i.LastBoot = DateTime.Now.AddDays(-2.9);
            Assert.Equal("2 days ago", i.BootText);

            i.LastUpdate = new DateTime(2026, 1, 5);
            i.RebootPending = true;
            // DaysSinceUpdate goes into the expected text, so the test holds on any day.
            Assert.Equal("last installed 2026-01-05 (" + i.DaysSinceUpdate + " days ago); waiting for a restart", i.UpdatesText);

            i.AvFound = true; i.AvName = "Defender"; i.AvOn = false; i.AvCurrent = true;
            // The antivirus text is the name, then its on or off state, then whether it is up to
            // date.
            Assert.Equal("Defender: OFF, up to date", i.AvText);

            i.FreeGb = 12.345; i.TotalGb = 237.8; i.Drive = "C:";
            // Free space is shown to one decimal (12.345 becomes 12.3), the total as a whole
            // number (237.8 becomes 238), then the drive.
            Assert.Equal("12.3 GB free of 238 GB (C:)", i.FreeText);
        }
    }
}
