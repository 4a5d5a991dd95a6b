/*
 * Schedules actions or async functions for the UI thread's idle time, and schedules shutdown; only
 * the Action overload returns no task.
 */
using System;
using System.Threading.Tasks;

namespace ST.HighLevel
{
    public interface ISafeActionAwareScheduler
    {
        void ScheduleForIdle_UIThread(Action t, Boolean taskStartsSafeActionOrCouldCallRecursively);
        Task<T> ScheduleForIdle_UIThread<T>(Func<Task<T>> t);
        Task ScheduleForIdle_UIThread(Func<Task> t);
        
        void ScheduleShutdown();

        
    }
}
