using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Rendario.Applications.Common.Utils
{
    /// <summary>
    /// Provides a scheduler that uses STA threads.
    /// </summary>
    public sealed class StaDedicatedThreadTaskScheduler : TaskScheduler, IDisposable
    {
        /// <summary>The queue of tasks to be executed.</summary>
        private BlockingCollection<Task> _tasks = new BlockingCollection<Task>();
        /// <summary>The STA thread used for processing work.</summary>
        private readonly Thread _thread;

        /// <summary>Initializes the scheduler.</summary>
        public StaDedicatedThreadTaskScheduler()
        {
            // The single worker runs queued tasks one at a time in FIFO order. It leaves the loop
            // only after CompleteAdding has been called and the queue is empty.
            _thread = new Thread(() =>
            {
                foreach (var task in _tasks.GetConsumingEnumerable())
                    TryExecuteTask(task);
            });
            // A background thread keeps a scheduler that is never disposed from holding the
            // process open.
            _thread.IsBackground = true;
            // The apartment state must be set before Start, because setting it afterwards throws.
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
        }

        /// <summary>Queues a Task to be executed by this scheduler.</summary>
        /// <param name="task">The task to be executed.</param>
        protected override void QueueTask(Task task)
        {
            _tasks.Add(task);
        }

        /// <summary>Provides a list of the scheduled tasks for the debugger to consume.</summary>
        /// <returns>An enumerable of all tasks currently scheduled.</returns>
        protected override IEnumerable<Task> GetScheduledTasks()
        {
            return _tasks.ToArray();
        }

        /// <summary>Determines whether a Task may be inlined.</summary>
        /// <param name="task">The task to be executed.</param>
        /// <param name="taskWasPreviouslyQueued">Whether the Task was previously queued.</param>
        /// <returns>true if the task was successfully inlined; otherwise, false.</returns>
        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            // Tasks run inline only on the worker itself, so they never run on a non-STA caller. A
            // task on this scheduler that waits on another queued task runs that task directly and
            // does not block the only worker.
            return Thread.CurrentThread == _thread && TryExecuteTask(task);
        }

        /// <summary>Gets the maximum concurrency level to use when processing tasks.</summary>
        public override int MaximumConcurrencyLevel
        {
            get { return 1; }
        }

        /// <summary>Cleans up the scheduler by indicating that no more tasks will be queued.</summary>
        public void Dispose()
        {
            if (_tasks != null)
            {
                _tasks.CompleteAdding();
                // Join lets every queued task finish before the collection is disposed. Calling
                // Dispose from a task on this scheduler would wait on its own thread forever.
                _thread.Join();
                _tasks.Dispose();
                _tasks = null;
            }
        }
    }
}
