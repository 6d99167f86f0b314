using SQLite;

namespace GaltaTia.DataModels
{
    /// <summary>
    /// The signed-in user, kept locally. DatabaseService keeps at most one row.
    /// </summary>
    public class User
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public string APIUsername { get; set; }
        public string DefaultShop { get; set; }
        public string Username { get; set; }
        public string ScanPageEdited { get; set; }
        public string LastUpdated { get; set; }
    }
}
