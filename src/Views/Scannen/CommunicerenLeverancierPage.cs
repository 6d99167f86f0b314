/*
 * Lets the user search suppliers with a filter text and pick one, storing its identifier and name
 * in public properties before the page pops itself. The constructor builds the layout and runs
 * TypingComplete with an empty filter; later searches start when the filter entry loses focus
 * after its text changed. TypingComplete fetches suppliers off the UI thread, then on the main
 * thread rebuilds the Suppliers dictionary and the picker's name list in the same loop.
 * SelectSupplier reads both dictionary collections by the picker's index, and the back key is
 * refused while the loading image is visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GaltaTia.Interfaces;
using GaltaTia.DataModels;
using GaltaTia.Services;
using Xamarin.Forms;
using System.Collections.ObjectModel;
using GaltaTia.ViewModels;
using Application = Xamarin.Forms.Application;

namespace GaltaTia.Views.Scannen
{
    public class CommunicerenLeverancierPage : ContentPage
    {
        /// <summary>
        /// Set together with SupplierName just before the page pops; both stay empty if the user
        /// leaves by the back key.
        /// </summary>
        public string SupplierIdentifier { get; set; }

        public string SupplierName { get; set; }

        private Entry filterEntry;
        private Button selecterenButton;
        private Image loadingimage;
        /// <summary>
        /// Raised by any text change and cleared on every unfocus, so leaving the entry without
        /// editing starts no new search.
        /// </summary>
        private bool filterchanged;
        private Picker leveranciersPicker;
        private ObservableCollection<ArtikelInkopenListRow> ArtikelInkopen;
        /// <summary>
        /// Maps supplier identifier to name; FillSuppliers fills it in the same loop as the
        /// picker's names, and SelectSupplier reads its keys and values by picker index.
        /// </summary>
        private Dictionary<string, string> Suppliers { get; set; }
        private StackLayout layout, leverancierStack, buttonStack, leveranciersStack;

        public CommunicerenLeverancierPage(ObservableCollection<ArtikelInkopenListRow> artikelInkopen)
        {
            NavigationPage.SetHasNavigationBar(this, false);

            ArtikelInkopen = artikelInkopen;

            SupplierIdentifier = string.Empty;
            SupplierName = string.Empty;

            Suppliers = new Dictionary<string, string>();

            layout = new StackLayout()
            {
                BackgroundColor = Color.White,
                Spacing = -0.5,
                Padding = 0,
            };

            layout.Children.Add(App.Current.viewService.CreateNavigation("Leverancier selecteren", this.Navigation));

            loadingimage = new Image()
            {
                Source = "loading.png",
                WidthRequest = 40,
                HeightRequest = 40,
                Margin = new Thickness(10),
                IsVisible = false,
                HorizontalOptions = LayoutOptions.CenterAndExpand
            };

            selecterenButton = App.Current.viewService.CreateDefaultButton("Selecteren");
            // Evaluated once here; the button is not re-enabled if articles are added to the
            // collection later.
            selecterenButton.IsEnabled = ArtikelInkopen.Count > 0;
            selecterenButton.Clicked += SelectSupplier;

            // filterEntry and leveranciersPicker are set only when the view service invokes
            // AddEventsToEntries with its entry and picker.
            leverancierStack = App.Current.viewService.CreateSupplierEntryLayout(AddEventsToEntries);

            buttonStack = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.End,
                Padding = new Thickness(20),
                Spacing = 0,
                Children =
                    {
                        selecterenButton
                    }
            };

            leveranciersStack = new StackLayout()
            {
                Padding = new Thickness(20),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0
            };

            leveranciersStack.Children.Add(loadingimage);

            layout.Children.Add(leverancierStack);
            layout.Children.Add(leveranciersStack);
            layout.Children.Add(buttonStack);
            Content = layout;

            // Initial load with an empty filter; later loads come from the unfocus handler, which
            // skips empty text.
            TypingComplete(string.Empty);
        }

        private void AddEventsToEntries(Entry LeverancierEntry, Picker LeveranciersPicker)
        {
            filterEntry = LeverancierEntry;
            leveranciersPicker = LeveranciersPicker;

            filterEntry.TextChanged += (sender, e) => { filterchanged = true; };

            filterEntry.Unfocused += (sender, e) =>
            {
                // Searches only after an edit, with non-empty text, an enabled entry and no back
                // press under way, so leaving the page does not start a fetch.
                if (filterchanged && !string.IsNullOrEmpty(filterEntry.Text) && filterEntry.IsEnabled && !ViewService.backbuttonpressed)
                {
                    TypingComplete(filterEntry.Text);
                }

                filterchanged = false;
            };
        }

        /// <summary>
        /// Being async void, its callers continue without waiting for the fetch; the visible
        /// loading image is what marks a load in progress.
        /// </summary>
        public async void TypingComplete(string leverancier)
        {
            loadingimage.IsVisible = true;

            App.Current.loadingService.ShowLoading(loadingimage);

            if (DependencyService.Get<IConnectionManager>().IsConnected())
            {
                // The request runs on the thread pool, and every change to the image, dictionary
                // or picker is marshalled back to the main thread.
                await Task.Run(async () =>
                {
                    try
                    {
                        var suppliers = await App.Current.dallatoApiService.GetSupplier(leverancier);

                        // Awaited, so a failure to fill the list goes to the error path below.
                        await Device.InvokeOnMainThreadAsync(() =>
                        {
                            loadingimage.IsVisible = false;
                            FillSuppliers(suppliers);
                        });
                    }
                    catch (Exception ex)
                    {
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            loadingimage.IsVisible = false;

                            // Called without a list, it only clears Suppliers and leaves the
                            // picker's old names in place, so SelectSupplier does nothing until a
                            // later fetch succeeds.
                            FillSuppliers();

                            await Application.Current.MainPage.DisplayAlert("Error", ex.Message, "OK");
                        });
                    }
                });
            }
            else
            {
                // When offline nothing loads, so the loading image is hidden and the page can be
                // left.
                loadingimage.IsVisible = false;
                await Application.Current.MainPage.DisplayAlert("Error", "U bent niet verbonden met het internet", "OK");
            }
        }

        private void SelectSupplier(object sender, EventArgs e)
        {
            // SelectedIndex is -1 while no picker item is chosen.
            if (leveranciersPicker.SelectedIndex != -1)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    if (Suppliers.Count != 0)
                    {
                        // ElementAt walks the keys and the values to the same position; e.g. with
                        // suppliers A then B and index 1, both values come from B.
                        SupplierIdentifier = Suppliers.Keys.ElementAt(leveranciersPicker.SelectedIndex);
                        SupplierName = Suppliers.Values.ElementAt(leveranciersPicker.SelectedIndex);
                        await this.Navigation.PopAsync();
                    }
                });
            }
            else
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    App.Current.MainPage.DisplayAlert("Error", "Geen leverancier geselecteerd.", "OK");
                });
            }
        }

        /// <summary>
        /// A duplicate supplier identifier makes Dictionary.Add throw ArgumentException; on the
        /// fetch path the catch in TypingComplete handles it and clears the dictionary.
        /// </summary>
        private void FillSuppliers(List<Supplier> suppliers = null)
        {
            Suppliers.Clear();

            if (suppliers != null)
            {
                List<string> names = new List<string>();

                foreach (var supplier in suppliers)
                {
                    Suppliers.Add(supplier.Identifier, supplier.Name);
                    names.Add(supplier.Name);
                }

                leveranciersPicker.ItemsSource = names;
            }
        }

        /// <summary>
        /// Always reports the press as handled and decides later on the main thread: while loading
        /// it only shows an alert, otherwise it pops without animation and ignores the base
        /// method's result.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (loadingimage.IsVisible)
                {
                    await DisplayAlert("Error", "Wacht alstublieft tot de gegevens opgehaald zijn.", "OK");
                }
                else
                {
                    base.OnBackButtonPressed();
                    await this.Navigation.PopAsync(false);
                }
            });

            return true;
        }
    }
}
