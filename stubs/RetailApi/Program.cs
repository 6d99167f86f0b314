// Stand-in for the retail server that the app's DallatoApiService calls: an ASP.NET Core minimal
// API on 127.0.0.1 over the in-memory RetailState. Start: dotnet run --project stubs/RetailApi
// [-- --urls http://127.0.0.1:PORT] (default port 5080, the app's default address).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GaltaTia.RetailApi
{
    public class ProductDto
    {
        public string Eancode { get; set; }
        public decimal NewStockQuantity { get; set; }
        public decimal? Minimum { get; set; }
        public decimal? Maximum { get; set; }
        public bool StockProduct { get; set; }
        public string Employee { get; set; }
        public string BranchIdentifier { get; set; }
        public string Reason { get; set; }
        public bool Etiket { get; set; }
        public int EtiketQuantity { get; set; }
    }

    public class LocationDto { public string Code { get; set; } }
    public class StockLocationDto { public int RowId { get; set; } public string BranchIdentifier { get; set; } public string BranchName { get; set; } public LocationDto Location { get; set; } public string LocationCode { get; set; } public bool Primary { get; set; } public string ProductIdentifier { get; set; } }
    public class OrderLineDto { public string Eancode { get; set; } public string Ordered { get; set; } public string Delivered { get; set; } }
    public class OrderDto { public string OrderNumber { get; set; } public List<OrderLineDto> Lines { get; set; } = new(); }
    public class CustomerOrderLineDto { public int RowId { get; set; } public string Eancode { get; set; } public string ProductDescription { get; set; } public double QuantityOrdered { get; set; } public double QuantityDelivered { get; set; } }

    public static class RetailServer
    {
        public static WebApplication Build(string url, string seedPath = null)
        {
            var state = RetailState.Load(seedPath ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.UseUrls(url);
            builder.Services.AddSingleton(state);
            builder.Services.Configure<JsonOptions>(o => o.SerializerOptions.PropertyNamingPolicy = null);
            var app = builder.Build();
            Map(app, state);
            return app;
        }

        public static void Main(string[] args)
        {
            string url = args.SkipWhile(a => a != "--urls").Skip(1).FirstOrDefault()
                ?? Environment.GetEnvironmentVariable("GALTATIA_RETAIL_URL") ?? "http://127.0.0.1:5080";
            Build(url).Run();
        }

        static IResult Bad(string message) => Results.Text(message, statusCode: 400);

        static void Map(WebApplication app, RetailState state)
        {
            // Requests change shared state: one at a time.
            var gate = new System.Threading.SemaphoreSlim(1, 1);
            app.Use(async (context, next) =>
            {
                await gate.WaitAsync();
                try { await next(context); }
                finally { gate.Release(); }
            });

            app.MapGet("/api/appversion", () => Results.Json(state.AppVersion));

            app.MapGet("/api/users/{identifier}", (string identifier) =>
            {
                var user = state.Users.FirstOrDefault(u => string.Equals(u.Identifier, identifier, StringComparison.OrdinalIgnoreCase));
                return user == null ? Results.NotFound() : Results.Json(new { user.Name, user.Roles });
            });

            app.MapGet("/api/users/{name}/shops", (string name) =>
            {
                var user = state.Users.FirstOrDefault(u => u.Name == name);
                return user == null ? Results.NotFound() : Results.Json(state.Shops.Where(s => user.Shops.Contains(s.ShopCode)).ToList());
            });

            app.MapGet("/api/kpi/{ean}", (string ean, string shop, string filter) =>
            {
                var article = state.Article(ean);
                return article == null ? Results.NotFound() : Results.Json(state.Kpis(article, shop, filter));
            });

            app.MapGet("/api/locations", (string shop) =>
                Results.Json(state.Locations.Where(l => string.IsNullOrEmpty(shop) || l.Key == shop)
                    .SelectMany(l => l.Value).Distinct().Select(code => new { Code = code }).ToList()));

            app.MapGet("/api/stocklocations/{ean}", (string ean, string shop) =>
            {
                var article = state.Article(ean);
                if (article == null) return Results.NotFound();
                return Results.Json(state.StockLocations
                    .Where(s => s.Article == article.Identifier && (string.IsNullOrEmpty(shop) || s.Shop == shop))
                    .Select(s => StockLocationAnswer(state, s)).ToList());
            });

            app.MapGet("/api/products/{ean}", (string ean) =>
            {
                var article = state.Article(ean);
                return article == null ? Results.NotFound() : Results.Json(new { article.Identifier });
            });

            app.MapPost("/api/stocklocations", (StockLocationDto dto) =>
            {
                string code = dto.Location?.Code;
                if (code == null || !state.Locations.TryGetValue(dto.BranchIdentifier ?? "", out var codes) || !codes.Contains(code))
                    return Bad("Onbekende locatie");
                if (!state.Articles.Any(a => a.Identifier == dto.ProductIdentifier))
                    return Bad("Onbekend artikel");
                var stored = state.StockLocations.FirstOrDefault(s => s.RowId == dto.RowId && dto.RowId != 0);
                if (stored == null)
                {
                    if (dto.RowId != 0) return Results.NotFound();
                    stored = new StockLocationInfo { RowId = state.StockLocations.Select(s => s.RowId).DefaultIfEmpty().Max() + 1, Article = dto.ProductIdentifier };
                    state.StockLocations.Add(stored);
                }
                stored.Shop = dto.BranchIdentifier;
                stored.Location = code;
                stored.Primary = dto.Primary;
                return Results.Json(StockLocationAnswer(state, stored));
            });

            app.MapDelete("/api/stocklocations/{rowId:int}", (int rowId) =>
                state.StockLocations.RemoveAll(s => s.RowId == rowId) > 0 ? Results.Json(true) : Results.NotFound());

            app.MapGet("/api/stock/{ean}", (string ean, string shop) =>
            {
                var article = state.Article(ean);
                if (article == null) return Results.NotFound();
                var stock = state.Stock(article, shop);
                return Results.Json(new
                {
                    article.Eancode,
                    ArtikelIdentifier = article.Identifier,
                    NewStockQuantity = stock.Quantity,
                    stock.Minimum,
                    stock.Maximum,
                    stock.StockProduct,
                    stock.Ordered,
                    BranchIdentifier = shop
                });
            });

            app.MapGet("/api/status/{ean}", (string ean) =>
            {
                var article = state.Article(ean);
                return article == null ? Results.NotFound() : Results.Json(new { article.Status });
            });

            app.MapGet("/api/replacement/{ean}", (string ean) =>
            {
                var article = state.Article(ean);
                return article?.Replacement == null ? Results.NotFound() : Results.Json(new { ReplacementEancode = article.Replacement });
            });

            app.MapGet("/api/expired/{ean}", (string ean) =>
                Results.Json(state.Article(ean)?.ExpiresInDays is int days && days < 0));

            app.MapPost("/api/stockcorrections", (List<ProductDto> products) =>
            {
                var unknown = products.FirstOrDefault(p => state.Article(p.Eancode) == null || string.IsNullOrEmpty(p.BranchIdentifier));
                if (unknown != null) return Bad($"Onbekend artikel of winkel: {unknown.Eancode}");
                foreach (var p in products)
                {
                    var stock = state.Stock(state.Article(p.Eancode), p.BranchIdentifier);
                    if (p.Etiket)
                    {
                        state.Requests.Add(new Request("Etiket", p.BranchIdentifier, p.Eancode, Math.Max(p.EtiketQuantity, 1), p.Employee));
                        continue;
                    }
                    stock.Quantity = p.NewStockQuantity;
                    if (p.Minimum != null) stock.Minimum = p.Minimum;
                    if (p.Maximum != null) stock.Maximum = p.Maximum;
                    if (p.Minimum != null || p.Maximum != null) stock.StockProduct = p.StockProduct;
                    state.Requests.Add(new Request("Voorraadcorrectie", p.BranchIdentifier, p.Eancode, p.NewStockQuantity, p.Reason));
                }
                return Results.Ok();
            });

            app.MapGet("/api/inventarisations/{code}", (string code) =>
                Results.Json(state.Inventarisations.Any(i => i.Code == code && i.Active)));

            app.MapPost("/api/inventarisations/{code}/lines", (string code, List<JsonElement> lines) =>
            {
                var count = state.Inventarisations.FirstOrDefault(i => i.Code == code && i.Active);
                if (count == null) return Bad("Inventarisatie is niet actief");
                count.Lines.AddRange(lines);
                return Results.Ok();
            });

            app.MapGet("/api/suppliers", (string filter) =>
                Results.Json(state.Suppliers.Where(s => string.IsNullOrEmpty(filter) || s.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList()));

            app.MapPost("/api/orderadvice", (string shop, List<ProductDto> products) =>
            {
                if (products.Any(p => state.Article(p.Eancode) == null)) return Bad("Onbekend artikel");
                foreach (var p in products)
                {
                    state.Stock(state.Article(p.Eancode), shop).Ordered += p.NewStockQuantity;
                    state.Requests.Add(new Request("Bestelling", shop, p.Eancode, p.NewStockQuantity, null));
                }
                return Results.Ok();
            });

            app.MapPost("/api/orderdelivery", (string shop, string supplier, List<ProductDto> products) =>
            {
                if (products.Any(p => state.Article(p.Eancode) == null)) return Bad("Onbekend artikel");
                foreach (var p in products)
                {
                    state.Stock(state.Article(p.Eancode), shop).Quantity += p.NewStockQuantity;
                    state.Requests.Add(new Request("Inkoop", shop, p.Eancode, p.NewStockQuantity, supplier));
                }
                return Results.Ok();
            });

            app.MapGet("/api/ordercontrol/{number}", (string number, string shop) =>
            {
                var order = state.PurchaseOrders.FirstOrDefault(o => o.OrderNumber == number && o.Shop == shop);
                if (order == null) return Results.NotFound();
                return Results.Json(new
                {
                    order.OrderNumber,
                    Lines = order.Lines.Select(l => new
                    {
                        l.Eancode,
                        Ordered = l.Ordered.ToString("0.0", CultureInfo.InvariantCulture),
                        Delivered = l.Delivered.ToString("0.0", CultureInfo.InvariantCulture)
                    }),
                    Supplier = state.Suppliers.FirstOrDefault(s => s.Identifier == order.Supplier)?.Name,
                    order.Status,
                    Date = DateTime.Today.AddDays(-order.DaysAgo)
                });
            });

            app.MapPost("/api/ordercontrol", (string shop, bool complete, OrderDto dto) =>
            {
                var order = state.PurchaseOrders.FirstOrDefault(o => o.OrderNumber == dto.OrderNumber && o.Shop == shop);
                if (order == null) return Results.NotFound();
                foreach (var line in dto.Lines)
                {
                    var article = state.Article(line.Eancode);
                    if (article == null) return Bad($"Onbekend artikel: {line.Eancode}");
                    decimal delivered = decimal.Parse(line.Delivered, CultureInfo.InvariantCulture);
                    var stored = order.Lines.FirstOrDefault(l => l.Eancode == line.Eancode);
                    if (stored == null) order.Lines.Add(stored = new PurchaseOrderLine { Eancode = line.Eancode });
                    state.Stock(article, shop).Quantity += delivered - stored.Delivered;
                    stored.Delivered = delivered;
                }
                order.Status = complete ? "Verwerkt" : "Gedeeltelijk verwerkt";
                return Results.Ok();
            });

            app.MapGet("/api/advice/{ean}", (string ean, string shop) =>
            {
                var article = state.Article(ean);
                return article == null ? Results.NotFound() : Results.Json(new { article.Eancode });
            });

            app.MapGet("/api/customerorders", (string shop, string status, bool lines, string ids, string location) =>
            {
                var wanted = string.IsNullOrEmpty(ids) ? null : ids.Split(',');
                return Results.Json(state.CustomerOrders
                    .Where(o => o.Shop == shop && o.Status == status && (wanted == null || wanted.Contains(o.Identifier)))
                    .Where(o => location == null || o.Lines.Any(l => l.Location == location))
                    .Select(o => state.CustomerOrder(o, lines, location)).ToList());
            });

            app.MapPost("/api/customerorderlines", (string shop, List<CustomerOrderLineDto> lines) =>
            {
                var updated = new List<CustomerOrderLineDto>();
                foreach (var line in lines)
                {
                    var order = state.CustomerOrders.FirstOrDefault(o => o.Shop == shop && o.Lines.Any(l => l.RowId == line.RowId));
                    if (order == null) continue;
                    order.Lines.First(l => l.RowId == line.RowId).Delivered = line.QuantityDelivered;
                    if (order.Lines.All(l => l.Delivered >= l.Ordered)) order.Status = "Geraapt";
                    updated.Add(line);
                }
                return Results.Json(updated);
            });

            app.MapPost("/api/orderlocations", (string shop, List<string> ids) => Results.Json(state.OrderLocations(shop, ids)));

            app.MapPost("/api/orderlocations/lock", (string shop, string location, List<string> ids) =>
                state.Locks.Add(shop + "/" + location) ? Results.Ok() : Bad("Locatie is al gereserveerd"));

            app.MapPost("/api/orderlocations/unlock", (string shop, string location, List<string> ids) =>
            {
                state.Locks.Remove(shop + "/" + location);
                return Results.Ok();
            });

            app.MapGet("/api/statistiek", (string user, DateTime from, DateTime to, string groupBy) =>
            {
                var known = state.Users.FirstOrDefault(u => u.Name == user);
                return known == null ? Results.NotFound() : Results.Json(state.Statistics(known, from, to, groupBy));
            });
        }

        static object StockLocationAnswer(RetailState state, StockLocationInfo s) => new
        {
            s.RowId,
            BranchIdentifier = s.Shop,
            BranchName = state.ShopName(s.Shop),
            Location = new { Code = s.Location },
            LocationCode = s.Location,
            s.Primary,
            ProductIdentifier = s.Article
        };
    }
}
