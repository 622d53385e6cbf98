/*
 * Checks the cron presets and next-run helper, and checks that a second DesktopInstanceGuard with
 * the same name is not the owner while the first is held. Parallel test runs are turned off for
 * the whole test assembly.
 */
using System;
using System.Threading;
using WeComSever;
using WeComSever.Utils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeComSever.Tests
{
    public class CronAndGuardTests
    {
        [Fact]
        public void CronPresetsAndNextRun()
        {
            Assert.Equal("0 3 * * *", CronHelper.Presets[0].Expression);
            Assert.Equal(new DateTime(2026, 12, 14, 3, 0, 0), CronHelper.GetNextOccurrence("0 3 * * *", new DateTime(2026, 12, 13, 23, 0, 0)));
            // Text that is not a cron expression returns null rather than throwing.
            Assert.Null(CronHelper.GetNextOccurrence("每天", DateTime.Now));
        }

        [Fact]
        public void SecondGuardIsNotOwner()
        {
            using (var first = new DesktopInstanceGuard(DesktopInstanceGuard.Name))
            {
                Assert.True(first.IsOwner);
                bool second = true;
                // The second guard is opened on a separate thread, not on the test thread that
                // holds the first one.
                var thread = new Thread(() => { using (var guard = new DesktopInstanceGuard(DesktopInstanceGuard.Name)) second = guard.IsOwner; });
                thread.Start();
                thread.Join();
                Assert.False(second);
            }
        }
    }
}
