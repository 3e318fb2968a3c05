// Stand-in for ABP Framework (Volo.Abp.BackgroundWorkers, Volo.Abp.Threading): periodic workers on an async timer, started by
// AddBackgroundWorkerAsync and stopped when the host stops.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Threading;

namespace Volo.Abp.Threading
{
    public class AbpAsyncTimer(ILogger<AbpAsyncTimer> logger) : ITransientDependency
    {
        private Timer _timer;
        private bool _running;

        public int Period { get; set; }
        public Func<AbpAsyncTimer, Task> Elapsed { get; set; } = _ => Task.CompletedTask;

        public void Start()
        {
            _running = true;
            // The first tick waits a full Period here, whereas ABP's timer can run at once when
            // its RunOnStart is set, which this stub lacks.
            _timer = new Timer(_ => _ = TickAsync(), null, Period, Timeout.Infinite);
        }

        /// <summary>
        /// Returns without waiting for a tick that is in progress, whereas ABP's Stop blocks until
        /// a running tick finishes.
        /// </summary>
        public void Stop()
        {
            _running = false;
            _timer?.Dispose();
        }

        private async Task TickAsync()
        {
            try
            {
                await Elapsed(this);
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Background work failed");
            }
            if (_running)
            {
                _timer?.Change(Period, Timeout.Infinite);
            }
        }
    }
}

namespace Volo.Abp.BackgroundWorkers
{
    public class PeriodicBackgroundWorkerContext(IServiceProvider serviceProvider)
    {
        public IServiceProvider ServiceProvider { get; } = serviceProvider;
    }

    public interface IBackgroundWorker
    {
        Task StartAsync();
        Task StopAsync();
    }

    public abstract class AsyncPeriodicBackgroundWorkerBase : IBackgroundWorker
    {
        protected AsyncPeriodicBackgroundWorkerBase(AbpAsyncTimer timer, IServiceScopeFactory serviceScopeFactory)
        {
            Timer = timer;
            ServiceScopeFactory = serviceScopeFactory;
            Timer.Elapsed = async _ =>
            {
                using var scope = ServiceScopeFactory.CreateScope();
                await DoWorkAsync(new PeriodicBackgroundWorkerContext(scope.ServiceProvider));
            };
        }

        protected AbpAsyncTimer Timer { get; }
        protected IServiceScopeFactory ServiceScopeFactory { get; }

        public Task StartAsync()
        {
            Timer.Start();
            return Task.CompletedTask;
        }

        public Task StopAsync()
        {
            Timer.Stop();
            return Task.CompletedTask;
        }

        protected abstract Task DoWorkAsync(PeriodicBackgroundWorkerContext workerContext);
    }

    public static class BackgroundWorkerApplicationInitializationContextExtensions
    {
        public static async Task AddBackgroundWorkerAsync<TWorker>(this ApplicationInitializationContext context) where TWorker : IBackgroundWorker
        {
            var worker = context.ServiceProvider.GetRequiredService<TWorker>();
            await worker.StartAsync();
            context.ServiceProvider.GetService<IHostApplicationLifetime>()?.ApplicationStopping.Register(() => worker.StopAsync());
        }
    }
}
