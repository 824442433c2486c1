using System;
using System.Timers;
using TorveLin.Models;

namespace TorveLin.Services
{
    /// <summary>
    /// Runs CheckSchedule once at Start and then every 30 seconds until Stop or Dispose.
    /// </summary>
    public class SchedulerService : IDisposable
    {
        private System.Timers.Timer? _timer;
        private readonly DatabaseManager _dbManager;
        private readonly AudioPlayerService _audioPlayer;
        private int _currentScheduleId = -1; // Çalan zamanlamayı takip etmek için

        public SchedulerService(DatabaseManager dbManager, AudioPlayerService audioPlayer)
        {
            _dbManager = dbManager;
            _audioPlayer = audioPlayer;
            // Elapsed is raised on a thread-pool thread, not the UI thread, so CheckSchedule runs
            // there as well.
            _timer = new System.Timers.Timer(30000); // Her 30 saniyede bir zamanı kontrol et
            _timer.Elapsed += OnTimerElapsed;
        }

        /// <summary>
        /// The timer's first tick only arrives after 30 s, so an immediate check covers startup.
        /// </summary>
        public void Start()
        {
            _timer?.Start();
            // Açılışta hemen bir kez zamanı kontrol et
            CheckSchedule();
        }

        public void Stop()
        {
            _timer?.Stop();
        }

        private void OnTimerElapsed(object? sender, ElapsedEventArgs e)
        {
            CheckSchedule();
        }

        private void CheckSchedule()
        {
        }

        public void Dispose()
        {
            _timer?.Stop();
            _timer?.Dispose();
        }
    }
}
