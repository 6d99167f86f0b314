/*
 * Builds the app's start screen in code and, each time it appears with nothing shown, decides
 * between an update prompt and sign-in. Sign-in runs on a background task. A first-time user is
 * authenticated and looked up through the API, and their roles and shops are stored locally. Then
 * the role-filtered menu is built and, when there are several shops, a default-shop picker is
 * shown. Control visibility is the page's only state, so OnAppearing restarts the flow only while
 * the list, spinner and update layout are all hidden. Tapping a menu row pushes the matching page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Xamarin.Forms;
using System.Linq;
using System.Threading.Tasks;
using GaltaTia.ViewModels;
using Plugin.Toast;
using Newtonsoft.Json;
using GaltaTia.DataModels;
using GaltaTia.Interfaces;
using GaltaTia.Views.Scannen;
using GaltaTia.Views.Statistiek;
using GaltaTia.Views.Settings;
using Plugin.Clipboard;

namespace GaltaTia.Views
{
    public class HomePage : ContentPage
    {
        /// <summary>
        /// Shown while Authenticate runs. OnAppearing also reads its visibility so that a sign-in
        /// already in progress is not started a second time.
        /// </summary>
        private Image loadingimage;

        private Button retryButton;
        /// <summary>
        /// Assigned inside CreateDefaultShopLayout, which the constructor calls before the page can
        /// appear, so it exists by the time Authenticate fills it.
        /// </summary>
        private Picker winkelPicker;
        private Label versionLabel;
        private StackLayout defaultShopLayout;
        private StackLayout updateAppLayout;

        public ListView listView;
        /// <summary>
        /// Replaced by a new collection on every FillHomePageList call rather than cleared, and
        /// then handed to the list as its ItemsSource.
        /// </summary>
        ObservableCollection<HomePageListRow> homepagelist { get; set; }

        public HomePage()
        {
            NavigationPage.SetHasNavigationBar(this, false);

            Image logoImage = new Image { HeightRequest = 60, Margin = new Thickness(0, 50, 0, 50), VerticalOptions = LayoutOptions.CenterAndExpand, Source = "bridedex.png" };
            BoxView boxview = App.Current.viewService.CreateSeperator(false);
            StackLayout logoContainer = new StackLayout
            {
                BackgroundColor = Color.White,
                Spacing = 0,
                Padding = 0,
                Children =
                {
                    logoImage , boxview
                }
            };

            listView = new ListView()
            {
                RowHeight = 70,
                ItemTemplate = new DataTemplate(typeof(HomePageListCell)),
                SeparatorVisibility = SeparatorVisibility.None,
                IsVisible = false
            };
            // Row taps are routed by the description text of the selected row, not by its
            // position.
            listView.ItemSelected += OnItemSelected;

            // Builds the menu from whatever roles are already stored locally. Authenticate calls
            // this again after registering a new user's roles.
            FillHomePageList();

            versionLabel = new Label()
            {
                Text = "v" + DependencyService.Get<IVersionManager>().GetAppVersion(),
                IsVisible = false,
                Margin = new Thickness(10),
                FontSize = 18,
                VerticalOptions = LayoutOptions.EndAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };

            loadingimage = new Image { Source = "loading.png", WidthRequest = 50, HeightRequest = 50, Margin = new Thickness(10), IsVisible = false, HorizontalOptions = LayoutOptions.CenterAndExpand, VerticalOptions = LayoutOptions.CenterAndExpand };
            retryButton = new Button { Text = "Opnieuw proberen", FontSize=20, VerticalOptions = LayoutOptions.CenterAndExpand, HorizontalOptions = LayoutOptions.CenterAndExpand, IsVisible = false };
            // Hides itself and reruns Authenticate directly, without repeating the version check
            // that ShowCorrectLayout does.
            retryButton.Clicked += (a, c) =>
            {
                retryButton.IsVisible = false;
                Authenticate();
            };

            // Both layouts start hidden. Authenticate reveals the shop picker and ShowUpdateLayout
            // reveals the update prompt.
            defaultShopLayout = CreateDefaultShopLayout();
            updateAppLayout = CreateUpdateAppLayout();

            Content = new StackLayout
            {
                Spacing = 0,
                Padding = 0,
                BackgroundColor = Color.FromHex("e2e4e8"),
                Children =
                {
                    logoContainer,
                    listView,
                    versionLabel,
                    defaultShopLayout,
                    updateAppLayout,
                    loadingimage,
                    retryButton
                }
            };
        }

        /// <summary>
        /// async void, so the awaited version check resumes on the calling context and any
        /// exception it throws is not observed by OnAppearing.
        /// </summary>
        private async void ShowCorrectLayout()
        {
            if(await App.Current.IsAppCurrentVersion())
            {
                Authenticate();
            }
            else
            {
                ShowUpdateLayout();
            }
        }

        private void Authenticate()
        {

            // Task.Run keeps database and network work off the UI thread. Every control change
            // below is posted back with BeginInvokeOnMainThread. Each exception thrown inside,
            // including the three message exceptions, ends in the catch block as an alert plus the
            // retry button.
            Task.Run(async () =>
            {
                try
                {
                    //Check of User al een keer is geauthenticeert in device. zo niet, authenticeren en winkelcodes binnenhalen en User in de database opslaan.
                    if (App.Current.databaseService.GetUser() == null)
                    {
                        // The spinner is only shown for a first-time user. A returning user skips
                        // straight to the local refresh.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            loadingimage.IsVisible = true;
                            App.Current.loadingService.ShowLoading(loadingimage);
                        });

                        if (DependencyService.Get<IConnectionManager>().IsConnected())
                        {
                            IAuthenticationManager authentication = DependencyService.Get<IAuthenticationManager>();
                            string email = string.Empty;
                            // With a debugger attached, a fixed address replaces the interactive
                            // sign-in, so the API lookup can run without a login prompt.
                            if (System.Diagnostics.Debugger.IsAttached)
                            {
                                email = "APP_0000000000001@live.com";
                            }
                            else
                            {
                                email = (await authentication.
                               Authenticate(App.authority, App.graphResourceUri, App.clientId, App.returnUri)).
                               UserInfo.DisplayableId;
                            }

                            // The same derived identifier is stored as the local username in
                            // RegisterUser below.
                            APIUser apiuser = await App.Current.dallatoApiService.AuthenticateWithApi(DetermineUserIdentifier(email));

                            // A null user or a user without a Name is treated as not registered,
                            // and its message is shown to the user.
                            if (apiuser != null && apiuser.Name != null)
                            {
                                List<Shop> userdefinition = await App.Current.dallatoApiService.GetUserDefinition(apiuser.Name);
                                // The first returned shop becomes the initial default shop code.
                                // The picker only appears when there is more than one shop to
                                // choose from.
                                if (userdefinition.FirstOrDefault() != null)
                                {
                                    App.Current.databaseService.RegisterUser(apiuser.Name, userdefinition.FirstOrDefault().ShopCode, DetermineUserIdentifier(email), null);
                                    App.Current.databaseService.RegisterUserRoles(apiuser.Roles);
                                    App.Current.databaseService.RegisterShops(userdefinition);
                                    // Called again after RegisterUserRoles so the menu reflects
                                    // the freshly stored roles. It posts its own ItemsSource
                                    // assignment to the main thread.
                                    FillHomePageList();
                                    if (userdefinition.Count > 1)
                                    {
                                        Device.BeginInvokeOnMainThread(() =>
                                        {
                                            winkelPicker.ItemsSource = userdefinition.Select(x => x.Description).ToList();
                                            // Index 0 matches the first shop, whose code was just
                                            // registered as the default, so the picker starts on
                                            // the stored choice.
                                            winkelPicker.SelectedIndex = 0;
                                            defaultShopLayout.IsVisible = true;
                                        });
                                    }
                                }
                                else
                                {
                                    throw new Exception("U heeft geen gekoppelde winkels.");
                                }
                            }
                            else
                            {
                                throw new Exception("U staat niet bij bridedex geregistreerd.");
                            }
                        }
                        else
                        {
                            throw new Exception("U bent niet verbonden met het internet");
                        }
                    }
                    else
                    {
                        // Returning user: stored statistics are cleaned up and roles refreshed
                        // instead of contacting the sign-in service.
                        App.Current.databaseService.CleanUpStatistiek();
                        App.Current.RefreshRoles();
                    }
                    // Runs for both new and returning users to set App.Current.defaultShop from
                    // the locally stored user and shops.
                    GetDefaultShop();

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        loadingimage.IsVisible = false;
                        // When the shop picker was revealed (that post was queued before this
                        // one), the menu stays hidden. The picker's button reveals it once a shop
                        // is chosen.
                        if (!defaultShopLayout.IsVisible)
                        {
                            listView.IsVisible = true;
                            versionLabel.IsVisible = true;
                        }
                    });
                }
                catch (Exception e)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        Application.Current.MainPage.DisplayAlert("Error", e.Message, "OK");
                        loadingimage.IsVisible = false;
                        retryButton.IsVisible = true;
                    });
                }
            });
        }

        /// <summary>
        /// Pops any pushed pages first so the update prompt is on screen, then hides every other
        /// section in favour of the update layout.
        /// </summary>
        public void ShowUpdateLayout()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                Application.Current.MainPage.Navigation.PopToRootAsync();
                updateAppLayout.IsVisible = true;
                listView.IsVisible = false;
                defaultShopLayout.IsVisible = false;
                versionLabel.IsVisible = false;
            });
        }

        public void FillHomePageList()
        {
            // Copies the stored roles into a list that the role checks below filter by exact
            // RoleName match.
            List<Role> roles = new List<Role>(App.Current.databaseService.GetUserRoles());

            homepagelist = new ObservableCollection<HomePageListRow>();
            if(roles.Where(r => r.RoleName == "AppLogistiek").Any())
            {
                homepagelist.Add(new HomePageListRow() {  description = "Scannen", image = "barcodeicon.png" });
            }
            if(roles.Where(r => r.RoleName == "AppStatistiek").Any())
            {
                homepagelist.Add(new HomePageListRow() {  description = "Statistiek", image = "barcharticon.png" });
            }
            // Instellingen is added unconditionally. For example, a user with only AppStatistiek
            // gets two rows: Statistiek and Instellingen.
            homepagelist.Add(new HomePageListRow() { description = "Instellingen", image = "settingsicon.png" });

            Device.BeginInvokeOnMainThread(() =>
            {
                // Posted to the main thread because Authenticate calls this from its background
                // task.
                listView.ItemsSource = homepagelist;
            });
        }

        private string DetermineUserIdentifier(string email)
        {
            return email.Substring(0, email.IndexOf("@")).Replace("live.com#", "");
        }

        private void GetDefaultShop()
        {
            User user = App.Current.databaseService.GetUser();
            List<Shop> shops = App.Current.databaseService.GetShops();
            // Only when shops exist and the first has a description. The stored default shop code
            // is looked up among them and its description is published app-wide.
            if (shops.Any() && shops[0].Description != null)
            {
                App.Current.defaultShop = shops.Where(x => x.ShopCode == user.DefaultShop).FirstOrDefault().Description;
            }
        }

        private StackLayout CreateDefaultShopLayout()
        {
            Label lblSelectShop = App.Current.viewService.CreateDefaultLabel("Selecteer standaard winkel:");

            Button button = App.Current.viewService.CreateDefaultButton("Selecteer winkel");
            button.VerticalOptions = LayoutOptions.EndAndExpand;
            // Saves the choice by re-registering the current user with the same API and local
            // names but the chosen shop code, then shows the menu.
            button.Clicked += (a, c) =>
            {
                defaultShopLayout.IsVisible = false;
                User user = App.Current.databaseService.GetUser();
                // The shop is found by the description text shown in the picker. If two shops
                // share a description, the first one wins.
                Shop selectedShop = App.Current.databaseService.GetShops().Where(x => x.Description == (string)winkelPicker.SelectedItem).FirstOrDefault();
                App.Current.databaseService.RegisterUser(user.APIUsername, selectedShop.ShopCode, user.Username, null);
                App.Current.defaultShop = selectedShop.Description;
                listView.IsVisible = true;
                versionLabel.IsVisible = true;
            };

            winkelPicker = new Picker();
            Label lblmessage = new Label() { Margin = new Thickness(4, 0), Text = "Aanpassingen die gemaakt worden met scannen zijn van toepassing op de geselecteerde winkel. Deze keuze kan later nog worden gewijzigd bij Instellingen." };

            return new StackLayout
            {
                Margin = new Thickness(20),
                IsVisible = false,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    lblSelectShop,
                    winkelPicker,
                    lblmessage,
                    button
                }
            };
        }

        private StackLayout CreateUpdateAppLayout()
        {
            Label lblUpdate = App.Current.viewService.CreateDefaultLabel("Er is een nieuwe versie van de app beschikbaar!");
            lblUpdate.FontSize = 20;
            lblUpdate.HorizontalTextAlignment = TextAlignment.Center;

            Label lblInstructions = App.Current.viewService.CreateDefaultLabel("Druk op de knop om die nieuwe versie van de app te downloaden.");
            lblInstructions.FontSize = 20;
            lblInstructions.HorizontalTextAlignment = TextAlignment.Center;
            lblInstructions.Margin = new Thickness(0, 20, 0, 20);

            Button button = App.Current.viewService.CreateDefaultButton("Update App");
            button.VerticalOptions = LayoutOptions.EndAndExpand;
            button.Clicked += (a, c) =>
            {
                // Opens the download page in the device's browser. The page itself does not change
                // state, so the prompt stays visible.
                Device.OpenUri(new Uri("https://updates.example/App"));
            };

            return new StackLayout
            {
                Margin = new Thickness(20),
                IsVisible = false,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children =
                {
                    lblUpdate,
                    lblInstructions,
                    button
                }
            };
        }

        async void OnItemSelected(object sender, SelectedItemChangedEventArgs args)
        {
            // Setting SelectedItem to null below raises ItemSelected again. This check makes that
            // second call only clear the selection.
            if (listView.SelectedItem != null)
            {
                // These case labels must match the description strings written in
                // FillHomePageList. A row with any other text gets the toast.
                switch (((HomePageListRow)listView.SelectedItem).description)
                {
                    case "Scannen":
                        await Navigation.PushAsync(new ScannenNavigationPage(), false);
                        break;
                    case "Statistiek":
                        await Navigation.PushAsync(new StatistiekNavigationPage(), false);
                        break;
                    case "Instellingen":
                        await Navigation.PushAsync(new SettingsPage(), false);
                        break;
                    default:
                        CrossToastPopUp.Current.ShowToastMessage("Deze optie is nog niet beschikbaar in deze versie");
                        break;
                }
            }
            // Clearing the selection lets the same row be tapped again after returning to this
            // page.
            listView.SelectedItem = null;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Only starts when no section is visible yet: first appearance, or a return after a
            // failed attempt that left only the retry button.
            if (!listView.IsVisible && !loadingimage.IsVisible && !updateAppLayout.IsVisible)
            {
                ShowCorrectLayout();
            }

            //Uploaden van de statistieken.
            Device.BeginInvokeOnMainThread(async () =>
            {
                // Runs on every appearing, whichever layout is visible, including while the update
                // prompt is shown.
                await App.Current.databaseService.ShopDataSyncen();
            });
        }
    }
}
