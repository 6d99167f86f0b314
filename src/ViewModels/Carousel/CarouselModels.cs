using System.Collections.Generic;
using System.Linq;

namespace GaltaTia.ViewModels.Carousel
{
    /// <summary>
    /// One page of a carousel.
    /// </summary>
    public class BaseCarouselViewModel : BaseViewModel
    {
    }

    /// <summary>
    /// An article page: its EAN and counted stock as invariant text. NewPage marks the blank page
    /// on which a new article is scanned.
    /// </summary>
    public class ArtikelModel : BaseCarouselViewModel
    {
        string _stock;

        public string Eancode { get; set; }
        public string Stock { get => _stock; set => SetProperty(ref _stock, value); }
        public bool NewPage { get; set; }
    }

    /// <summary>
    /// A new-stock article page, with its minimum, maximum and whether it is a stock article.
    /// </summary>
    public class NieuwArtikelModel : ArtikelModel
    {
        string _min, _max;
        bool _stockproduct;

        public string Min { get => _min; set => SetProperty(ref _min, value); }
        public string Max { get => _max; set => SetProperty(ref _max, value); }
        public bool Stockproduct { get => _stockproduct; set => SetProperty(ref _stockproduct, value); }
    }

    /// <summary>
    /// The pages of a carousel and the one shown.
    /// </summary>
    public class SwitcherPageViewModel : BaseViewModel
    {
        BaseCarouselViewModel _currentPage;

        public SwitcherPageViewModel(List<BaseCarouselViewModel> pages)
        {
            Pages = pages;
            CurrentPage = pages.FirstOrDefault();
        }

        public List<BaseCarouselViewModel> Pages { get; }

        public BaseCarouselViewModel CurrentPage { get => _currentPage; set => SetProperty(ref _currentPage, value); }
    }
}
