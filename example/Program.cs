// The start of the library: a short Quartz host that runs the jobs named on its command line once
// each, in the order given, each finishing before the next starts.
using System;
using System.Threading;
using System.Threading.Tasks;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using Quartz;
using Quartz.Impl;
using Quartz.Listener;

namespace BrilaTro.FromERP.YS.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            BasicConfigurator.Configure(new ConsoleAppender { Layout = new PatternLayout("%date %-5level %logger - %message%newline"), Threshold = Level.Info });
            // Blocks on the async run so Main can return its result as the exit code. A job name
            // that matches no type throws out of Run instead of returning.
            return Run(args).GetAwaiter().GetResult();
        }

        private static async Task<int> Run(string[] args)
        {
            IScheduler scheduler = await new StdSchedulerFactory().GetScheduler();
            JobDone done = new JobDone();
            scheduler.ListenerManager.AddJobListener(done);
            await scheduler.Start();
            foreach (string name in args)
            {
                // With throwOnError set to true, a name that has no type in that namespace of the
                // assembly holding ICSHelper throws instead of giving null, so the names after it
                // never run.
                Type type = typeof(ICSHelper).Assembly.GetType("BrilaTro.FromERP.YS." + name, true);
                await scheduler.ScheduleJob(JobBuilder.Create(type).WithIdentity(name).Build(), TriggerBuilder.Create().StartNow().Build());
                // The semaphore starts at zero and the listener releases it once for each executed
                // job, so this wait ends only after the job just scheduled has run.
                await done.Finished.WaitAsync();
            }
            await scheduler.Shutdown(true);
            return 0;
        }

        private sealed class JobDone : JobListenerSupport
        {
            public readonly SemaphoreSlim Finished = new SemaphoreSlim(0);

            public override string Name => "JobDone";

            public override Task JobWasExecuted(IJobExecutionContext context, JobExecutionException jobException, CancellationToken cancellationToken = default)
            {
                Finished.Release();
                return Task.CompletedTask;
            }
        }
    }
}
