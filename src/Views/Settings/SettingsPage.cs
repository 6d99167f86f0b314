/*
 * Shows a settings screen where the user picks the shop that scanning changes apply to. Shop names
 * are read from the local database on a background task and put into a picker on the main thread.
 * Choosing a different name stores it as the app's current shop and saves that shop's code as the
 * default. A refresh button fetches the user's shops from the API, registers them in the database
 * and then reloads the picker from there, disabling the button and picker while it runs. The
 * loader replaces the shops field, and the selection handler looks names up in it.
 */
using GaltaTia.DataModels;
using GaltaTia.Interfaces;
using Plugin.Toast;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace GaltaTia.Views.Settings
{
    public class SettingsPage : ContentPage
    {
        /// <summary>
        /// Holds the shops last read from the database and is replaced on a background task at
        /// every fill; the selection handler searches it by description.
        /// </summary>
        List<Shop> shops;
        Picker winkelPicker;
        Image loadingimage;
        Button refreshShopButton;

        public SettingsPage()
        {
            NavigationPage.SetHasNavigationBar( this, false );
            var pageContentStackLayout = new StackLayout {
                BackgroundColor = Color.White,
                Spacing = -0.5,
                Padding = 0
            };

            pageContentStackLayout.Children.Add( App.Current.viewService.CreateNavigation( "Instellingen", Navigation, null, false, true ) );

            var currentStoreVerticalCenterStackLayout = new StackLayout {
                Padding = new Thickness( 20 ),
                Spacing = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            var infoVHCenterStackLayout = new StackLayout {
                Orientation = StackOrientation.Horizontal,
                Padding = 0,
                Spacing = 0
            };

            var availableshopslabel = App.Current.viewService.CreateDefaultLabel( "Geselecteerde winkel:" );

            var moreinfoimage = new Image() {
                Source = "moreinfo.png",
                WidthRequest = 20,
                HeightRequest = 20,
                HorizontalOptions = LayoutOptions.Fill
            };

            //MoreInfo
            moreinfoimage.GestureRecognizers.Add( new TapGestureRecognizer {
                Command = new Command( () => 
                CrossToastPopUp.Current.ShowToastMessage("Aanpassingen die gemaakt worden met scannen zijn van toepassing op de geselecteerde winkel.") ),
                NumberOfTapsRequired = 1
            } );

            winkelPicker = new Picker();
            // The fill runs on a background task and sets the picker's items later on the main
            // thread, so the handler attached below can already be in place when that first
            // selection is made.
            FillPickerWithShopData();

            winkelPicker.SelectedIndexChanged += ChangeDefaultShopUser;

            infoVHCenterStackLayout.Children.Add( availableshopslabel );
            infoVHCenterStackLayout.Children.Add( moreinfoimage );

            // Hidden until a refresh runs, when the loading service is handed this image to show
            // progress.
            loadingimage = new Image {
                Source = "loading.png",
                WidthRequest = 40,
                HeightRequest = 40,
                Margin = new Thickness( 10 ),
                IsVisible = false,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand
            };

            refreshShopButton = App.Current.viewService.CreateDefaultButton( "Winkels opnieuw ophalen" );
            refreshShopButton.Margin = new Thickness( 20 );
            refreshShopButton.VerticalOptions = LayoutOptions.End;

            refreshShopButton.Clicked += RefreshShopNames;

            currentStoreVerticalCenterStackLayout.Children.Add( infoVHCenterStackLayout );
            currentStoreVerticalCenterStackLayout.Children.Add( winkelPicker );
            currentStoreVerticalCenterStackLayout.Children.Add( loadingimage );

            pageContentStackLayout.Children.Add( currentStoreVerticalCenterStackLayout );
            pageContentStackLayout.Children.Add( refreshShopButton );

            Content = pageContentStackLayout;
        }

        private void ChangeDefaultShopUser( object sender, EventArgs e )
        {
            // Shops are matched on their description, the only value the picker holds; if two
            // shops share a description, the first one is taken.
            var selectedshop = shops.Where( x => x.Description == (string)winkelPicker.SelectedItem ).FirstOrDefault();

            // Skips names that match no shop and reselection of the current shop, so filling the
            // picker with the saved default causes no database write. The app keeps the
            // description, while the database keeps the shop code.
            if ( selectedshop != null && App.Current.defaultShop != (string)winkelPicker.SelectedItem )
            {
                //Huidige winkel aanpassen
                App.Current.defaultShop = (string)winkelPicker.SelectedItem;
                //Nieuw default opslaan naar database
                App.Current.databaseService.UpdateDefaultShop( selectedshop.ShopCode );
            }
        }

        /// <summary>
        /// The default arguments let FillPickerWithShopData start a refresh without an event.
        /// </summary>
        private async void RefreshShopNames( object sender = null, EventArgs e = null )
        {
            // The connection check and the database and API calls run off the main thread; every
            // control change is posted back to it.
            await Task.Run( async () =>
             {
                 if ( DependencyService.Get<IConnectionManager>().IsConnected() )
                 {
                     try
                     {
                         Device.BeginInvokeOnMainThread( () => {
                             loadingimage.IsVisible = true;
                             App.Current.loadingService.ShowLoading( loadingimage );
                             refreshShopButton.IsEnabled = false;
                             winkelPicker.IsEnabled = false;
                         } );

                         var user = App.Current.databaseService.GetUser();
                         // This local list shadows the shops field, which is updated only when the
                         // reload below reads the database again.
                         var shops = await App.Current.dallatoApiService.GetUserDefinition( user.APIUsername );

                         App.Current.databaseService.RegisterShops( shops );

                         FillPickerWithShopData( false );
                     }
                     catch
                     {
                         Device.BeginInvokeOnMainThread( async () => {
                             await App.Current.MainPage.DisplayAlert( "Error", "Er is een error opgetreden bij het ophalen van de winkels.", "OK" );
                         } );
                     }

                     // Reached after success and after a caught failure alike, so once the
                     // connection check has passed the controls disabled above are re-enabled in
                     // both cases.
                     Device.BeginInvokeOnMainThread( () => {
                         loadingimage.IsVisible = false;
                         refreshShopButton.IsEnabled = true;
                         winkelPicker.IsEnabled = true;
                     } );
                 }
                 else
                 {
                     // Without a connection nothing was disabled, so only the alert is needed.
                     Device.BeginInvokeOnMainThread( async () => {
                         await App.Current.MainPage.DisplayAlert( "Error", "U bent niet verbonden met het internet.", "OK" );
                     } );
                 }
             } );
        }

        /// <summary>
        /// Callers other than the refresh leave refreshWhenEmpty at true, so an empty store
        /// triggers a server fetch.
        /// </summary>
        private void FillPickerWithShopData( bool refreshWhenEmpty = true )
        {
            Task.Run( () =>
              {
                  var user = App.Current.databaseService.GetUser();

                  shops = App.Current.databaseService.GetShops();
                  var winkelnamen = shops.Select( x => x.Description ).ToList();
                  // The saved default is stored as a shop code, so it is looked up by code here
                  // and shown by its description.
                  var currentwinkel = shops.Where( x => x.ShopCode == user.DefaultShop ).FirstOrDefault();

                  Device.BeginInvokeOnMainThread( () => {
                      // The list counts as filled only when it has entries and its first
                      // description is not null.
                      if ( ( winkelnamen.Any() ) && ( winkelnamen[ 0 ] != null ) )
                      {
                          winkelPicker.ItemsSource = winkelnamen;

                          if ( currentwinkel != null )
                          {
                              winkelPicker.SelectedItem = winkelnamen.Where( x => x == currentwinkel.Description ).FirstOrDefault();
                          } else
                          {
                              // When the saved code matches no shop, the first one is selected.
                              // For shops A and B with an unknown default, A is picked, and the
                              // selection handler can then save A's code as the new default.
                              winkelPicker.SelectedIndex = 0;
                          }
                      }
                      else
                      {
                          // With no shops stored, or a first entry with no description, a server
                          // reload is started; RefreshShopNames ends by calling this method again
                          // without a reload, so an empty or failing reload keeps the list unfilled
                          // without looping further.
                          if ( refreshWhenEmpty ) RefreshShopNames();
                      }
                  } );
              } );
        }
    }
}
