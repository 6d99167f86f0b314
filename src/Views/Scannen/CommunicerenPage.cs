/*
 * Shows how many locally stored products are waiting to be sent, and lets the user send them, wipe
 * them, or first pick a supplier. The constructor reads the product count and the user's
 * ScanPageEdited value once, and uses them to set the label texts and which of the three buttons
 * start enabled. SelectSupplier pushes a supplier page, and DoIt, hooked to that page's
 * Disappearing event, copies the chosen identifier into SupplierIdentifier; SendDataToServer
 * passes it on in "Artikelen inkopen" mode. SendDataToServer runs off the UI thread and posts
 * every control change back through Device.BeginInvokeOnMainThread, and OnBackButtonPressed uses
 * the visibility of loadingimage to tell whether a send is still running.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using GaltaTia.Interfaces;
using Plugin.Toast;
using GaltaTia.DataModels;
using GaltaTia.Services;
using System.Collections.ObjectModel;
using GaltaTia.ViewModels;

namespace GaltaTia.Views.Scannen
{
    public class CommunicerenPage : ContentPage
    {
        private Xamarin.Forms.Button communiceerButton;
        private Xamarin.Forms.Button resetButton;
        private Xamarin.Forms.Button leverancierButton;
        private Xamarin.Forms.Image loadingimage;
        private Xamarin.Forms.Label communiceerlabel;
        //The aantalartikelenlabel is set local because it's possible that you need to remake it.
        private Xamarin.Forms.Label aantalartikelenlabel;
        private Xamarin.Forms.Label leverancierlabel;
        private Xamarin.Forms.StackLayout layout;
        /// <summary>
        /// Stays unset until DoIt copies an identifier from the supplier page, and DoIt sets it
        /// back to empty when that page closes without one.
        /// </summary>
        private string SupplierIdentifier { get; set; }

        public CommunicerenPage()
        {
            NavigationPage.SetHasNavigationBar(this, false);

            layout = new Xamarin.Forms.StackLayout()
            {
                BackgroundColor = Color.White,
                Spacing = -0.5,
                //This is to keep the bar visible and keep content from going underneath.
                Padding = new Thickness(0, 0, 0, 0)
            };

            // The count is read only once, here. The labels and button states below come from it,
            // and afterwards only the reset and send handlers change them; they are not
            // recomputed.
            int countofartikels = App.Current.databaseService.GetProducts().Count;

            layout.Children.Add(App.Current.viewService.CreateNavigation("Communicatie", this.Navigation));

            // this label is edited.
            communiceerlabel = new Xamarin.Forms.Label()
            {
                FontSize = 16,
                Margin = new Thickness(4, 0, 0, 20)
            };

            // this label is edited.
            leverancierlabel = new Xamarin.Forms.Label()
            {
                FontSize = 16,
                Margin = new Thickness(4, 0, 0, 20)
            };

            aantalartikelenlabel = new Xamarin.Forms.Label();

            // Make the original region text when the table is not empty.
            if (countofartikels > 0)
            {

                // this a formattedstring
                var formattedString = new FormattedString();

                formattedString.Spans.Add(new Span { Text = "U heeft nog ", FontSize = 16 });
                formattedString.Spans.Add(new Span { Text = countofartikels.ToString(), FontAttributes = FontAttributes.Bold, FontSize = 16 });
                // The plural ending is added only above one. With 3 products this span reads "
                // artikelen om te communiceren van ", and with 1 it reads " artikel om te
                // communiceren van ". A count of 0 never reaches this branch.
                formattedString.Spans.Add(new Span { Text = " artikel"+

                    (countofartikels > 1 ? "en" : "")

                    +" om te communiceren van ", FontSize = 16 });
                // Ends the sentence with the ScanPageEdited value, the same value that later picks
                // the endpoint in SendDataToServer.
                formattedString.Spans.Add(new Span
                {
                    Text = App.Current.databaseService.GetUser().ScanPageEdited + ".",
                    FontAttributes = FontAttributes.Bold, FontSize = 16
                });

                aantalartikelenlabel.FontSize = 16;
                aantalartikelenlabel.FormattedText = formattedString;
                aantalartikelenlabel.Margin = new Thickness(4, 0, 0, 10);

                communiceerlabel.Text = "Weet u zeker dat u wilt communiceren?";
            }
            // Make the thast there is nothing to communicate
            else
            {
                // With zero products, aantalartikelenlabel keeps no text, and the buttons below
                // are created disabled because each IsEnabled check needs a count above zero.
                communiceerlabel.Text = "Er is niets om te communiceren.";
            }

            loadingimage = new Xamarin.Forms.Image()
            {
                Source = "loading.png",
                WidthRequest = 40,
                HeightRequest = 40,
                Margin = new Thickness(10),
                IsVisible = false,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };

            communiceerButton = App.Current.viewService.CreateDefaultButton("Communiceren");
            communiceerButton.IsEnabled = countofartikels > 0;
            communiceerButton.Clicked += SendDataToServer;

            resetButton = App.Current.viewService.CreateDefaultButton( "Resetten");
            resetButton.IsEnabled = countofartikels > 0;
            resetButton.Clicked += ResetLocalData;

            var user = App.Current.databaseService.GetUser();

            leverancierButton = App.Current.viewService.CreateDefaultButton("Leverancier");
            // A supplier can only be chosen in "Artikelen inkopen" mode with products present. In
            // every other mode SupplierIdentifier is never set from here.
            leverancierButton.IsEnabled = user.ScanPageEdited == "Artikelen inkopen" && countofartikels > 0;
            leverancierButton.Clicked += SelectSupplier;


            var buttons = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.End,
                Padding = new Thickness(20),
                Spacing = 0
            };

            // These are added in this order, so from top to bottom the buttons read supplier,
            // reset, communicate.
            buttons.Children.Add(leverancierButton);
            buttons.Children.Add(resetButton);
            buttons.Children.Add(communiceerButton);

            var wrapper = new Xamarin.Forms.StackLayout()
            {
                Padding = new Thickness(20),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0
            };

            wrapper.Children.Add(aantalartikelenlabel);
            wrapper.Children.Add(communiceerlabel);
            wrapper.Children.Add(leverancierlabel);
            wrapper.Children.Add(loadingimage);

            layout.Children.Add(wrapper);
            layout.Children.Add(buttons);
            Content = layout;
        }

        private void ResetLocalData(object sender, EventArgs e)
        {
            // The alert's result is awaited on the main thread. Only a "Ja" answer, which returns
            // true, clears the table and resets the controls.
            Device.BeginInvokeOnMainThread(async () =>
            {
                var result = await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Waarschuwing", "Weet u zeker dat u de lokale gegevens wilt wissen?", "Ja", "Nee");
                if (result)
                {
                    App.Current.databaseService.CleanProductTable();
                    communiceerlabel.Text = "Er is niets om te communiceren.";
                    communiceerButton.IsEnabled = false;
                    // The margin is also set to zero, so the emptied label leaves no gap above
                    // communiceerlabel.
                    aantalartikelenlabel.Text = string.Empty;
                    aantalartikelenlabel.Margin = new Thickness(0);
                    leverancierlabel.Text = string.Empty;
                    resetButton.IsEnabled = false;
                    leverancierButton.IsEnabled = false;
                    CrossToastPopUp.Current.ShowToastMessage("De lokale gegevens zijn gewist!");
                }
            });
        }

        private void SelectSupplier(object sender, EventArgs e)
        {
            // The page starts with an empty list and an empty identifier and name. If the user
            // closes it without choosing, DoIt therefore sees an empty identifier and clears the
            // label.
            var communicerenleverancierpage = new CommunicerenLeverancierPage(new ObservableCollection<ArtikelInkopenListRow>())
            {
                SupplierIdentifier = string.Empty,
                SupplierName = string.Empty
            };

            // The handler is attached before the push, so the choice is read as soon as the page
            // leaves the screen. Each tap creates a new page with its own subscription.
            communicerenleverancierpage.Disappearing += DoIt;
                Device.BeginInvokeOnMainThread(async () =>
            {
                await Navigation.PushAsync(communicerenleverancierpage, false);
            });
        }

        private void DoIt(object sender, EventArgs eventArgs)
        {
            // Reads the result from the page that raised Disappearing. The cast relies on DoIt
            // being attached only in SelectSupplier, to a CommunicerenLeverancierPage.
            if( string.IsNullOrEmpty(((CommunicerenLeverancierPage)sender).SupplierIdentifier))
            {
                SupplierIdentifier = string.Empty;
                leverancierlabel.Text = string.Empty;
                return;
            }

            SupplierIdentifier = ((CommunicerenLeverancierPage)sender).SupplierIdentifier;
            var formattedString = new FormattedString();

            formattedString.Spans.Add(new Span { Text = "De artikelen worden ingekocht bij leverancier  ", FontSize = 16 });
            formattedString.Spans.Add(new Span
            {
                Text = ((CommunicerenLeverancierPage)sender).SupplierName,
                FontAttributes = FontAttributes.Bold, FontSize = 16
            });

            leverancierlabel.FormattedText = formattedString;
        }

        private void SendDataToServer(object sender, EventArgs e)
        {
            // Disabled at once, so a second tap cannot start a second send.
            communiceerButton.IsEnabled = false;
            // The whole send runs on a thread-pool thread. Every change to a control is posted
            // back to the main thread instead of being made here.
            Task.Run(async () =>
            {
                // Connectivity is checked before anything is read from the database. If there is
                // no connection, the branch at the end re-enables the button and shows an alert,
                // and nothing is sent.
                if (DependencyService.Get<IConnectionManager>().IsConnected())
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        loadingimage.IsVisible = true;
                        App.Current.loadingService.ShowLoading(loadingimage);
                        communiceerButton.IsEnabled = false;
                        // Hides the shared back button from ViewService while the send runs. The
                        // block after the try/catch shows it again, whether the send succeeded or
                        // failed.
                        ViewService.backbutton.IsVisible = false;
                    });

                    try
                    {
                        var artikelen = App.Current.databaseService.GetProducts();
                        var name = App.Current.databaseService.GetUser().ScanPageEdited;
                        // Unlisted values, including null, fall to the default case. That case
                        // posts a stock correction just like "Voorraadcontrole", but it leaves
                        // Maximum and Minimum as they are.
                        switch (name)
                        {

                            case "Artikelen bestellen":
                                //Send to orderAdvice endpoint
                                await App.Current.dallatoApiService.SendOrderAdviceArticle(artikelen);
                                break;

                            case "Artikelen inkopen":
                                // Send to orderdelivery endpoint
                                await App.Current.dallatoApiService.SendOrderDeliveryArticle(artikelen, SupplierIdentifier);
                                break;

                            case "Voorraadcontrole":
                                // if it is stockischange it is reset the values of the maximum and minimum to make it work
                                foreach (var artikel in artikelen)
                                {
                                    // These values are cleared on the list that was just read,
                                    // right before it is sent.
                                    artikel.Maximum = null;
                                    artikel.Minimum = null;
                                }

                                await App.Current.dallatoApiService.SendStockCorrection(artikelen);

                                break;

                            default:
                                // Send default endpoint
                                await App.Current.dallatoApiService.SendStockCorrection(artikelen);

                                break;
                        }

                        // This is posted, not awaited, so CleanProductTable below can run before
                        // the toast and the pop happen.
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            CrossToastPopUp.Current.ShowToastMessage("Communicatie is geslaagd.");
                            var stack = this.Navigation.NavigationStack;
                            // Pops only while this page type is on top of the stack, so a page
                            // pushed during the send is not popped by mistake.
                            if (stack.Count > 0 && stack[stack.Count - 1].GetType() == typeof(CommunicerenPage))
                            {
                                await Navigation.PopAsync(false);
                            }
                        });

                        // Reached only if the send call did not throw. On an exception the local
                        // products stay in place, so a retry sends the same data again.
                        App.Current.databaseService.CleanProductTable();
                    }
                    catch (Exception)
                    {
                        // Catches exceptions from the database reads and from any send call.
                        // Re-enabling the button lets the user try again.
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            communiceerButton.IsEnabled = true;
                            await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Error", "Er is een error opgetreden tijdens het communiceren.", "OK");
                        });
                    }

                    // Runs after both the success path and the catch. Hiding loadingimage lets
                    // OnBackButtonPressed allow leaving the page again.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        loadingimage.IsVisible = false;
                        ViewService.backbutton.IsVisible = true;
                    });
                }
                else
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        communiceerButton.IsEnabled = true;
                        await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Error", "U bent niet verbonden met het internet.", "OK");
                    });
                }
            });
        }

        // Standard back button pop for Android Hardware Button
        protected override bool OnBackButtonPressed()
        {
            // Returning true below consumes the hardware back press at once, and the decision
            // whether to leave is made later, inside this main-thread callback.
            Device.BeginInvokeOnMainThread(async () =>
            {
                // loadingimage is visible only between the start of a connected send and the
                // cleanup after it, so it marks a send in progress.
                if (loadingimage.IsVisible)
                {
                    await this.DisplayAlert("Error", "Wacht alstublieft tot de gegevens zijn verzonden.", "OK");
                }
                else
                {
                    base.OnBackButtonPressed();
                    // The page pops itself here because the true returned below stops the default
                    // back navigation.
                    await Navigation.PopAsync(false);
                }
            });
            return true;
        }
    }
}
