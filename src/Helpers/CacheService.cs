using System.Collections.Generic;
using GaltaTia.DataModels;

namespace GaltaTia.Helpers
{
    /// <summary>
    /// The warehouse-location changes not yet sent to the server, kept in memory until
    /// "Communiceren" sends them.
    /// </summary>
    public static class CacheService
    {
        public static List<StockLocation> ToUpdateStockLocations = new List<StockLocation>();
        public static List<StockLocation> ToDeleteStockLocations = new List<StockLocation>();
    }
}
