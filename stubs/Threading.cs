// Stand-in for the maker's shared library Evvovik.Threading, which can't be had: the members called here.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Evvovik.Threading
{
    public interface IThreadingUtility
    {
        Task Delay(TimeSpan delay, CancellationToken cancellationToken);
    }

    public class ThreadingUtility : IThreadingUtility
    {
        public Task Delay(TimeSpan delay, CancellationToken cancellationToken)
        {
            return Task.Delay(delay, cancellationToken);
        }
    }

    public interface IPeriodicTask
    {
        void Start();

        void Stop();
    }

    public interface IPeriodicTaskFactory
    {
        IPeriodicTask Create(TimeSpan interval, Action<CancellationToken> action);
    }

    public class PeriodicTaskFactory : IPeriodicTaskFactory
    {
        public IPeriodicTask Create(TimeSpan interval, Action<CancellationToken> action)
        {
            return new PeriodicTask(interval, action);
        }
    }

    // Runs the action at once and then once each interval, until Stop cancels its token.
    public class PeriodicTask : IPeriodicTask
    {
        private readonly TimeSpan _interval;
        private readonly Action<CancellationToken> _action;
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        private Task _task;

        public PeriodicTask(TimeSpan interval, Action<CancellationToken> action)
        {
            _interval = interval;
            _action = action;
        }

        public void Start()
        {
            _task = Run();
        }

        private async Task Run()
        {
            using (var timer = new PeriodicTimer(_interval))
            {
                do
                {
                    _action(_cancellation.Token);
                }
                while (await timer.WaitForNextTickAsync(_cancellation.Token));
            }
        }

        public void Stop()
        {
            _cancellation.Cancel();
            Task.WaitAny(_task);
        }
    }
}
