namespace GaltaTia.DataModels
{
    /// <summary>
    /// The figures of an article for one ISO week.
    /// </summary>
    public class ProductKPI
    {
        public int Year { get; set; }
        public int Week { get; set; }
        public string Description { get; set; }
        public string SupplierName { get; set; }
        public decimal AdvicePrice { get; set; }
        public decimal SalesCount { get; set; }
        public decimal StockCount { get; set; }
        public decimal TurnOverInclVAT { get; set; }
    }
}
