// Stand-in for the retail server that the app's DallatoApiService calls: its data, held in memory
// and loaded from seed.json beside it. Dates in the seed are days before today, so the answers
// stay current. Every answer is computed from this state, and every change is kept in it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace GaltaTia.RetailApi
{
    public class SeedUser { public string Identifier { get; set; } public string Name { get; set; } public List<string> Roles { get; set; } = new(); public List<string> Shops { get; set; } = new(); }
    public class ShopInfo { public string ShopCode { get; set; } public string Description { get; set; } }
    public class SupplierInfo { public string Identifier { get; set; } public string Name { get; set; } }
    public class StockInfo { public decimal Quantity { get; set; } public decimal? Minimum { get; set; } public decimal? Maximum { get; set; } public decimal Ordered { get; set; } public bool StockProduct { get; set; } }

    public class Article
    {
        public string Eancode { get; set; }
        public string Identifier { get; set; }
        public string Description { get; set; }
        public string Supplier { get; set; }
        public decimal AdvicePrice { get; set; }
        public string Status { get; set; }
        public string Replacement { get; set; }
        /// <summary>Days from today to the article's expiry; negative: expired.</summary>
        public int? ExpiresInDays { get; set; }
        public Dictionary<string, StockInfo> Stock { get; set; } = new();
    }

    public class Sale { public string Eancode { get; set; } public string Shop { get; set; } public int DaysAgo { get; set; } public int Hour { get; set; } public decimal Quantity { get; set; } public decimal Price { get; set; } public string Receipt { get; set; } }
    public class StockLocationInfo { public int RowId { get; set; } public string Article { get; set; } public string Shop { get; set; } public string Location { get; set; } public bool Primary { get; set; } }
    public class CustomerOrderLineInfo { public int RowId { get; set; } public string Eancode { get; set; } public string Description { get; set; } public double Ordered { get; set; } public double Delivered { get; set; } public string Location { get; set; } }
    public class CustomerOrderInfo { public string Identifier { get; set; } public int InternalOrderNr { get; set; } public string CustomerName { get; set; } public string Shop { get; set; } public string Status { get; set; } public List<CustomerOrderLineInfo> Lines { get; set; } = new(); }
    public class PurchaseOrderLine { public string Eancode { get; set; } public decimal Ordered { get; set; } public decimal Delivered { get; set; } }
    public class PurchaseOrder { public string OrderNumber { get; set; } public string Shop { get; set; } public string Supplier { get; set; } public string Status { get; set; } public int DaysAgo { get; set; } public List<PurchaseOrderLine> Lines { get; set; } = new(); }
    public class Inventarisation { public string Code { get; set; } public bool Active { get; set; } public List<JsonElement> Lines { get; set; } = new(); }

    /// <summary>A change the server keeps: a stock correction, label request, order advice or delivery.</summary>
    public record Request(string Kind, string Shop, string Eancode, decimal Quantity, string Detail);

    public class RetailState
    {
        public string AppVersion { get; set; }
        public List<SeedUser> Users { get; set; } = new();
        public List<ShopInfo> Shops { get; set; } = new();
        public List<SupplierInfo> Suppliers { get; set; } = new();
        public List<Article> Articles { get; set; } = new();
        public List<Sale> Sales { get; set; } = new();
        public Dictionary<string, List<string>> Locations { get; set; } = new();
        public List<StockLocationInfo> StockLocations { get; set; } = new();
        public List<CustomerOrderInfo> CustomerOrders { get; set; } = new();
        public List<PurchaseOrder> PurchaseOrders { get; set; } = new();
        public List<Inventarisation> Inventarisations { get; set; } = new();

        /// <summary>Locked picking locations, as "shop/location".</summary>
        public HashSet<string> Locks { get; } = new();
        public List<Request> Requests { get; } = new();

        public static RetailState Load(string path) =>
            JsonSerializer.Deserialize<RetailState>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

        public Article Article(string eancode) => Articles.FirstOrDefault(a => a.Eancode == eancode);

        public StockInfo Stock(Article article, string shop)
        {
            if (!article.Stock.TryGetValue(shop ?? "", out var stock))
            {
                stock = new StockInfo();
                article.Stock[shop ?? ""] = stock;
            }
            return stock;
        }

        public string ShopName(string shop) => Shops.FirstOrDefault(s => s.ShopCode == shop)?.Description;

        public static int IsoWeek(DateTime date) => ISOWeek.GetWeekOfYear(date);

        /// <summary>
        /// The article's figures per ISO week in the shop: articles sold, stock at the week's end
        /// (today's stock plus what was sold since) and turnover incl. VAT. The filter picks the
        /// weeks: Afgelopen6WKHJ the 6 weeks before this one, Volgende6WKVJ the 6 weeks after this
        /// date last year, Volgende4WKVJAfgelopen4WKHJ 4 of each.
        /// </summary>
        public List<object> Kpis(Article article, string shop, string filter)
        {
            DateTime today = DateTime.Today;
            IEnumerable<DateTime> weeks = filter switch
            {
                "Afgelopen6WKHJ" => Enumerable.Range(1, 6).Select(i => today.AddDays(-7 * i)),
                "Volgende6WKVJ" => Enumerable.Range(1, 6).Select(i => today.AddYears(-1).AddDays(7 * i)),
                "Volgende4WKVJAfgelopen4WKHJ" => Enumerable.Range(1, 4).Select(i => today.AddDays(-7 * i))
                    .Concat(Enumerable.Range(1, 4).Select(i => today.AddYears(-1).AddDays(7 * i))),
                _ => Enumerable.Empty<DateTime>()
            };
            var sales = Sales.Where(s => s.Eancode == article.Eancode && s.Shop == shop).ToList();
            decimal stockNow = Stock(article, shop).Quantity;
            string supplier = Suppliers.FirstOrDefault(s => s.Identifier == article.Supplier)?.Name;

            return weeks.OrderBy(d => d).Select(day =>
            {
                DateTime monday = day.AddDays(-(((int)day.DayOfWeek + 6) % 7));
                DateTime nextMonday = monday.AddDays(7);
                var inWeek = sales.Where(s => today.AddDays(-s.DaysAgo) >= monday && today.AddDays(-s.DaysAgo) < nextMonday).ToList();
                decimal soldSince = sales.Where(s => today.AddDays(-s.DaysAgo) >= nextMonday).Sum(s => s.Quantity);
                return (object)new
                {
                    Year = ISOWeek.GetYear(day),
                    Week = IsoWeek(day),
                    Description = article.Description,
                    SupplierName = supplier,
                    AdvicePrice = article.AdvicePrice,
                    SalesCount = inWeek.Sum(s => s.Quantity),
                    StockCount = stockNow + soldSince,
                    TurnOverInclVAT = inWeek.Sum(s => s.Quantity * s.Price)
                };
            }).ToList();
        }

        /// <summary>
        /// The figures of the user's shops from one date to another, per day or per hour:
        /// turnover incl. VAT, transactions (receipts), articles sold, average receipt and average
        /// article price.
        /// </summary>
        public List<object> Statistics(SeedUser user, DateTime from, DateTime to, string groupBy)
        {
            DateTime today = DateTime.Today;
            var rows = new List<object>();
            foreach (string shop in user.Shops)
            {
                var sales = Sales.Where(s => s.Shop == shop)
                    .Select(s => (sale: s, date: today.AddDays(-s.DaysAgo)))
                    .Where(s => s.date >= from.Date && s.date <= to.Date);
                var groups = groupBy == "Hour"
                    ? sales.GroupBy(s => (s.date, hour: s.sale.Hour))
                    : sales.GroupBy(s => (s.date, hour: 0));
                foreach (var group in groups.OrderBy(g => g.Key))
                {
                    decimal turnover = group.Sum(s => s.sale.Quantity * s.sale.Price);
                    decimal count = group.Sum(s => s.sale.Quantity);
                    int transactions = group.Select(s => s.sale.Receipt).Distinct().Count();
                    rows.Add(new
                    {
                        Branch = ShopName(shop),
                        Year = group.Key.date.Year,
                        Month = group.Key.date.Month,
                        Day = group.Key.date.Day,
                        Hour = group.Key.hour,
                        GroupedBy = groupBy,
                        TurnoverInclVAT = turnover,
                        TransactionCount = (decimal)transactions,
                        SalesCount = count,
                        AverageReceiptAmount = Math.Round(turnover / transactions, 2),
                        AverageProductPrice = count == 0 ? 0 : Math.Round(turnover / count, 2)
                    });
                }
            }
            return rows;
        }

        /// <summary>The status of each location of the orders' lines: locked, Pickbaar or Geraapt.</summary>
        public Dictionary<string, string> OrderLocations(string shop, IEnumerable<string> orderIds)
        {
            return CustomerOrders.Where(o => o.Shop == shop && orderIds.Contains(o.Identifier))
                .SelectMany(o => o.Lines)
                .GroupBy(l => l.Location)
                .ToDictionary(g => g.Key, g => Locks.Contains(shop + "/" + g.Key) ? "locked"
                    : g.Any(l => l.Delivered < l.Ordered) ? "Pickbaar" : "Geraapt");
        }

        public object CustomerOrder(CustomerOrderInfo order, bool withLines, string location) => new
        {
            order.Identifier,
            order.InternalOrderNr,
            order.CustomerName,
            TotalQuantityOrdered = order.Lines.Sum(l => l.Ordered),
            OrderLines = withLines
                ? order.Lines.Where(l => location == null || l.Location == location)
                    .Select(l => new { l.RowId, l.Eancode, ProductDescription = l.Description, QuantityOrdered = l.Ordered, QuantityDelivered = l.Delivered }).ToList()
                : null
        };
    }
}
