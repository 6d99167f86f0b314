using Newtonsoft.Json;
using SQLite;

namespace GaltaTia.DataModels
{
    /// <summary>
    /// A line of a customer order; queued locally (tagged with its shop) when picking is saved offline.
    /// </summary>
    public class OrderLine
    {
        [PrimaryKey, AutoIncrement, JsonIgnore]
        public int LocalId { get; set; }
        public int RowId { get; set; }
        public string Eancode { get; set; }
        public string ProductDescription { get; set; }
        public double QuantityOrdered { get; set; }
        public double QuantityDelivered { get; set; }
        public string ShopCode { get; set; }
    }
}
