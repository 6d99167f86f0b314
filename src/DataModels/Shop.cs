namespace GaltaTia.DataModels
{
    public class Shop
    {
        public string ShopCode { get; set; }
        public string Description { get; set; }
    }
}
