// Stand-in for the maker's Braroro.Mizar.TC.Libs.Abstractions.ServiceHosting base class.
using Braroro.Mizar.TC.Libs.Abstractions.Logging;
using Braroro.Mizar.TC.Libs.Abstractions.Util;
using Microsoft.Extensions.Hosting;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Braroro.Mizar.TC.Libs.Abstractions.ServiceHosting
{
    /// <summary>
    /// A hosted service that runs <see cref="ExecuteAsync"/> at start and may tick on a timer.
    /// </summary>
    public abstract class HostedServiceBase : IHostedService, IDisposable
    {
        private Timer timer;

        /// <inheritdoc/>
        public Task StartAsync(CancellationToken cancellationToken) => this.ExecuteAsync(cancellationToken);

        /// <inheritdoc/>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            this.timer?.Dispose();
            return Task.CompletedTask;
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected abstract Task ExecuteAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Calls <see cref="OnTimerElapsed"/> after the due time, then once each period.
        /// </summary>
        protected void StartTimer(TimerOptions options)
        {
            this.timer = new Timer(this.Tick, null, options.DueTime, options.Period);
        }

        protected virtual void OnTimerElapsed(object state)
        {
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.timer?.Dispose();
            }
        }

        private void Tick(object state)
        {
            try
            {
                this.OnTimerElapsed(state);
            }
            catch (Exception ex)
            {
                Logger.Warn($"{this.GetType().Name} tick failed", ex);
            }
        }
    }
}
