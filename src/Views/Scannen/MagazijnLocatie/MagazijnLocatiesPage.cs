/*
 * Builds a page that looks up an article code, given through the scanner field, the typed field or
 * the camera, and shows the result in a location table and three info labels. The view service
 * builds the header and returns its entries, images, labels and grid through a callback.
 * AddEventsToArtikelEntries stores these controls and wires their events. Every lookup path ends
 * in ScanningComplete, which disables the table, fetches KPI rows and hands the code to the table.
 * It then fills the info labels from the newest row, re-enables the table and clears both entries;
 * on failure ResetPage runs instead and leaves the table disabled.
 */
using GaltaTia.DataModels;
using GaltaTia.Services;
using System;
using System.Collections.Generic;
using ZXing.Net.Mobile.Forms;
using Plugin.Toast;
using Xamarin.Forms;

namespace GaltaTia.Views.Scannen.MagazijnLocatie
{
    public class MagazijnLocatiesPage : MagazijnLocatiesBase
    {
        private StackLayout bodyContent;
        private Entry artikelEntry;
        private Entry scannerartikelEntry;
        private Button scannenButton;
        private Image keyboardImage;
        private Image infoImage;
        /// <summary>
        /// Set by any edit in the typed field and cleared on each unfocus, so leaving the field
        /// only starts a lookup after a real edit.
        /// </summary>
        private bool artikelchanged = false;
        private List<Label> infoArticleLabels;
        private Grid infoArticleGrid;
        private Services.DallatoApiService dallatoApiService;
        private Label lastArticleCode;
        /// <summary>
        /// Newest row of the last lookup, chosen by year and then week; null when no rows came
        /// back.
        /// </summary>
        ProductKPI MostRecentKPI;
        private MagazijnLocatiesTableLayout magazijnLocatiesTableLayout;

