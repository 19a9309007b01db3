// Stand-in for Windows.Foundation (async operations, Rect, Size) and for the AsTask/GetAwaiter
// extensions of System.Runtime.WindowsRuntime, which cannot run here. Operations wrap a Task.
using System.Runtime.CompilerServices;
using Windows.Foundation;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started = 0, Completed = 1, Canceled = 2, Error = 3 }

    /// <summary>
    /// The interface here has only Status; the Windows one also has Id, ErrorCode, Cancel and
    /// Close.
    /// </summary>
    public interface IAsyncInfo
    {
        AsyncStatus Status { get; }
    }

    public interface IAsyncAction : IAsyncInfo
    {
        void GetResults();
    }

    public interface IAsyncOperation<TResult> : IAsyncInfo
    {
        TResult GetResults();
    }

    /// <summary>One task behind both kinds of operation; the extensions below unwrap it.</summary>
    internal interface ITaskHolder { Task Untyped { get; } }

    internal sealed class TaskOperation<T>(Task<T> task) : IAsyncOperation<T>, IAsyncAction, ITaskHolder
    {
        public readonly Task<T> Task = task;
        public Task Untyped => Task;

        public AsyncStatus Status => Task.Status switch
        {
            TaskStatus.RanToCompletion => AsyncStatus.Completed,
            TaskStatus.Canceled => AsyncStatus.Canceled,
            TaskStatus.Faulted => AsyncStatus.Error,
            _ => AsyncStatus.Started,
        };

        /// <summary>
        /// Here GetResults on an operation that is still running blocks until its task ends, unlike
        /// Windows, which fails the call while the status is Started.
        /// </summary>
        public T GetResults() => Task.GetAwaiter().GetResult();
        void IAsyncAction.GetResults() => Task.GetAwaiter().GetResult();
    }

    internal static class Async
    {
        public static IAsyncOperation<T> Run<T>(Func<T> work) => new TaskOperation<T>(System.Threading.Tasks.Task.Run(work));
        public static IAsyncAction Run(Action work) => new TaskOperation<bool>(System.Threading.Tasks.Task.Run(() => { work(); return true; }));
    }

    public struct Rect(double x, double y, double width, double height)
    {
        public double X = x, Y = y, Width = width, Height = height;
        public readonly double Left => X;
        public readonly double Top => Y;
        public readonly double Right => X + Width;
        public readonly double Bottom => Y + Height;
    }

    public struct Size(double width, double height)
    {
        public double Width = width, Height = height;
    }
}

namespace System
{
    /// <summary>Await and AsTask for Windows Runtime operations.</summary>
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task AsTask(this IAsyncAction source) => Inner(source);
        public static Task AsTask(this IAsyncAction source, CancellationToken ct) => WithCancel(Inner(source).ContinueWith(t => { t.GetAwaiter().GetResult(); return true; }, TaskScheduler.Default), ct);
        public static Task<T> AsTask<T>(this IAsyncOperation<T> source) => Inner(source);
        public static Task<T> AsTask<T>(this IAsyncOperation<T> source, CancellationToken ct) => WithCancel(Inner(source), ct);
        public static TaskAwaiter GetAwaiter(this IAsyncAction source) => Inner(source).GetAwaiter();
        public static TaskAwaiter<T> GetAwaiter<T>(this IAsyncOperation<T> source) => Inner(source).GetAwaiter();

        private static Task Inner(IAsyncAction source) =>
            (source as ITaskHolder)?.Untyped ?? throw new ArgumentException("not an operation of this runtime", nameof(source));

        private static Task<T> Inner<T>(IAsyncOperation<T> source) =>
            (source as TaskOperation<T>)?.Task ?? throw new ArgumentException("not an operation of this runtime", nameof(source));

        // The work itself is not stopped; the caller stops waiting for it.
        private static async Task<T> WithCancel<T>(Task<T> task, CancellationToken ct)
        {
            if (!ct.CanBeCanceled || task.IsCompleted) return await task.ConfigureAwait(false);
            var cancelled = new TaskCompletionSource<T>();
            using (ct.Register(() => cancelled.TrySetCanceled(ct)))
                return await (await Task.WhenAny(task, cancelled.Task).ConfigureAwait(false)).ConfigureAwait(false);
        }
    }
}
