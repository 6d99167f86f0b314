/*
 * Stores the app's local data in generic repositories: one user, that user's roles, products,
 * shops and statistics. It also queues offline changes (order lines, stock location updates and
 * stock location removals) until ShopDataSyncen uploads them. Most methods are thin wrappers over
 * a repository, and the Register methods replace a table's contents wholesale. StatistiekUpdated
 * records note when a date and grouping were last refreshed, and CleanUpStatistiek uses them to
 * drop stale StatistiekShop rows. ShopDataSyncen reads the three queues, sends them per shop
 * through DallatoApiService, deletes the entries the API confirms, and reports the failure count
 * in a toast.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using GaltaTia.Data;
using GaltaTia.DataModels;
using System.Threading.Tasks;
using Plugin.Toast;

namespace GaltaTia.Services
{
    /// <summary>
    /// Each repository is created in the constructor and only read afterwards. The two
    /// StockLocation repositories are told apart only by the ToUpdate flag on their rows.
    /// </summary>
    public class DatabaseService
    {
        GenericRepository<User> UserRepository { get; }
        GenericRepository<Role> RoleRepository { get; }
        GenericRepository<Product> ProductRepository { get; }
        GenericRepository<Shop> ShopRepository { get; }
        GenericRepository<StatistiekUpdated> StatistiekUpdatedRepository { get; }
        GenericRepository<StatistiekShop> StatistiekShopRepository { get; }
        GenericRepository<StockLocation> ToUpdateStockLocations { get; set; }
        GenericRepository<StockLocation> ToDeleteStockLocations { get; set; }
        /// <summary>
        /// Filled by SaveOrderLinesLocally and drained by ShopDataSyncen once the API confirms the
        /// lines, so unconfirmed lines survive to the next sync.
        /// </summary>
        GenericRepository<OrderLine> ToSyncOrderLines { get; }

        public DatabaseService()
        {
            UserRepository = new GenericRepository<User>();
            RoleRepository = new GenericRepository<Role>();
            ProductRepository = new GenericRepository<Product>();
            ShopRepository = new GenericRepository<Shop>();
            StatistiekUpdatedRepository = new GenericRepository<StatistiekUpdated>();
            StatistiekShopRepository = new GenericRepository<StatistiekShop>();
            ToSyncOrderLines = new GenericRepository<OrderLine>();
            ToUpdateStockLocations = new GenericRepository<StockLocation>();
            ToDeleteStockLocations = new GenericRepository<StockLocation>();
        }

        //registration user for local logging
        public void RegisterUser(string APIUsername, string shopcode, string username, string scanpageedited = null)
        {
            // Clearing first keeps at most one user row, which GetUser and UpdateEditedScanPage
            // read with FirstOrDefault.
            UserRepository.DeleteAll();
            User userObject = new User
            {
                APIUsername = APIUsername,
                DefaultShop = shopcode,
                Username = username,
                ScanPageEdited = scanpageedited,
                LastUpdated = DateTime.Now.ToString()
            };
            UserRepository.Insert(userObject);
        }

        /// <summary>
        /// With null roles the table is still cleared and left empty. An empty list has the same
        /// result.
        /// </summary>
        public void RegisterUserRoles(List<string> roles)
        {
            List<Role> tranformedroles = new List<Role>();
            if(roles != null)
            {
                foreach (string role in roles)
                {
                    Role rolemodel = new Role
                    {
                        RoleName = role
                    };
                    tranformedroles.Add(rolemodel);
                }
            }

            RoleRepository.DeleteAll();
            if (roles != null)
            {
                RoleRepository.InsertItems(tranformedroles);
            }
        }

        public User GetUser()
        {
            // Null until RegisterUser has stored a user.
            return UserRepository.GetAll().FirstOrDefault();
        }

        public List<Role> GetUserRoles()
        {
            return RoleRepository.GetAll().ToList();
        }

        public void UpdateDefaultShop(string shopcode)
        {
            // A user must be registered. Otherwise GetUser returns null and the assignment below
            // throws a NullReferenceException.
            User user = GetUser();
            user.DefaultShop = shopcode;
            UserRepository.Update(user);
        }

        public void UpdateEditedScanPage(string page)
        {
            User user = UserRepository.GetAll().FirstOrDefault();
            // Writes only when the value changes, so repeated calls with the same page cause no
            // update. It needs a stored user, just as UpdateDefaultShop does.
            if (user.ScanPageEdited != page)
            {
                user.ScanPageEdited = page;
                UserRepository.Update(user);
            }
        }

        public void UpdateProduct(Product p)
        {
            ProductRepository.Update(p);
        }

        public void AddProduct(Product p)
        {
            ProductRepository.Insert(p);
        }

        public List<Product> GetProducts()
        {
            return ProductRepository.GetAll();
        }

        public void CleanProductTable()
        {
            ProductRepository.DeleteAll();
        }

        public Product GetProductByEancode(string eancode)
        {
            return ProductRepository.GetSingleItem(p => p.Eancode == eancode);
        }

        public void RemoveProductByEancode(string eancode)
        {
            Product found = ProductRepository.GetSingleItem(p => p.Eancode == eancode);
            // An unknown code is a no-op rather than an error.
            if (found != null) ProductRepository.Delete(found);
        }

        public void RegisterShops(List<Shop> shops)
        {
            // The shop list is replaced as a whole, so shops missing from the new list disappear
            // locally.
            ShopRepository.DeleteAll();
            ShopRepository.InsertItems(shops);
        }

        public List<Shop> GetShops()
        {
            return ShopRepository.GetAll().ToList();
        }

        public StatistiekUpdated GetLastUpdated(string date, string groupby)
        {
            // The record is identified by the exact string pair of Date and GroupBy, so
            // differently formatted dates count as different records.
            return StatistiekUpdatedRepository.
                    GetSingleItem(x => x.Date == date && x.GroupBy == groupby);
        }

        public void AddStatistiekUpdated(StatistiekUpdated s)
        {
            // This is an upsert keyed on (Date, GroupBy). A match only gets its LastUpdated
            // overwritten; its other fields keep their stored values.
            StatistiekUpdated statFound = GetLastUpdated(s.Date, s.GroupBy);
            if (statFound == null)
            {
                StatistiekUpdatedRepository.Insert(s);
            }
            else
            {
                statFound.LastUpdated = s.LastUpdated;
                StatistiekUpdatedRepository.Update(statFound);
            }
        }

        public void CleanUpStatistiek()
        {
            DateTime yesterday = DateTime.Now.AddDays(-1);
            // The cutoff is midnight at the start of yesterday. At 15:00 on any day, it falls 39
            // hours earlier, so records refreshed yesterday or today are kept.
            var cleanupdate = new DateTime(yesterday.Year,
                yesterday.Month, yesterday.Day, 0, 0, 0);
            List<StatistiekUpdated> statistiekenToClean = StatistiekUpdatedRepository.
                    GetList(x => x.LastUpdated < cleanupdate);
            // Dates are collected before the delete so that the matching shop statistics can be
            // removed afterwards. Distinct avoids deleting the same date twice.
            var date = statistiekenToClean.Select(x => x.Date).
                Distinct();
            StatistiekUpdatedRepository.DeleteList(statistiekenToClean);
            foreach (string d in date)
            {
                // Each Date string goes through DateTime.Parse with the current culture and must
                // parse, or the loop throws. Both the hourly and the daily rows for that date are
                // removed.
                DeleteStatistiekenShop(DateTime.Parse(d), "Hour");
                DeleteStatistiekenShop(DateTime.Parse(d), "Day");
            }
        }

        private void DeleteStatistiekenShop(DateTime date, string groupedby)
        {
            List<StatistiekShop> statistiekenToClean = StatistiekShopRepository.GetList(x => x.Date == date &&
                                                                                     x.GroupedBy == groupedby);
            StatistiekShopRepository.DeleteList(statistiekenToClean);
        }

        public void SaveStatistiekenShop(List<StatistiekShop> list)
        {
            foreach (StatistiekShop line in list)
            {
                // Date is built at midnight from Year/Month/Day, so the equality lookups in the
                // Get and Delete methods need callers to pass date-only values.
                line.Date = new DateTime(line.Year, line.Month, line.Day);
                // Every Day line clears its date before the insert. For Hour lists only the first
                // line does, so the list is treated as one day. The deletion uses the first line's
                // GroupedBy for every line.
                if (line.GroupedBy == "Day" || (line.GroupedBy == "Hour" && line.Equals(list.First())))
                {
                    //method to remove
                    DeleteStatistiekenShop(line.Date, list.First().GroupedBy);
                }
            }
            StatistiekShopRepository.InsertItems(list);
        }

        public List<StatistiekShop> GetStatistiekenShopPerDay(DateTime date)
        {
            return StatistiekShopRepository.GetList(x => x.Date == date &&
                                                        x.GroupedBy == "Day");
        }

        public List<StatistiekShop> GetStatistiekenFromShopPerWeek(DateTime date, string branch)
        {
            // The range covers seven days, both ends inclusive. For day 10 that is days 4 through
            // 10.
            DateTime datebeginofweek = date.AddDays(-6);
            return StatistiekShopRepository.GetList(x => x.Date <= date &&
                                                         x.Date >= datebeginofweek &&
                                                         x.GroupedBy == "Day" &&
                                                         x.Branch == branch);
        }

        public List<StatistiekShop> GetStatistiekenFromShopPerHour(DateTime date, string branch)
        {
            return StatistiekShopRepository.GetList(x => x.Date == date &&
                                                        x.GroupedBy == "Hour" &&
                                                        x.Branch == branch);
        }

        public void SaveOrderLinesLocally(string shopCode, List<OrderLine> orderLines)
        {
            foreach(OrderLine line in orderLines)
            {
                // The shop code is stamped on each line because ShopDataSyncen groups the queue by
                // it when sending.
                line.ShopCode = shopCode;
                ToSyncOrderLines.Insert(line);
            }
        }

        public void SaveStockLocationsLocally(StockLocation stock, bool toUpdate)
        {
            // Location must be set on the incoming stock. Only its code is copied, and the sync
            // rebuilds Location from that code.
            stock.LocationCode = stock.Location.Code;
            // Both queues share one table; this keeps them apart.
            stock.ToUpdate = toUpdate;
            if(toUpdate)
            {
                ToUpdateStockLocations.Insert(stock);
            }
            else
            {
                ToDeleteStockLocations.Insert(stock);
            }
        }

        public async Task ShopDataSyncen()
        {
            List<OrderLine> toSyncOrderLines = ToSyncOrderLines.GetAll();
            // The two repositories read one table, so the ToUpdate filter is what splits removals
            // from updates.
            List<StockLocation> toDeletStocklocations = ToDeleteStockLocations.GetList(x => !x.ToUpdate);
            List<StockLocation> toUpdateStockLocations = ToUpdateStockLocations.GetList(x => x.ToUpdate);
            if (toSyncOrderLines.Any() ||
                toDeletStocklocations.Any() || 
                toUpdateStockLocations.Any())
            {
                // The toast counts updates and removals together as StockLocations.
                int total = toUpdateStockLocations.Count + toDeletStocklocations.Count;
                CrossToastPopUp.Current.ShowToastMessage($"Synchroniseren van {toSyncOrderLines.Count} orderLines en {total} StockLocations");
            }
            else
            {
                // With all three queues empty, the method returns before showing any toast or
                // calling the API.
                return;
            }

            DallatoApiService retailApi = App.Current.dallatoApiService;
            // This counts empty order-line responses and caught exceptions. Unconfirmed stock
            // locations are not counted.
            int failure = 0;

            // The queue is grouped by ShopCode because UpdateCustomerOrderLine takes one shop per
            // call.
            var groupedShops = toSyncOrderLines.GroupBy(x => x.ShopCode).
                ToDictionary(x => x.Key, y => y.ToList());

            foreach (var shop in groupedShops)
            {
                string shopCode = shop.Key;
                List<OrderLine> orderLines = shop.Value;
                if (orderLines.Count > 0)
                {
                    try
                    {
                        var listOfUpdatedOrderLines = await retailApi.UpdateCustomerOrderLine(orderLines, shopCode, false);
                        // An empty response counts as a failure and falls into the else branch,
                        // which then removes nothing.
                        if (listOfUpdatedOrderLines.Count == 0) failure++;

                        // When the response has as many lines as were sent, every queued line for
                        // the shop is removed without matching RowIds.
                        if (listOfUpdatedOrderLines.Count == orderLines.Count)
                        {
                            List<OrderLine> toRemove = ToSyncOrderLines.GetList(z => z.ShopCode.Equals(shopCode));
                            ToSyncOrderLines.DeleteList(toRemove);
                        }
                        else
                        {
                            // After a partial response, only the lines whose RowId came back are
                            // removed. The rest stay queued for the next run.
                            List<int> listUpdatedRows = listOfUpdatedOrderLines.Select(item => item.RowId).ToList();
                            List<OrderLine> toRemove = ToSyncOrderLines.GetList(z => z.ShopCode.Equals(shopCode) && listUpdatedRows.Contains(z.RowId));
                            ToSyncOrderLines.DeleteList(toRemove);
                        }
                       
                        // This call is inside the try, so an error here also counts as a failure
                        // for the shop.
                        var custlist = await retailApi.GetCustomersOrder(shopCode, "Pickbaar", true);
                        foreach (CustomerOrder order in custlist)
                        {
                            bool notPickedUp = order.OrderLines.Any(x => x.QuantityOrdered > x.QuantityDelivered);
                        }
                    }
                    catch (Exception e)
                    {
                        failure++;
                    }
                }
            }

            var updateGroupedStockLocations = toUpdateStockLocations.GroupBy(x => x.BranchIdentifier).
                                                ToDictionary(x => x.Key, y => y.ToList());

            foreach(var shop in updateGroupedStockLocations)
            {
                string shopcode = shop.Key;
                List<StockLocation> toUpdatestockLocations = shop.Value;
                // GetAllLocations runs outside the try, so an exception here ends the whole sync
                // with no result toast.
                List<Location> allPossibleShopLocations = await retailApi.GetAllLocations(shopcode);
                foreach (StockLocation location in toUpdatestockLocations)
                {
                    try
                    {
                        // The Location is rebuilt from the stored LocationCode using the branch's
                        // current list. With no match, Location is null.
                        location.Location = allPossibleShopLocations.Where(x => x.Code.Equals(location.LocationCode)).
                            FirstOrDefault();
                        StockLocation stockLocation = await retailApi.AddOrUpdateStockLocations(location, false);
                        // A null result leaves the row queued and adds no failure.
                        if (stockLocation != null)
                        {
                            ToUpdateStockLocations.Delete(location);
                        }
                    }
                    catch (Exception e)
                    {
                        failure++;
                    }
                }
            }

            var deleteGroupedStockLocations = toDeletStocklocations.GroupBy(x => x.BranchIdentifier).
                                                ToDictionary(x => x.Key, y => y.ToList());

            foreach (var shop in deleteGroupedStockLocations)
            {
                string shopcode = shop.Key;
                List<StockLocation> toDeletestockLocations = shop.Value;
                List<Location> allPossibleShopLocations = await retailApi.GetAllLocations(shopcode);
                foreach (StockLocation location in toDeletestockLocations)
                {
                    try
                    {
                        location.Location = allPossibleShopLocations.Where(x => x.Code.Equals(location.LocationCode)).
                            FirstOrDefault();
                        bool successfullyRemoved = await retailApi.RemoveStockLocations(location, false);
                        // A false result keeps the row queued for the next sync without adding a
                        // failure.
                        if (successfullyRemoved)
                        {
                            ToDeleteStockLocations.Delete(location);
                        }
                    }
                    catch (Exception e)
                    {
                        failure++;
                    }
                }
            }

            await Task.Delay(1500);

            if (failure != 0)
            {
                // The verb follows the count: "is" for one failure, "zijn" for more than one.
                CrossToastPopUp.Current.ShowToastMessage($"Synchroniseren van lokaal opgeslagen data is klaar maar er {(failure > 1 ? "zijn" : "is")} {failure} gefaalde syncs");
            }
            else
            {
                CrossToastPopUp.Current.ShowToastMessage($"Synchroniseren van lokaal opgeslagen data is gelukt.");
            }
        }
    }
}
