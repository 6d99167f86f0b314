using Newtonsoft.Json;
using Xamarin.Forms;

namespace GaltaTia.ViewModels
{
    public class HomePageListRow
    {
        public string description { get; set; }
        public string image { get; set; }
    }

    public class ScannerListRow
    {
        public string text { get; set; }
        public bool hasSeperator { get; set; }
    }

    /// <summary>
    /// A line of a scanned-article list: the EAN and its quantity as invariant text ("2" or "1.5").
    /// </summary>
    public class ArticleListRow : BaseViewModel
    {
        string _aantal;
        bool _hasSeperator;

        public string eancode { get; set; }
        public string aantal { get => _aantal; set => SetProperty(ref _aantal, value); }
        public bool hasSeperator { get => _hasSeperator; set => SetProperty(ref _hasSeperator, value); }
    }

    public class EtiketofSchaplabelListRow : ArticleListRow
    {
    }

    public class ArtikelBestellenListRow : ArticleListRow
    {
    }

    public class ArtikelInkopenListRow : ArticleListRow
    {
    }

    public class InventariserenListRow : ArticleListRow
    {
        bool _status;

        public bool schaplabelPrinten { get; set; }
        /// <summary>True once the line is sent to the inventory count.</summary>
        public bool status { get => _status; set => SetProperty(ref _status, value); }
    }

    /// <summary>
    /// A line of an order in order control; the order's lines come from and go to the server as JSON.
    /// </summary>
    public class OrderControleListRow : BaseViewModel
    {
        string _delivered;
        Color _defaultColor = Color.Default;
        bool _hasSeperator;

        public string Eancode { get; set; }
        public string Ordered { get; set; }
        public string Delivered { get => _delivered; set => SetProperty(ref _delivered, value); }
        [JsonIgnore]
        public Color DefaultColor { get => _defaultColor; set => SetProperty(ref _defaultColor, value); }
        [JsonIgnore]
        public bool HasSeperator { get => _hasSeperator; set => SetProperty(ref _hasSeperator, value); }
    }
}
