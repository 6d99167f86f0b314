/*
 * Builds a full-screen carousel of article pages: a blank first page for entering a new article,
 * then one page per product read from the database service. A SwitcherPageViewModel wraps the
 * pages and becomes the binding context. The carousel binds its items to the view model's Pages
 * and its selection two-way to CurrentPage. ScrollToPageByEancode jumps to a product's page, and
 * OnAppearing puts focus on the first page's entries when that page is selected.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using GaltaTia.Views.Scannen.Carousel;
using GaltaTia.ViewModels.Carousel;

namespace GaltaTia.Views.Scannen
{
    public class EtiketScannenPage : ContentPage
    {
        SwitcherPageViewModel viewModel;
        CarouselLayout carouselpage;

        public EtiketScannenPage()
        {
            NavigationPage.SetHasNavigationBar(this, false);

            var products = App.Current.databaseService.GetProducts();

            // Index 0 is always the blank new-article page, so each product page sits one position
            // after its product's place in the database list.
            var pages = new List<BaseCarouselViewModel>
            {
                new ArtikelModel
                {
                    Eancode = "",
                    Stock = "1",
                    NewPage = true
                }
            };

            foreach (var product in products)
            {
                // A quantity formatted as "2,5" under a comma-decimal culture is shown as "2.5".
                pages.Add(new ArtikelModel
                {
                    Eancode = product.Eancode,
                    Stock = product.NewStockQuantity.ToString().Replace(',', '.'),
                    NewPage = false
                });
            }

            viewModel = new SwitcherPageViewModel(pages);

            BindingContext = viewModel;

            var layout = new StackLayout
            {
                BackgroundColor = Color.White,
                Spacing = -0.5,
                Padding = 0
            };

            carouselpage = new CarouselLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                ItemTemplate = new DataTemplate(typeof(ArtikelPage))
            };
            carouselpage.SetBinding(CarouselLayout.ItemsSourceProperty, "Pages");
            carouselpage.SetBinding(CarouselLayout.SelectedItemProperty, "CurrentPage", BindingMode.TwoWay);

            var carouselLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    carouselpage
                }
            };

            layout.Children.Add(App.Current.viewService.CreateNavigation("Etiket Scannen", Navigation, null, true, true));
            layout.Children.Add(carouselLayout);

            Content = layout;
        }

        public void ScrollToPageByEancode(string eancode)
        {
            // The search runs over the same list the carousel shows, so the found index is the
            // carousel index. The first matching page wins, and if no page has the code, FindIndex
            // returns -1, which is assigned as is.
            carouselpage.SelectedIndex = viewModel.Pages.FindIndex(p => ((ArtikelModel)p).Eancode == eancode);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // This runs only when the blank first page is selected, and Children[0] is cast to
            // that page's ArtikelPage view to reach its two entries.
            if (carouselpage.SelectedIndex == 0)
            {
                App.Current.utilityService.FocusOnRightArticleEntry(((ArtikelPage)carouselpage.Children[0]).artikelEntry, ((ArtikelPage)carouselpage.Children[0]).scannerartikelEntry);
            }
        }
    }
}
