namespace GaltaTia.DataModels
{
    /// <summary>
    /// The product-database answer for an EAN; Identifier is the product's id.
    /// </summary>
    public class ProductResponseModel
    {
        public string Identifier { get; set; }
    }
}