        public MagazijnLocatiesPage()
        {
            dallatoApiService = App.Current.dallatoApiService;
            // Layout building is queued onto the main thread rather than run inline in the
            // constructor.
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    FillPageLayout();
                    App.Current.databaseService.GetUser();
                    // Relies on the header callback in FillPageLayout having already set
                    // scannerartikelEntry; otherwise this throws and the catch rethrows it.
                    scannerartikelEntry.Focus();
                }
                catch (Exception)
                {
                    throw;
                }
            });
        }

        private void FillPageLayout()
        {
            NavigationPage.SetHasNavigationBar(this, false);
            layout = new StackLayout()
            {
                BackgroundColor = Color.White,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = -0.5,
                Padding = 0
            };

            Label title = App.Current.viewService.CreateDefaultLabelArticle("Laatse Artikel: ");
            lastArticleCode = App.Current.viewService.CreateDefaultLabel("");

            StackLayout artikelCode = new StackLayout
            {
                Padding = new Thickness(20, 10, 20, 20),
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    title,
                    lastArticleCode
                }
            };
            layout.Children.Add(App.Current.viewService.CreateNavigation("Magazijn locaties", Navigation, BackButtonPressed, true, true));


            // The callback stores whatever entries, images, labels and grid the view service
            // passes, and every later handler reads those page fields.
            StackLayout artikelEntryLayout = App.Current.viewService.CreateArticleEntryLayout((ScannerEntry, ArtikelEntry, KeyboardImage, InfoImage, InfoArticleLabels, InfoArticleGrid) => AddEventsToArtikelEntries(ScannerEntry, ArtikelEntry, KeyboardImage, InfoImage, InfoArticleLabels, InfoArticleGrid));
            Frame headerFrame = new Frame
            {
                Margin = new Thickness(0),
                Padding = new Thickness(20, 10, 20, 0),
                CornerRadius = 0,
                HasShadow = false,
                BackgroundColor = Color.White,
                Content = artikelEntryLayout
            };

            magazijnLocatiesTableLayout = new MagazijnLocatiesTableLayout(this)
            {
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            scannenButton = App.Current.viewService.CreateDefaultButton("Scannen");
            // The table is disabled before the camera opens; ScanningComplete re-enables it only
            // after a successful lookup.
            scannenButton.Clicked += async (a, c) =>
            {
                magazijnLocatiesTableLayout.Active(false);
                await ScannerService.StartScanning(Navigation, "Magazijn locaties", ScanningComplete);
            };

            StackLayout footer = new StackLayout
            {
                VerticalOptions = LayoutOptions.End,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(20, 0, 20, 20),
                Spacing = 0,
                Children =
                {
                    scannenButton
                }
            };

            bodyContent = new StackLayout()
            {
                Padding = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0,
                Children =
                {
                    headerFrame,
                    artikelCode,
                    magazijnLocatiesTableLayout,
                    footer
                }
            };
            layout.Children.Add(bodyContent);

            Content = layout;
        }

        /// <summary>
        /// Pops without animation, and is shared by the header's back arrow and the hardware back
        /// button.
        /// </summary>
        private async void BackButtonPressed()
        {
            await Navigation.PopAsync(false);
        }

        protected override bool OnBackButtonPressed()
        {
            BackButtonPressed();
            // Returning true stops the default back handling, so the page is popped once, by
            // BackButtonPressed.
            return true;
        }

        private void AddEventsToArtikelEntries(Entry ScannerEntry, Entry ArtikelEntry, Image KeyboardImage, Image InfoImage, List<Label> InfoArticleLabels, Grid InfoArticleGrid)
        {
            keyboardImage = KeyboardImage;
            infoImage = InfoImage;
            infoArticleLabels = InfoArticleLabels;
            infoArticleGrid = InfoArticleGrid;

            scannerartikelEntry = ScannerEntry;
            artikelEntry = ArtikelEntry;
            scannerartikelEntry.Focused += App.Current.utilityService.OnEntryFocusedSelectAll;

            artikelEntry.TextChanged += (a, c) =>
            {
                artikelchanged = true;
            };
            scannerartikelEntry.TextChanged += (a, c) =>
            {
                // The non-empty check stops the clearing at the end of ScanningComplete from
                // starting another lookup, and the scanner field is ignored while keyboard mode is
                // active.
                if (scannerartikelEntry.Text != string.Empty && scannerartikelEntry.IsEnabled && !UtilityService.keyboardactive)
                {
                    ScanningComplete(scannerartikelEntry.Text, "Voorraad", false);
                }
            };


            artikelEntry.Unfocused += (a, c) =>
            {
                // A typed code is looked up when the field loses focus, but only after an edit,
                // with text present, while the field is enabled and not during back navigation.
                // Clearing artikelEntry in ScanningComplete sets the flag again, but the
                // empty-text check blocks a lookup.
                if (artikelchanged && !string.IsNullOrEmpty(artikelEntry.Text) && artikelEntry.IsEnabled && !ViewService.backbuttonpressed)
                {
                    magazijnLocatiesTableLayout.Active(false);
                    ScanningComplete(artikelEntry.Text, "Magazijn locaties", false);
                }
                // Reset on every unfocus, whether or not a lookup ran, so the next lookup needs a
                // fresh edit.
                artikelchanged = false;
            };

            artikelEntry.Focused += App.Current.utilityService.OnEntryFocusedSelectAll;

            keyboardImage.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() =>
                {
                    // Drops a pending edit before keyboard mode is switched on, so a later unfocus
                    // does not fire a lookup for it.
                    if (!UtilityService.keyboardactive) { artikelchanged = false; };
                    App.Current.utilityService.KeyboardPressed(keyboardImage, artikelEntry, scannerartikelEntry);
                }),
                NumberOfTapsRequired = 1
            });

            infoImage.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(() =>
                {
                    App.Current.viewService.InfoButtonClicked(infoImage, infoArticleLabels, infoArticleGrid);
                    App.Current.utilityService.KeyboardDisable(keyboardImage, artikelEntry, scannerartikelEntry);
                    App.Current.utilityService.FocusArticleField(artikelEntry, scannerartikelEntry, keyboardImage);
                }),
                NumberOfTapsRequired = 1
            });
        }

        /// <summary>
        /// Any failure, from the API call or the table, is caught below and shown as a toast, and
        /// then the page is reset.
        /// </summary>
        public async void ScanningComplete(string eancode, string page, bool scanningfromcamera)
        {
            try
            {
                lastArticleCode.Text = eancode;
                // Keeps the table disabled while the KPI request is awaited.
                magazijnLocatiesTableLayout.Active(false);
                // Fetches the KPI rows for the code over the period key given here; an exception
                // from this call goes to the catch.
                List<ProductKPI> product = await App.Current.dallatoApiService.GetKPIArticle(eancode, "Afgelopen6WKHJ");
                magazijnLocatiesTableLayout.ScanningComplete(eancode);
                // The label updates are queued on the main thread, so they may land after the
                // lines below have run.
                Device.BeginInvokeOnMainThread(() =>
                {
                    FillMostRecentKPI(product);
                });
                // Selects whatever text is in the scanner field and focuses it before the field is
                // cleared below.
                ReapplyListViewSource();
                // Calling Unfocus and then Focus makes the field gain focus again, so its Focused
                // select-all handler can run.
                if (!UtilityService.keyboardactive)
                {
                    scannerartikelEntry.Unfocus();
                    scannerartikelEntry.Focus();
                }
                // The table is re-enabled only on this success path; the catch leaves it disabled
                // through ResetPage.
                magazijnLocatiesTableLayout.Active(true);
                // Clearing the scanner field fires its TextChanged handler, which the non-empty
                // check ignores.
                artikelEntry.Text = "";
                scannerartikelEntry.Text = "";
            }
            catch (Exception e)
            {
                CrossToastPopUp.Current.ShowToastMessage(e.Message);
                ResetPage();
            }
        }

        /// <summary>
        /// Selects from position 0 over the whole text, for example 13 characters for a 13-digit
        /// code; null text gives a zero-length selection.
        /// </summary>
        public void ReapplyListViewSource()
        {
            scannerartikelEntry.CursorPosition = 0;
            scannerartikelEntry.SelectionLength = (scannerartikelEntry.Text != null) ? scannerartikelEntry.Text.Length : 0;
            scannerartikelEntry.Focus();
        }

        private void FillMostRecentKPI(List<ProductKPI> kpis = null)
        {
            MostRecentKPI = null;
            if (kpis != null)
            {
                foreach (ProductKPI kpi in kpis)
                {
                    // Keeps the latest row: a higher year wins, or a higher week in the same year.
                    // For example, rows (year N, week 50) and (year N+1, week 2) give week 2 of
                    // N+1. The strict comparisons keep the first of two equal rows.
                    if (MostRecentKPI == null || kpi.Year > MostRecentKPI.Year || (kpi.Week > MostRecentKPI.Week && kpi.Year == MostRecentKPI.Year))
                    {
                        MostRecentKPI = kpi;
                    }
                }
            }
            // Expects at least three labels, for description, advice price and supplier; each
            // shows - when there is no row, and the two text labels also show - when their value
            // is an empty string.
            this.infoArticleLabels[0].Text = (MostRecentKPI == null || MostRecentKPI.Description == string.Empty) ? "-" : MostRecentKPI.Description;
            // Formats with two decimals under the current culture, so 12.5 becomes € 12.50 or €
            // 12,50.
            this.infoArticleLabels[1].Text = MostRecentKPI == null ? "-" : string.Format("€ {0:0.00}", Convert.ToDecimal(MostRecentKPI.AdvicePrice));
            this.infoArticleLabels[2].Text = (MostRecentKPI == null || MostRecentKPI.SupplierName == string.Empty) ? "-" : MostRecentKPI.SupplierName;
        }

        /// <summary>
        /// Failure path of ScanningComplete: clears both fields and leaves the table disabled until
        /// the next successful lookup.
        /// </summary>
        public override void ResetPage()
        {
            artikelEntry.Text = string.Empty;
            scannerartikelEntry.Text = string.Empty;
            magazijnLocatiesTableLayout.Active(false);
            App.Current.utilityService.FocusOnRightArticleEntry(artikelEntry, scannerartikelEntry);
        }

        /// <summary>
        /// This page has no pop-up, so both pop-up hooks return at once.
        /// </summary>
        public override void ClosePopUp()
        {
            return;
        }

        public override void CreatePopUp()
        {
            return;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Focus is set again every time the page appears, for example after a page pushed on
            // top of it is popped.
            App.Current.utilityService.FocusOnRightArticleEntry(artikelEntry, scannerartikelEntry);
        }
    }
}
