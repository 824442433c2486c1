namespace TorveLin.Models
{
    /// <summary>
    /// One row of the Schedules table: a playlist that plays between two "HH:mm" times.
    /// </summary>
    public class Schedule
    {
        public int Id { get; set; }
        public string StartTime { get; set; } = "";
        public string EndTime { get; set; } = "";
        public int? PlaylistId { get; set; }
        public bool IsActive { get; set; } = true;
    }
}
