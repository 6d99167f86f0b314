/*
 * Builds a full-screen stock-check page that loads every product from the database service, wraps
 * each in an ArtikelModel behind a leading blank entry, and shows them as ArtikelPage items in a
 * CarouselLayout. The layout's ItemsSource and SelectedItem are bound to the
 * SwitcherPageViewModel's Pages and CurrentPage, with a navigation bar from the view service
 * stacked above. Callers can jump to an article by EAN code, and the first page's entry fields get
 * focus when the page appears.
 */
using System;
using System.Collections.Generic;
using GaltaTia.DataModels;
using GaltaTia.ViewModels.Carousel;
using GaltaTia.Views.Scannen.Carousel;
using Xamarin.Forms;

namespace GaltaTia.Views.Scannen
{
    public class VoorraadControlePage : ContentPage
    {
        SwitcherPageViewModel viewModel;
        CarouselLayout carouselpage;


        public VoorraadControlePage()
        {
            NavigationPage.SetHasNavigationBar(this, false);

            List<Product> artikelen = App.Current.databaseService.GetProducts();

            List<BaseCarouselViewModel> vm = new List<BaseCarouselViewModel>
            {
                 new ViewModels.Carousel.ArtikelModel {Eancode = "", Stock = "1", NewPage = true}
            };

            foreach (Product artikel in artikelen)
            {
                // The comma is replaced so a decimal stock is shown with a dot, e.g. "2,5" becomes
                // "2.5".
                vm.Add(new ViewModels.Carousel.ArtikelModel { Eancode = artikel.Eancode, Stock = artikel.NewStockQuantity.ToString().Replace(',','.'), NewPage = false });
            }
            viewModel = new SwitcherPageViewModel(vm);
            BindingContext = viewModel;

            carouselpage = new CarouselLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                ItemTemplate = new DataTemplate(typeof(ArtikelPage))
            };

            carouselpage.SetBinding(CarouselLayout.ItemsSourceProperty, "Pages");
            // Two-way binding lets a swipe update CurrentPage in the view model, and a change to
            // CurrentPage move the carousel.
            carouselpage.SetBinding(CarouselLayout.SelectedItemProperty, "CurrentPage", BindingMode.TwoWay);

            var page = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            page.Children.Add(carouselpage);


            var Stacklayout = new StackLayout()
            {
                BackgroundColor = Color.White,
                Spacing = -.5,
                Padding = new Thickness(0),
                Children =
               {
                   App.Current.viewService.CreateNavigation("Voorraadcontrole",Navigation,null),
                   page
               }
            };

            Content = Stacklayout;
        }
        public void ScrollToPageByEancode(string eancode)
        {
            // Every page can be cast to ArtikelModel because the constructor fills Pages only with
            // that type. FindIndex yields -1 when no EAN code matches, and that value is assigned
            // as is.
            carouselpage.SelectedIndex = viewModel.Pages.FindIndex(p => ((ViewModels.Carousel.ArtikelModel)p).Eancode == eancode);
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Focus is set only while the blank first page is selected, using that page's two
            // entry fields.
            if (carouselpage.SelectedIndex == 0)
            {
                App.Current.utilityService.FocusOnRightArticleEntry(((ArtikelPage)carouselpage.Children[0]).artikelEntry, ((ArtikelPage)carouselpage.Children[0]).scannerartikelEntry);
            }
        }
    }

}
