using Microsoft.Extensions.Hosting;
using System.Threading;
using System.Threading.Tasks;

namespace ZendeRa.RelayServer
{
    /// <summary>
    /// Фоновый хостинг relay-сервера под Windows-службой.
    /// Цикл relay останавливается по токену остановки службы.
    /// </summary>
    internal sealed class RelayBackgroundService : BackgroundService
    {
        /// <summary>
        /// The service's work is exactly the relay loop's task, ending when stoppingToken cancels
        /// it.
        /// </summary>
        protected override Task ExecuteAsync(CancellationToken stoppingToken) =>
            Program.RunRelayAsync(stoppingToken);
    }
}
