using System;
using System.Collections.ObjectModel;
using GaltaTia.ViewModels;

namespace GaltaTia.DataModels
{
    /// <summary>
    /// A purchase order checked against a delivery in order control.
    /// </summary>
    public class Order
    {
        public string OrderNumber { get; set; }
        public ObservableCollection<OrderControleListRow> Lines { get; set; }
        public string Supplier { get; set; }
        public string Status { get; set; }
        public DateTime Date { get; set; }
    }
}
