using System.Collections.Generic;

namespace GaltaTia.DataModels
{
    public class CustomerOrder
    {
        public string Identifier { get; set; }
        public int InternalOrderNr { get; set; }
        public string CustomerName { get; set; }
        public double TotalQuantityOrdered { get; set; }
        public List<OrderLine> OrderLines { get; set; }
    }
}
