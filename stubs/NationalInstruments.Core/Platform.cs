// Stand-in for the NI platform services the importer calls: task scheduling and activities (there is no UI
// thread here: work continues on the thread pool), files, the operating system, and launching NI MAX
// (the executable named by NI_MAX_PATH, given the item to focus as its argument).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Composition;
using NationalInstruments.SystemManagement;

namespace NationalInstruments.Core
{
    public enum AsyncTaskPriority
    {
        WorkerNormal,
    }

    public enum AsyncTaskPriorityToken
    {
        WorkerNormal,
    }

    public sealed class TaskSchedulerManager
    {
        public AsyncTaskManager Manager { get; } = new AsyncTaskManager();
    }

    public sealed class AsyncTaskManager
    {
        public AsyncTaskScheduler GetTaskScheduler(AsyncTaskPriorityToken priority, string name) => new AsyncTaskScheduler();
    }

    /// <summary>Runs its tasks on the thread pool; nothing cancels them.</summary>
    public sealed class AsyncTaskScheduler : TaskScheduler
    {
        public CancellationToken CancellationToken => CancellationToken.None;

        protected override void QueueTask(Task task) => ThreadPool.QueueUserWorkItem(_ => TryExecuteTask(task));

        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) => TryExecuteTask(task);

        protected override IEnumerable<Task> GetScheduledTasks() => Enumerable.Empty<Task>();
    }

    public static class ActivityHelpers
    {
        /// <summary>There is no UI thread: continues where it is.</summary>
        public static Task ContinueOnUI(ICompositionHost host, string reason) => Task.CompletedTask;

        public static ThreadPoolAwaitable ContinueOnBackground(this ICompositionHost host, string reason) => default;

        public static ThreadPoolAwaitable ContinueOnBackground(this ICompositionHost host, AsyncTaskPriority priority, string reason) => default;
    }

    /// <summary>Awaiting it continues on the thread pool.</summary>
    public readonly struct ThreadPoolAwaitable : INotifyCompletion
    {
        public bool IsCompleted => false;

        public ThreadPoolAwaitable GetAwaiter() => this;

        public void OnCompleted(Action continuation) => ThreadPool.QueueUserWorkItem(_ => continuation());

        public void GetResult()
        {
        }
    }

    public static class NiMaxLauncherUtilities
    {
        private static string ExecutablePath => Environment.GetEnvironmentVariable("NI_MAX_PATH");

        public static bool IsInstalled => File.Exists(ExecutablePath);

        public static Task LastLaunch { get; private set; } = Task.CompletedTask;

        /// <summary>Starts NI MAX focused on the item; the task ends when it exits or the timeout passes.</summary>
        public static Task LaunchApplicationAsync(string itemToFocus, int timeoutMilliseconds)
        {
            var process = Process.Start(new ProcessStartInfo(ExecutablePath) { ArgumentList = { itemToFocus } });
            return LastLaunch = Task.WhenAny(process.WaitForExitAsync(), Task.Delay(timeoutMilliseconds));
        }
    }
}

namespace NationalInstruments.Core.IO
{
    public static class LongPath
    {
        public static string Combine(string path1, string path2) => Path.Combine(path1, path2);

        public static string GetRandomFileName() => Path.GetRandomFileName();
    }

    public static class LongPathFile
    {
        public static void Delete(string path) => File.Delete(path);
    }

    public static class TempFileManagement
    {
        public static string TempDirectoryPath => Path.GetTempPath();
    }
}

namespace NationalInstruments.SystemManagement
{
    public enum OSType
    {
        Windows,
        Linux,
        MacOS,
    }
}

namespace NationalInstruments.SystemManagement.Platform
{
    public static class OSInformation
    {
        public static OSType OSType => OperatingSystem.IsWindows() ? OSType.Windows : OperatingSystem.IsMacOS() ? OSType.MacOS : OSType.Linux;
    }
}
