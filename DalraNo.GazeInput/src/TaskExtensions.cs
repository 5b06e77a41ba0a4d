/*
 * Adds a timeout to a task: TimeoutAfter returns a proxy that faults with TimeoutException if the
 * timer fires first, and otherwise takes the source task's outcome. Both paths use Try methods, so
 * whichever completes first wins and the other is ignored. The source task is not cancelled and
 * keeps running after a timeout.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DalraNo.GazeInput {
    public static class TaskExtensions {
        public static Task<T> TimeoutAfter<T>(this Task<T> task, int millisecondsTimeout) {
            var taskCompletion = new TaskCompletionSource<T>();
            // The timer fires once after millisecondsTimeout; Timeout.Infinite as the period
            // disables repeats.
            var timer = new Timer(state => {
                var tcs = (TaskCompletionSource<T>)state;
                tcs.TrySetException(new TimeoutException());
            }, taskCompletion, millisecondsTimeout, Timeout.Infinite);
            task.ContinueWith((antecedent, state) => {
                var tuple = (Tuple<Timer, TaskCompletionSource<T>>)state;
                // The timer is disposed when the source completes, whether or not it already
                // fired.
                tuple.Item1.Dispose();
                MarshalTaskResults(antecedent, tuple.Item2);
            }, Tuple.Create(timer, taskCompletion),
               CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            return taskCompletion.Task;
        }
        private static void MarshalTaskResults<TResult>(Task source, TaskCompletionSource<TResult> proxy) {
            switch(source.Status) {
                case TaskStatus.Faulted:
                    // Passes the whole AggregateException, so awaiting the proxy throws that
                    // AggregateException rather than its inner exception.
                    proxy.TrySetException(source.Exception);
                    break;
                case TaskStatus.Canceled:
                    proxy.TrySetCanceled();
                    break;
                case TaskStatus.RanToCompletion:
                    // A non-generic source completes the proxy with default(TResult).
                    var castedSource = source as Task<TResult>;
                    proxy.TrySetResult(
                        castedSource == null ? default(TResult) : castedSource.Result);
                    break;
            }
        }
    }
}
