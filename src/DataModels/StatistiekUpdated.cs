using System;
using SQLite;

namespace GaltaTia.DataModels
{
    /// <summary>
    /// When the statistics of a date and grouping ("Day"/"Hour") were last fetched.
    /// </summary>
    public class StatistiekUpdated
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string Date { get; set; }
        public string GroupBy { get; set; }
        public DateTime LastUpdated { get; set; }
    }
}
