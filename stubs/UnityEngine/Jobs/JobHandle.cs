// Stand-in for Unity's job system handle (Unity.Jobs.JobHandle): a scheduled job's work runs, once,
// when the handle is completed.
using System;

namespace Unity.Jobs
{
    public struct JobHandle
    {
        readonly Work work;

        internal JobHandle(Action run) => work = new Work(run);

        /// <summary>Runs the job if it hasn't run yet.</summary>
        public void Complete() => work?.Run();

        sealed class Work
        {
            Action run;
            internal Work(Action run) => this.run = run;
            internal void Run()
            {
                var r = run;
                run = null;
                r?.Invoke();
            }
        }
    }
}
