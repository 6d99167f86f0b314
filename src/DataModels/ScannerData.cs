namespace GaltaTia.DataModels
{
    /// <summary>
    /// A counted line sent to an inventory count.
    /// </summary>
    public class ScannerData
    {
        public string Eancode { get; set; }
        public string Amount { get; set; }
        public string User { get; set; }
        public string ShelfLabel { get; set; }
    }
}
