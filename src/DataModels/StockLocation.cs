using Newtonsoft.Json;
using SQLite;

namespace GaltaTia.DataModels
{
    /// <summary>
    /// Where an article lies in a shop's warehouse. RowId is the server's id; 0 means not saved yet.
    /// </summary>
    public class StockLocation
    {
        [PrimaryKey, AutoIncrement, JsonIgnore]
        public int LocalId { get; set; }
        public int RowId { get; set; }
        public string BranchIdentifier { get; set; }
        public string BranchName { get; set; }
        [Ignore]
        public Location Location { get; set; }
        public string LocationCode { get; set; }
        public bool Primary { get; set; }
        public string ProductIdentifier { get; set; }
        /// <summary>Queued locally as an add or update (true) or as a delete (false).</summary>
        [JsonIgnore]
        public bool ToUpdate { get; set; }
    }
}
