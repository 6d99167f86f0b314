namespace GaltaTia.DataModels
{
    public class ProductStatus
    {
        public string Status { get; set; }
    }
}
