/*
 * Tests Job by running /bin/sh scripts on an inline synchronization context. They check final
 * status, progress and message, the parsing of progress lines, cancellation, where notifications
 * are raised, and start and dispose rules. Each test waits on Completion with a timeout, so a hung
 * process fails the test instead of blocking it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace P_Engine.Tests
{
    public class JobTests
    {
        // Runs each posted callback at once, marking that it came through Post.
        private sealed class InlineContext : SynchronizationContext
        {
            /// <summary>
            /// ThreadStatic means the flag is true only on the thread that is inside Post; a
            /// handler running elsewhere sees false.
            /// </summary>
            [ThreadStatic] public static bool InPost;

            public override void Post(SendOrPostCallback d, object? state)
            {
                InPost = true;
                try { d(state); } finally { InPost = false; }
            }
        }

        private static Job NewJob(string script)
        {
            var command = new ProcessStartInfo("/bin/sh");
            command.ArgumentList.Add("-c");
            command.ArgumentList.Add(script);
            // With this context a notification posted by the job runs synchronously inside Post,
            // which the notification test relies on.
            return new Job("test", command, new InlineContext());
        }

        private static async Task RunToEnd(Job job)
        {
            Assert.True(job.Start());
            await job.Completion!.WaitAsync(TimeSpan.FromSeconds(20));
        }

        [Fact]
        public async Task QuickCommandWithItsEnvironmentEndsCompleted()
        {
            // Twenty runs check that a process ending almost at once still reaches Completed each
            // time.
            for (var i = 0; i < 20; i++)
            {
                using var job = NewJob("test \"$JOB_VAR\" = yes");
                // The script exits 0 only if the variable reaches the child, so Completed shows
                // that an environment change made before Start is applied.
                job.Command.Environment["JOB_VAR"] = "yes";
                await RunToEnd(job);
                Assert.Equal((JobStatus.Completed, 100, "Task completed"), (job.Status, job.Progress, job.Message));
            }
        }

        [Fact]
        public async Task ProgressLinesSetProgressAndMessage()
        {
            using var job = NewJob("echo PROGRESS:150:high; echo PROGRESS:-5:low; echo 'x PROGRESS:42:Copy a:b'; " +
                "echo PROGRESS:abc:text; echo plain line; sleep 0.2");
            var seen = new List<(int, string?)>();
            job.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(Job.Message)) seen.Add((job.Progress, job.Message));
            };
            await RunToEnd(job);
            // Expected trace: 150 is clamped to 100 and -5 to 0. A marker counts even mid-line,
            // and its message keeps later colons. A non-numeric value leaves progress at 42 but
            // still sets the message. The plain line adds nothing.
            Assert.Equal(new List<(int, string?)>
            {
                (0, "Running"), (100, "high"), (0, "low"), (42, "Copy a:b"), (42, "text"), (100, "Task completed"),
            }, seen);
        }

        [Fact]
        public async Task NonZeroExitEndsFaultedKeepingProgress()
        {
            using var job = NewJob("echo PROGRESS:30:half; exit 3");
            await RunToEnd(job);
            Assert.Equal((JobStatus.Faulted, 30, "Exit code: 3"), (job.Status, job.Progress, job.Message));
        }

        [Fact]
        public async Task CancelStopsARunningCommand()
        {
            using var job = NewJob("echo PROGRESS:1:up; sleep 30");
            var up = new TaskCompletionSource();
            // Waiting for the first progress line ensures that Cancel hits a running process
            // rather than one still starting.
            job.PropertyChanged += (_, _) => { if (job.Message == "up") up.TrySetResult(); };
            Assert.True(job.Start());
            await up.Task.WaitAsync(TimeSpan.FromSeconds(10));
            job.Cancel();
            await job.Completion!.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal((JobStatus.Canceled, "Job has been canceled."), (job.Status, job.Message));
        }

        [Fact]
        public async Task NotificationsComeThroughTheContextAndElapsedTimeTicks()
        {
            using var job = NewJob("sleep 1");
            var outsidePost = 0;
            var ticksWhileRunning = 0;
            job.PropertyChanged += (_, e) =>
            {
                if (!InlineContext.InPost) outsidePost++;
                // At least two ticks during a one-second run show that elapsed time is refreshed
                // repeatedly while the job runs.
                if (e.PropertyName == nameof(Job.ElapsedTime) && job.IsRunning) ticksWhileRunning++;
            };
            await RunToEnd(job);
            Assert.Equal(0, outsidePost);
            Assert.True(ticksWhileRunning >= 2, $"{ticksWhileRunning} ElapsedTime ticks");
        }

        [Fact]
        public async Task StartsOnceAndRefusesUseAfterDispose()
        {
            var job = NewJob("exit 0");
            await RunToEnd(job);
            // A finished job cannot be restarted: Start returns false instead of throwing, while
            // after Dispose both Start and Cancel throw.
            Assert.False(job.Start());
            job.Dispose();
            Assert.Throws<ObjectDisposedException>(() => job.Start());
            Assert.Throws<ObjectDisposedException>(() => job.Cancel());
        }
    }
}
