using System;
using System.Globalization;
using System.Linq;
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

        /// <summary>
        /// Plays the playlist of the first active schedule whose window holds the current time
        /// (start inclusive, end exclusive; an end earlier than the start runs past midnight), and
        /// stops the player when no window holds any more.
        /// </summary>
        private void CheckSchedule()
        {
            var now = DateTime.Now.TimeOfDay;
            var active = _dbManager.GetSchedules().FirstOrDefault(s => s.IsActive && s.PlaylistId.HasValue && IsInWindow(s, now));
            if (active != null && active.Id != _currentScheduleId)
            {
                _audioPlayer.Play(_dbManager.GetSongs(active.PlaylistId).Select(song => song.FilePath));
                _currentScheduleId = active.Id;
            }
            else if (active == null && _currentScheduleId != -1)
            {
                _audioPlayer.Stop();
                _currentScheduleId = -1;
            }
        }

        private static bool IsInWindow(Schedule schedule, TimeSpan now)
        {
            if (!TimeSpan.TryParseExact(schedule.StartTime, @"hh\:mm", CultureInfo.InvariantCulture, out var start)
                || !TimeSpan.TryParseExact(schedule.EndTime, @"hh\:mm", CultureInfo.InvariantCulture, out var end))
                return false;
            return start <= end ? now >= start && now < end : now >= start || now < end;
        }

        public void Dispose()
        {
            _timer?.Stop();
            _timer?.Dispose();
        }
    }
}
