using Quartz;
using Quartz.Impl;
using System;
using System.Threading.Tasks;

namespace econnect.sync
{
    /// <summary>
    /// Runs a synchronization at the times of the Quartz cron expression in Trigger.Parameter,
    /// e.g. "0 0/10 * * * ?" every ten minutes. A firing that comes while a run is going waits for
    /// it, so runs never overlap.
    /// </summary>
    public class SyncTriggerSchedule : ISyncTrigger
    {
        private const string HelperKey = "helper";

        private SyncHelper _helper;
        private IScheduler _scheduler;

        public SyncTriggerSchedule(SyncHelper helper)
        {
            _helper = helper;
        }

        /// <summary>
        /// An invalid cron expression is reported and returns false.
        /// </summary>
        public bool Start()
        {
            var cron = _helper.Config.Data.Trigger.Parameter;
            if (!CronExpression.IsValidExpression(cron))
            {
                _helper.Delegate?.OnError($"Invalid cron expression => {cron}");
                return false;
            }

            _scheduler = new StdSchedulerFactory().GetScheduler().Result;
            var job = JobBuilder.Create<SyncJob>().Build();
            job.JobDataMap.Put(HelperKey, _helper);
            var trigger = TriggerBuilder.Create().WithCronSchedule(cron).Build();
            _scheduler.ScheduleJob(job, trigger).Wait();
            _scheduler.Start().Wait();
            return true;
        }

        public void Stop()
        {
            _scheduler?.Shutdown(true).Wait();
            _scheduler = null;
        }

        /// <summary>
        /// The Quartz job of one firing.
        /// </summary>
        [DisallowConcurrentExecution]
        private class SyncJob : IJob
        {
            public Task Execute(IJobExecutionContext context)
            {
                new Sync((SyncHelper)context.JobDetail.JobDataMap[HelperKey]).Execute();
                return Task.CompletedTask;
            }
        }
    }
}
