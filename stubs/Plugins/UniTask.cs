// Stand-in for the UniTask plugin (Cysharp.Threading.Tasks): UniTask hands on to Task; SwitchToMainThread continues on the
// engine's main-thread SynchronizationContext.
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Cysharp.Threading.Tasks
{
    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder))]
    public readonly struct UniTask
    {
        readonly Task task;
        public UniTask(Task task) => this.task = task;
        public TaskAwaiter GetAwaiter() => (task ?? Task.CompletedTask).GetAwaiter();

        public static UniTask<T> RunOnThreadPool<T>(Func<T> func, bool configureAwait = true, CancellationToken cancellationToken = default) =>
            new(Task.Run(func, cancellationToken));

        public static SwitchToMainThreadAwaitable SwitchToMainThread(CancellationToken cancellationToken = default) => default;

        public readonly struct SwitchToMainThreadAwaitable : INotifyCompletion
        {
            public SwitchToMainThreadAwaitable GetAwaiter() => this;
            /// <summary>
            /// With no main-thread context the await goes on at once on the current thread, while
            /// UniTask always resumes on the main thread.
            /// </summary>
            public bool IsCompleted => UnityEngine.Engine.MainThreadContext == null || UnityEngine.Engine.IsMainThread;
            public void GetResult() { }
            public void OnCompleted(Action continuation) => UnityEngine.Engine.MainThreadContext.Post(_ => continuation(), null);
        }
    }

    public readonly struct UniTask<T>
    {
        readonly Task<T> task;
        public UniTask(Task<T> task) => this.task = task;
        /// <summary>
        /// A default UniTask&lt;T&gt; has no task, so awaiting it throws here, while UniTask's
        /// default value completes with default(T).
        /// </summary>
        public TaskAwaiter<T> GetAwaiter() => task.GetAwaiter();
    }

    public struct AsyncUniTaskMethodBuilder
    {
        AsyncTaskMethodBuilder inner;
        public static AsyncUniTaskMethodBuilder Create() => new() { inner = AsyncTaskMethodBuilder.Create() };
        public UniTask Task => new(inner.Task);
        public void Start<TStateMachine>(ref TStateMachine machine) where TStateMachine : IAsyncStateMachine => inner.Start(ref machine);
        public void SetStateMachine(IAsyncStateMachine machine) => inner.SetStateMachine(machine);
        public void SetResult() => inner.SetResult();
        public void SetException(Exception exception) => inner.SetException(exception);
        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine machine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine => inner.AwaitOnCompleted(ref awaiter, ref machine);
        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine machine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine => inner.AwaitUnsafeOnCompleted(ref awaiter, ref machine);
    }
}
