using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using GaltaTia.DataModels;
using Newtonsoft.Json;

namespace GaltaTia.Services
{
    /// <summary>
    /// The retail server, over HTTP with JSON. Calls that name no shop or user take them from the
    /// stored user (DefaultShop, APIUsername). The Send calls and the guarded lookups throw when the
    /// server refuses or cannot be reached; the lookups whose callers do not guard them answer null
    /// or an empty list instead.
    /// </summary>
    public class DallatoApiService
    {
        /// <summary>
        /// The server's address: the setting GALTATIA_API_URL, by default the retail stand-in on
        /// this machine.
        /// </summary>
        public static string BaseAddress = Environment.GetEnvironmentVariable("GALTATIA_API_URL") ?? "http://127.0.0.1:5080/";

        static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        static string Shop => App.Current.databaseService.GetUser()?.DefaultShop;

        static string Escape(string value) => Uri.EscapeDataString(value ?? "");

        /// <summary>Sends a request; null when the server does not know it (404), else the answer.</summary>
        static async Task<T> SendAsync<T>(HttpMethod method, string path, object body = null)
        {
            using (var request = new HttpRequestMessage(method, new Uri(new Uri(BaseAddress), path)))
            {
                if (body != null)
                {
                    request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                }
                using (var response = await client.SendAsync(request).ConfigureAwait(false))
                {
                    string text = response.Content == null ? null : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        return default(T);
                    }
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new HttpRequestException(string.IsNullOrEmpty(text) ? response.ReasonPhrase : text);
                    }
                    return string.IsNullOrEmpty(text) ? default(T) : JsonConvert.DeserializeObject<T>(text);
                }
            }
        }

        static Task<T> GetAsync<T>(string path) => SendAsync<T>(HttpMethod.Get, path);

        static Task<T> GetOrDefaultAsync<T>(string path, T fallback) => SendOrDefaultAsync(HttpMethod.Get, path, null, fallback);

        /// <summary>A call whose caller does not guard it: any failure gives the fallback.</summary>
        static async Task<T> SendOrDefaultAsync<T>(HttpMethod method, string path, object body, T fallback)
        {
            try
            {
                return await SendAsync<T>(method, path, body).ConfigureAwait(false) ?? fallback;
            }
            catch (Exception)
            {
                return fallback;
            }
        }

        public Task<string> GetAppVersion()
        {
            return GetOrDefaultAsync<string>("api/appversion", null);
        }

        public Task<APIUser> AuthenticateWithApi(string userIdentifier)
        {
            return GetAsync<APIUser>($"api/users/{Escape(userIdentifier)}");
        }

        public async Task<List<Shop>> GetUserDefinition(string apiUsername)
        {
            return await GetAsync<List<Shop>>($"api/users/{Escape(apiUsername)}/shops").ConfigureAwait(false) ?? new List<Shop>();
        }

        public async Task<List<ProductKPI>> GetKPIArticle(string eancode, string weekFilter)
        {
            var kpis = await GetAsync<List<ProductKPI>>($"api/kpi/{Escape(eancode)}?shop={Escape(Shop)}&filter={Escape(weekFilter)}").ConfigureAwait(false);
            if (kpis == null)
            {
                throw new Exception("Onbekend artikel");
            }
            return kpis;
        }

        public Task<List<Location>> GetAllLocations(string branchCode)
        {
            return GetOrDefaultAsync($"api/locations?shop={Escape(branchCode)}", new List<Location>());
        }

        public async Task<List<StockLocation>> GetStockLocations(string eancode, string branchCode)
        {
            return await GetAsync<List<StockLocation>>($"api/stocklocations/{Escape(eancode)}?shop={Escape(branchCode)}").ConfigureAwait(false) ?? new List<StockLocation>();
        }

        /// <summary>
        /// The product database's answer for an EAN, or null. The second argument is passed as
        /// the callers give it ("") and does not narrow the lookup.
        /// </summary>
        public Task<ProductResponseModel> GetHiddenApiProductResponseModelAsync(string eancode, string filter)
        {
            if (string.IsNullOrEmpty(eancode))
            {
                return Task.FromResult<ProductResponseModel>(null);
            }
            return GetOrDefaultAsync<ProductResponseModel>($"api/products/{Escape(eancode)}", null);
        }

        /// <summary>
        /// Adds the stock location (RowId 0) or changes it; the stored location, or null when the
        /// server did not take it. The flag (true from the page, false from the offline sync)
        /// changes nothing in the request.
        /// </summary>
        public Task<StockLocation> AddOrUpdateStockLocations(StockLocation stockLocation, bool fromPage)
        {
            return SendAsync<StockLocation>(HttpMethod.Post, "api/stocklocations", stockLocation);
        }

        public async Task<bool> RemoveStockLocations(StockLocation stockLocation, bool fromPage)
        {
            return await SendAsync<bool?>(HttpMethod.Delete, $"api/stocklocations/{stockLocation.RowId}").ConfigureAwait(false) ?? false;
        }

        public Task<Product> GetStockByEAN(string eancode)
        {
            return GetOrDefaultAsync<Product>($"api/stock/{Escape(eancode)}?shop={Escape(Shop)}", null);
        }

        public Task<ProductStatus> GetProductStatusByEAN(string eancode)
        {
            return GetAsync<ProductStatus>($"api/status/{Escape(eancode)}");
        }

        public Task<Replacement> GetReplacementByEancode(string eancode)
        {
            return GetOrDefaultAsync<Replacement>($"api/replacement/{Escape(eancode)}", null);
        }

        /// <summary>
        /// Whether the article is past its expiry (no longer deliverable). Synchronous: it waits
        /// on a pool thread, so it does not block on the UI thread's context.
        /// </summary>
        public bool GetProduct(string eancode)
        {
            return Task.Run(() => GetOrDefaultAsync($"api/expired/{Escape(eancode)}", false)).GetAwaiter().GetResult();
        }

        public Task SendStockCorrection(List<Product> products)
        {
            return SendAsync<object>(HttpMethod.Post, "api/stockcorrections", products);
        }

        /// <summary>Synchronous, like GetProduct.</summary>
        public bool CheckIfInventarisationExistsAndIsActive(string code)
        {
            return Task.Run(() => GetAsync<bool?>($"api/inventarisations/{Escape(code)}")).GetAwaiter().GetResult() ?? false;
        }

        public async Task<List<Supplier>> GetSupplier(string filter)
        {
            return await GetAsync<List<Supplier>>($"api/suppliers?filter={Escape(filter)}").ConfigureAwait(false) ?? new List<Supplier>();
        }

        public Task SendOrderAdviceArticle(List<Product> products)
        {
            return SendAsync<object>(HttpMethod.Post, $"api/orderadvice?shop={Escape(Shop)}", products);
        }

        public Task SendOrderDeliveryArticle(List<Product> products, string supplierIdentifier)
        {
            return SendAsync<object>(HttpMethod.Post, $"api/orderdelivery?shop={Escape(Shop)}&supplier={Escape(supplierIdentifier)}", products);
        }

        public async Task<Order> GetOrderControlArticles(string orderNumber)
        {
            var order = await GetAsync<Order>($"api/ordercontrol/{Escape(orderNumber)}?shop={Escape(Shop)}").ConfigureAwait(false);
            if (order == null)
            {
                throw new Exception($"Order {orderNumber} is niet gevonden.");
            }
            return order;
        }

        public Task SendOrderControlArticles(Order order, bool complete)
        {
            return SendAsync<object>(HttpMethod.Post, $"api/ordercontrol?shop={Escape(Shop)}&complete={complete}", order);
        }

        public Task SendArticleLinesToInvenratisation(string code, List<ScannerData> lines)
        {
            return SendAsync<object>(HttpMethod.Post, $"api/inventarisations/{Escape(code)}/lines", lines);
        }

        public Task<APIAdvice> GetOrderAdviceArticle(string eancode)
        {
            return GetOrDefaultAsync<APIAdvice>($"api/advice/{Escape(eancode)}?shop={Escape(Shop)}", null);
        }

        /// <summary>The shop's orders in the status; withLines adds their lines.</summary>
        public async Task<List<CustomerOrder>> GetCustomersOrder(string shopCode, string status, bool withLines)
        {
            return await GetAsync<List<CustomerOrder>>($"api/customerorders?shop={Escape(shopCode)}&status={Escape(status)}&lines={withLines}").ConfigureAwait(false) ?? new List<CustomerOrder>();
        }

        /// <summary>The given orders in the status, each with only its lines at the location.</summary>
        public Task<List<CustomerOrder>> GetCustomersOrder(IEnumerable<string> orderIds, string shopCode, string status, string location, bool withLines)
        {
            string ids = string.Join(",", orderIds.Select(Escape));
            return GetOrDefaultAsync($"api/customerorders?shop={Escape(shopCode)}&status={Escape(status)}&lines={withLines}&ids={ids}&location={Escape(location)}", new List<CustomerOrder>());
        }

        /// <summary>
        /// Stores the picked quantities; the lines the server updated, empty when it took none or
        /// could not be reached. The flag changes nothing in the request.
        /// </summary>
        public Task<List<OrderLine>> UpdateCustomerOrderLine(List<OrderLine> lines, string shopCode, bool fromPage)
        {
            return SendOrDefaultAsync(HttpMethod.Post, $"api/customerorderlines?shop={Escape(shopCode)}", lines, new List<OrderLine>());
        }

        /// <summary>Location → status of the orders' lines ("Pickbaar", "locked" or "Geraapt").</summary>
        public Task<Dictionary<string, string>> GetAllOrderLocations(string shopCode, List<string> orderIds)
        {
            return SendOrDefaultAsync(HttpMethod.Post, $"api/orderlocations?shop={Escape(shopCode)}", orderIds, new Dictionary<string, string>());
        }

        public Task LockLocation(string shopCode, string location, List<string> orderIds)
        {
            return SendAsync<object>(HttpMethod.Post, $"api/orderlocations/lock?shop={Escape(shopCode)}&location={Escape(location)}", orderIds);
        }

        public Task UnlockLocation(string shopCode, string location, List<string> orderIds)
        {
            return SendAsync<object>(HttpMethod.Post, $"api/orderlocations/unlock?shop={Escape(shopCode)}&location={Escape(location)}", orderIds);
        }

        /// <summary>The figures of the user's shops from one date to another, per "Day" or "Hour".</summary>
        public async Task<List<StatistiekShop>> GetStatistiek(string from, string to, string groupBy)
        {
            string user = App.Current.databaseService.GetUser()?.APIUsername;
            return await GetAsync<List<StatistiekShop>>($"api/statistiek?user={Escape(user)}&from={Escape(from)}&to={Escape(to)}&groupBy={Escape(groupBy)}").ConfigureAwait(false) ?? new List<StatistiekShop>();
        }
    }
}
