/*
 * Builds a swipeable carousel of stock-entry pages: first a blank page for entering a new article,
 * then one page per stored product. Each product's new stock, minimum and maximum are turned into
 * dot-decimal strings and wrapped, together with the blank entry, in a SwitcherPageViewModel. The
 * carousel binds its items to that model's Pages and its selection two-way to CurrentPage, and
 * each item is rendered by NieuwArtikelPage. Callers can jump to a product with
 * ScrollToPageByEancode, and on appearing the blank first page gets input focus.
 */
using System;
using System.Collections.Generic;
using GaltaTia.DataModels;
using GaltaTia.Interfaces;
using GaltaTia.Services;
using GaltaTia.Views.Scannen.Carousel;
using GaltaTia.ViewModels.Carousel;
using Xamarin.Forms;

namespace GaltaTia.Views.Scannen
{
    public class NieuweVoorraadPage : ContentPage
    {
        private SwitcherPageViewModel viewModel;
        private CarouselLayout carouselpage;

        public NieuweVoorraadPage()
        {
            NavigationPage.SetHasNavigationBar(this, false);
            var allproducts = App.Current.databaseService.GetProducts();
            // The blank entry is inserted before any product, so it always sits at index 0;
            // OnAppearing and the empty-eancode lookup both depend on that position.
            var items = new List<BaseCarouselViewModel>
            { new NieuwArtikelModel{Eancode = "", Stock = "1", Min = "0", Max = "0", Stockproduct = true, NewPage = true} };

            foreach (Product p in allproducts)
            {
                items.Add(new NieuwArtikelModel
                {
                    Eancode = p.Eancode,
                    Stock = p.NewStockQuantity.ToString().Replace(',','.'),
                    Min = p.Minimum.ToString().Replace(',', '.'),
                    Max = p.Maximum.ToString().Replace(',', '.'),
                    Stockproduct = p.StockProduct,
                    NewPage = false,
                });
            }

            viewModel = new SwitcherPageViewModel(items);
            BindingContext = viewModel;

            var mainLayout = new StackLayout
            {
                BackgroundColor = Color.White,
                Spacing = -0.5,
                Padding = 0,
            };

            carouselpage = new CarouselLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                ItemTemplate = new DataTemplate(typeof(NieuwArtikelPage)),
            };
            carouselpage.SetBinding(CarouselLayout.ItemsSourceProperty, "Pages");
            // TwoWay lets a swipe in the carousel write the shown page back into CurrentPage, not
            // only the model drive the carousel.
            carouselpage.SetBinding(CarouselLayout.SelectedItemProperty, "CurrentPage", BindingMode.TwoWay);

            var carouselstack = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            carouselstack.Children.Add(carouselpage);

            mainLayout.Children.Add(App.Current.viewService.CreateNavigation("Nieuwe voorraad", Navigation));
            mainLayout.Children.Add(carouselstack);

            Content = mainLayout;
        }

        public void ScrollToPageByEancode(string eancode)
        {
            // FindIndex yields -1 when no page has this eancode, and the blank first page matches
            // an empty eancode, giving index 0.
            carouselpage.SelectedIndex = viewModel.Pages.FindIndex(p => ((NieuwArtikelModel)p).Eancode == eancode);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Index 0 is the blank new-article page, and its NieuwArtikelPage is read from
            // Children[0] to hand both of its entries to the focus helper.
            if (carouselpage.SelectedIndex == 0)
            {
                App.Current.utilityService.FocusOnRightArticleEntry(((NieuwArtikelPage)carouselpage.Children[0]).artikelEntry, ((NieuwArtikelPage)carouselpage.Children[0]).scannerartikelEntry);
            }
        }
    }
}
