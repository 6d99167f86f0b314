using SQLite;

namespace GaltaTia.DataModels
{
    /// <summary>
    /// An article with its stock for a shop. Kept locally by the scan pages (keyed on the EAN) and
    /// sent to the server as a stock correction, order advice or delivery.
    /// </summary>
    public class Product
    {
        [PrimaryKey]
        public string Eancode { get; set; }
        public string ArtikelIdentifier { get; set; }
        public decimal NewStockQuantity { get; set; }
        public decimal? Minimum { get; set; }
        public decimal? Maximum { get; set; }
        public bool StockProduct { get; set; }
        public decimal Ordered { get; set; }
        public string Employee { get; set; }
        public string BranchIdentifier { get; set; }
        public string Reason { get; set; }
        public bool Etiket { get; set; }
        public int EtiketQuantity { get; set; }
    }
}
