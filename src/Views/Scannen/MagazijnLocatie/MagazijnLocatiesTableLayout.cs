/*
 * Shows the stock locations of one scanned article inside a MagazijnLocatiesBase page and lets the
 * user queue adds, edits and deletes of warehouse and location rows. The constructor builds the
 * layout and loads the shop and location lookups. ScanningComplete loads the rows for an EAN code,
 * and ReapplyListViewSource binds them to the list. The pen, plus and trash icons open or act
 * through a popup that CreatePopUp lays over the host page's Content; confirming or deleting only
 * records the row in CacheService's ToUpdateStockLocations or ToDeleteStockLocations.
 * SyncListWithAPI later sends both queues, and ClosePopUp restores the host content and sets the
 * Communiceren button from the queue counts.
 */
using GaltaTia.CustomControls.DropDown;
using GaltaTia.DataModels;
using GaltaTia.Helpers;
using GaltaTia.Services;
using Plugin.Toast;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace GaltaTia.Views.Scannen.MagazijnLocatie
{
    /// <summary>
    /// Table view embedded in a host page; the host's isModalForm flag decides the icon states, the
    /// extra Annuleren button, the scroll height and whether closing reopens the host's own popup.
    /// </summary>
    public class MagazijnLocatiesTableLayout : ContentView
    {
        /// <summary>
        /// Outer container, the body stack and the scroll around the list; all are created in
        /// FillPageLayout, which also sets them as this view's Content.
        /// </summary>
        private StackLayout _layout;
        private StackLayout _bodyContent;
        private ScrollView _scroll;

        private StackLayout _iconButtonsLayout;
        /// <summary>
        /// Its text and enabled state are recomputed from the two cache queues in ClosePopUp and
        /// Active.
        /// </summary>
        private Button _communicerenButton;
        private Button _annulerenButton;
        /// <summary>
        /// Each icon's IsEnabled also serves as the state flag that the Activate and Deactivate
        /// methods test before swapping the image source.
        /// </summary>
        private Image _penImage;
        private Image _plusImage;
        private Image _trashImage;

        private ListView _magezijnListView;

        private DallatoApiService _dallatoApiService;
        /// <summary>
        /// Shop descriptions fill the Magazijn dropdown, and on confirm the chosen description is
        /// mapped back to its ShopCode through this list.
        /// </summary>
        private List<Shop> _listshops;
        /// <summary>
        /// Location codes fill the Locatie dropdown, and on confirm the chosen code is mapped back
        /// to its Location object.
        /// </summary>
        private List<Location> _listAllLocations;
        /// <summary>
        /// Rows of the current scan; this same instance is the list's ItemsSource and is changed in
        /// place by add and delete.
        /// </summary>
        private List<StockLocation> _listStockLocations = new List<StockLocation>();

        //Magazijnlocatie popup page
        private StackLayout _voorraadartikelLayout;
        private StackLayout _popupActionBtnStack;
        /// <summary>
        /// Last scanned code, used in add mode to look up the product when no rows exist yet.
        /// </summary>
        private string _eanCode = "";
        private Label _primairelocatieLabel;
        private Label _popUpheaderLabel;
        /// <summary>
        /// Host page whose Content, layout, isModalForm, ClosePopUp, CreatePopUp and ResetPage this
        /// view reads or calls.
        /// </summary>
        MagazijnLocatiesBase magazijnLocatiesPage;



        /// <summary>
        /// FillPageLayout runs before the awaits, so the controls exist before the lookups arrive;
        /// until both awaits finish, the shop and location lists stay null and the popup cannot be
        /// built from them.
        /// </summary>
        public MagazijnLocatiesTableLayout(MagazijnLocatiesBase magazijnLocatiesPage)
        {
            this.magazijnLocatiesPage = magazijnLocatiesPage;
            _dallatoApiService = App.Current.dallatoApiService;

            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    // Layout comes first so the view shows even if either API call fails and only
                    // the toast appears.
                    FillPageLayout();
                    var user = App.Current.databaseService.GetUser();
                    // Shops are loaded for the API user name of the user stored in the local
                    // database.
                    _listshops = await _dallatoApiService.GetUserDefinition(user.APIUsername);
                    // All locations are loaded once here and reused by every popup this view
                    // opens.
                    _listAllLocations = await _dallatoApiService.GetAllLocations("");

                }
                catch (Exception e)
                {
                    // Shown as the page's other lookups show their failures.
                    CrossToastPopUp.Current.ShowToastMessage(e.Message);
                }


            });
        }

        private void FillPageLayout()
        {

            //This is layout contains the whole page
            _layout = new StackLayout()
            {
                BackgroundColor = Color.White,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = -0.5,
                Padding = 0,

            };

            _communicerenButton = App.Current.viewService.CreateDefaultButton("Communiceren");
            // The button stays disabled until ClosePopUp or Active finds queued changes.
            _communicerenButton.IsEnabled = false;



            // Sends every queued delete and update; see SyncListWithAPI.
            _communicerenButton.Clicked += async (sender, args) =>
            {
                await SyncListWithAPI();
            };

            // Only added to the layout in the modal form, where it closes the host's popup without
            // sending anything.
            _annulerenButton = App.Current.viewService.CreateDefaultButton("Annuleren");
            _annulerenButton.Clicked += async (sender, args) =>
            {
                magazijnLocatiesPage.ClosePopUp();
            };

            // Pen starts grey and disabled; selecting a row turns it blue and enables it.
            _penImage = new Image()
            {
                Source = "pen_dark_grey.png",
                WidthRequest = 32,
                HeightRequest = 32,
                Margin = new Thickness(3, 0),
                HorizontalOptions = LayoutOptions.Fill,
                IsEnabled = false
            };

            // In the modal form adding is possible at once; otherwise the plus waits for
            // ReapplyListViewSource or Active(true) to enable it.
            _plusImage = new Image()
            {
                Source = magazijnLocatiesPage.isModalForm ? "plus_circle_blue.png" : "plus_circle_dark_grey",
                WidthRequest = 32,
                HeightRequest = 32,
                Margin = new Thickness(3, 0),
                HorizontalOptions = LayoutOptions.Fill,
                IsEnabled = magazijnLocatiesPage.isModalForm
            };

            _trashImage = new Image()
            {
                Source = "trash_alt_dark_grey.png",
                WidthRequest = 32,
                HeightRequest = 32,
                Margin = new Thickness(3, 0),
                HorizontalOptions = LayoutOptions.Fill,
                IsEnabled = false
            };

            // Images have no Clicked event, so each icon gets its own tap recognizer.
            TapGestureRecognizer addTapGestureRecognizer = new TapGestureRecognizer();

            addTapGestureRecognizer.Tapped += (s, e) =>
            {
                AddNewLocatie();
            };

            _plusImage.GestureRecognizers.Add(addTapGestureRecognizer);

            TapGestureRecognizer editTapGestureRecognizer = new TapGestureRecognizer();

            editTapGestureRecognizer.Tapped += new EventHandler(PenImageTapGestureTapped);

            _penImage.GestureRecognizers.Add(editTapGestureRecognizer);

            TapGestureRecognizer trashTapGestureRecognizer = new TapGestureRecognizer();

            trashTapGestureRecognizer.Tapped += (s, e) =>
            {
                TrashImageTapped();
            };

            _trashImage.GestureRecognizers.Add(trashTapGestureRecognizer);

            _iconButtonsLayout = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Margin = new Thickness(0, 5),
                Children = { _penImage, _plusImage, _trashImage }
            };


            //Button layout, the cancel button is only added in the modal form
            StackLayout buttonLayout = new StackLayout
            {
                VerticalOptions = LayoutOptions.End,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(20, 0, 20, 0),
                Spacing = 0,
                Children = { _iconButtonsLayout, _communicerenButton }
            };

            // Annuleren sits below Communiceren only when the host is modal.
            if (magazijnLocatiesPage.isModalForm)
            {
                buttonLayout.Children.Add(_annulerenButton);
            }

            // Header columns 0 and 1 line up with the two columns of each row grid in the template
            // below.
            Grid _headerGrid = new Grid();

            Label magazijnHeaderLabel = new Label()
            {
                FontAttributes = FontAttributes.Bold,
                Margin = new Thickness(20, 0, 0, 0),
                Text = "Magazijn",
                TextColor = Color.Black,
                VerticalTextAlignment = TextAlignment.Center,

            };

            Label locatieHeaderLabel = new Label()
            {
                FontAttributes = FontAttributes.Bold,
                Margin = new Thickness(0, 0, 20, 0),
                Text = "Locatie",
                TextColor = Color.Black,
                HorizontalTextAlignment = TextAlignment.Start,
            };

            _headerGrid.Children.Add(magazijnHeaderLabel, 0, 0);
            _headerGrid.Children.Add(locatieHeaderLabel, 1, 0);

            // Each row is a two-column grid showing the row's BranchName and its Location's Code.
            DataTemplate dataTemplate = new DataTemplate(() =>
            {
                Label magazijnCell = new Label()
                {
                    Margin = new Thickness(20, 0, 0, 0),
                    HorizontalTextAlignment = TextAlignment.Start,
                    VerticalTextAlignment = TextAlignment.Center,
                };
                magazijnCell.SetBinding(Label.TextProperty, "BranchName");

                Label locatieCell = new Label()
                {
                    Margin = new Thickness(0, 0, 20, 0),
                    HorizontalTextAlignment = TextAlignment.Start,
                    VerticalTextAlignment = TextAlignment.Center,
                };

                // Nested path binding; the cell shows nothing when Location is null.
                locatieCell.SetBinding(Label.TextProperty, "Location.Code");

                Grid cellGrid = new Grid();

                cellGrid.Children.Add(magazijnCell, 0, 0);

                cellGrid.Children.Add(locatieCell, 1, 0);

                return new ViewCell
                {
                    View = cellGrid
                };
            });



            // The initial 200 height is replaced by ReapplyListViewSource with 50 per row.
            _magezijnListView = new ListView
            {
                ItemTemplate = dataTemplate,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = 200
            };


            // Fires for every property change; the handler acts only when the selection is empty.
            _magezijnListView.PropertyChanged += _magezijnListView_PropertyChanged;

            _magezijnListView.ItemSelected += MagezijnListView_ItemSelected;


            _scroll = new ScrollView()
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = _magezijnListView,
            };

            // The modal form fixes the scroll area at 300 so the list fits inside the host popup.
            if (magazijnLocatiesPage.isModalForm)
            {
                _scroll.HeightRequest = 300;
            }

            _bodyContent = new StackLayout
            {
                Padding = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0,
                Children = { _headerGrid, _scroll, buttonLayout },
            };



            _layout.Children.Add(_bodyContent);
            Content = _layout;

        }



        /// <summary>
        /// Called by the host after a scan. As an async void method it catches every failure itself
        /// and shows it as a toast, leaving the previous rows in place.
        /// </summary>
        public async void ScanningComplete(string eancode)
        {
            try

            {
                _eanCode = eancode;
                // A new list instance replaces the old rows; queued cache entries from an earlier
                // scan stay queued.
                _listStockLocations = await _dallatoApiService.GetStockLocations(eancode, "");
                ReapplyListViewSource();
            }
            catch (Exception e)
            {
                CrossToastPopUp.Current.ShowToastMessage(e.Message);
            }
        }

        private void MagezijnListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Selecting any row makes edit and delete available.
            ActivateEditModeIcons();
        }

        /// <summary>
        /// The list raises PropertyChanged when its selection is cleared, for example by
        /// ClosePopUp. That is where the edit icons are greyed out again.
        /// </summary>
        private void _magezijnListView_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_magezijnListView.SelectedItem == null)
            {
                DeactivateEditModeIcons();
            }
        }

        private void PenImageTapGestureTapped(object sender, EventArgs e)
        {

            // A tap with nothing selected greys both edit icons again and explains why via a
            // toast.
            if (_magezijnListView.SelectedItem == null)
            {
                DeactivateEditModeIcons();
                CrossToastPopUp.Current.ShowToastMessage("Er is geen selectie gemaakt");
                return;
            }

            // The host's own popup must close first, because CreatePopUp takes the host's current
            // Content as the dimmed background.
            magazijnLocatiesPage.ClosePopUp();
            CreatePopUp(true);
        }

        private void ActivateEditModeIcons()
        {
            // Each block checks the current state, so repeated calls change nothing.
            if (!_trashImage.IsEnabled)
            {
                _trashImage.Source = "trash_alt_blue.png";
                _trashImage.IsEnabled = true;
            }

            if (!_penImage.IsEnabled)
            {
                _penImage.Source = "pen_blue.png";
                _penImage.IsEnabled = true;
            }
        }

        private void DeactivateEditModeIcons()
        {

            if (_trashImage.IsEnabled)
            {
                _trashImage.Source = "trash_alt_dark_grey.png";
                _trashImage.IsEnabled = false;
            }

            if (_penImage.IsEnabled)
            {
                _penImage.Source = "pen_dark_grey.png";
                _penImage.IsEnabled = false;
            }
        }

        private void ActivateAddModeIcons()
        {
            if (!_plusImage.IsEnabled)
            {
                _plusImage.Source = "plus_circle_blue.png";
                _plusImage.IsEnabled = true;

            }
        }

        private void DeactivateAddModeIcons()
        {
            if (_plusImage.IsEnabled)
            {
                _plusImage.Source = "plus_circle_dark_grey.png";
                _plusImage.IsEnabled = false;
            }
        }

        private void AddNewLocatie()
        {
            // Same order as for editing: close the host popup, then open an empty add form.
            magazijnLocatiesPage.ClosePopUp();
            CreatePopUp(false);
        }

        private void TrashImageTapped()
        {
            var item = _magezijnListView.SelectedItem as StockLocation;
            if (item == null)
            {
                DeactivateEditModeIcons();
                return;
            }

            // A delete is only queued here. The row disappears from the list at once but stays in
            // the cache until SyncListWithAPI succeeds for it. A row the server never had (RowId
            // 0) only leaves the add queue.
            CacheService.ToUpdateStockLocations.Remove(item);
            // Only rows with a server RowId are queued for deletion on the server.
            if (item.RowId != 0) CacheService.ToDeleteStockLocations.Add(item);
            _listStockLocations.Remove(item);
            ReapplyListViewSource();
            // ClosePopUp clears the selection, which greys the edit icons through PropertyChanged,
            // and recounts the queues for the Communiceren button.
            ClosePopUp();
        }

        /// <summary>
        /// Overlays the form by replacing the host's Content with an AbsoluteLayout that holds the
        /// dimmed old content and the centered popup; ClosePopUp undoes this by putting the host's
        /// layout back.
        /// </summary>
        private void CreatePopUp(bool editmode)
        {
            // The content of page that will be hidden (sent to background)
            View currentPage = magazijnLocatiesPage.Content;

            // now create Popup Layout
            AbsoluteLayout absLayout = new AbsoluteLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.Black
            };

            // Allow user to cancel popup if he/she taps outside popup.
            // This layout covers the entire screen however some part of
            // its area is covered by another layout (which will contain PopUp).
            TapGestureRecognizer closeTapGestureRecognizer = new TapGestureRecognizer
            {
                NumberOfTapsRequired = 1
            };

            closeTapGestureRecognizer.Tapped += (s, e) =>
            {
                ClosePopUp();
            };

            absLayout.GestureRecognizers.Add(closeTapGestureRecognizer);

            // Create the Popup layout
            Grid popupLayout = new Grid();

            //Create the frame
            Frame popUpframe = new Frame()
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                BackgroundColor = Color.White,
                CornerRadius = 12
            };

            //Add button to headerlayout
            StackLayout headerLayout = new StackLayout();

            Button _closePopupBtn = new Button()
            {
                VerticalOptions = LayoutOptions.Center,
                Text = "Close"
            };

            _closePopupBtn.Clicked += (sender, args) =>
            {

                ClosePopUp();
            };

            headerLayout.Children.Add(_closePopupBtn);

            // The body holds the whole form; editmode decides its title and prefilled values.
            popUpframe.Content = CreatePopUpbody(editmode);

            popupLayout.Children.Add(popUpframe);

            // Dim and disable the page in the background
            currentPage.IsEnabled = false;
            currentPage.Opacity = 0.3;

            // Proportional bounds 0,0,1,1 make the dimmed content fill the whole absolute layout.
            AbsoluteLayout.SetLayoutFlags(currentPage, AbsoluteLayoutFlags.All);
            AbsoluteLayout.SetLayoutBounds(currentPage, new Rectangle(0, 0, 1, 1));

            // Center the popup container in the absolute layout
            AbsoluteLayout.SetLayoutFlags(popupLayout, AbsoluteLayoutFlags.PositionProportional);
            // With PositionProportional, 0.5,0.5 centers the popup while AutoSize lets it take its
            // natural size.
            AbsoluteLayout.SetLayoutBounds(popupLayout, new Rectangle(0.5, 0.5, AbsoluteLayout.AutoSize, AbsoluteLayout.AutoSize));

            // Show the popup page
            magazijnLocatiesPage.Content = absLayout;
            absLayout.Children.Add(currentPage);
            absLayout.Children.Add(popupLayout);

        }

        /// <summary>
        /// Builds the add or edit form. Both lookup lists must be loaded and non-empty, since First
        /// is used for the default values and throws on an empty list. The confirm handler writes
        /// the form values into a StockLocation and queues it.
        /// </summary>
        private StackLayout CreatePopUpbody(bool editmode)
        {


            _popUpheaderLabel = App.Current.viewService.CreateDefaultLabel("Locatie " + (editmode ? "wijzigen" : "toevoegen"));
            _popUpheaderLabel.TextColor = Color.FromHex("3f7999");
            _popUpheaderLabel.HorizontalTextAlignment = TextAlignment.Center;
            _popUpheaderLabel.HorizontalOptions = LayoutOptions.Center;

            Label magazijnLabel = new Label()
            {
                Text = "Magazijn",
                FontAttributes = FontAttributes.Bold,

            };

            // The dropdowns hold plain strings; on confirm they are mapped back by equality, so
            // duplicate descriptions or codes resolve to the first match.
            var listLocationStrings = _listAllLocations.Select(x => x.Code).ToList();
            var listShopsStrings = _listshops.Select(x => x.Description).ToList();

            ScDropDown magazijnEntry = new ScDropDown()
            {
                Items = listShopsStrings,
                SelectedValue = listShopsStrings.First()
            };

            StockLocation toEdit = null;

            if (editmode)
            {
                // Edit mode prefills from the selected row, replacing the first-item defaults.
                toEdit = _magezijnListView.SelectedItem as StockLocation;
                magazijnEntry.SelectedValue = toEdit.BranchName;
            }

            Label locatieLabel = new Label()
            {
                Text = "Locatie",
                FontAttributes = FontAttributes.Bold,

            };



            ScDropDown locatieEntry = new ScDropDown()
            {
                Items = listLocationStrings,
                SelectedValue = listLocationStrings.First()
            };

            // Toggle for the row's Primary flag, shown next to the Hoofdlocatie label.
            Switch primairelocatieToggle = new Switch();

            if (editmode)
            {
                locatieEntry.SelectedValue = toEdit.Location.Code;
                primairelocatieToggle.IsToggled = toEdit.Primary;
            }

            _primairelocatieLabel = App.Current.viewService.CreateDefaultLabel("Hoofdlocatie");

            _voorraadartikelLayout = new StackLayout()
            {
                Margin = new Thickness(0, 5),
                Orientation = StackOrientation.Horizontal,
                Children = { _primairelocatieLabel, primairelocatieToggle }
            };

            var annulerenButton = App.Current.viewService.CreateDefaultButton("Annuleren");
            annulerenButton.Clicked += (sender, args) =>
            {
                ClosePopUp();
            };

            // Confirm: in both modes the row ends up in ToUpdateStockLocations, the list is
            // rebound and the popup closes.
            var bevestigenButton = App.Current.viewService.CreateDefaultButton("Bevestigen");
            bevestigenButton.Clicked += async (sender, args) =>
            {
                string locatie = locatieEntry.SelectedValue;
                string magazijnName = magazijnEntry.SelectedValue;
                // The chosen shop description is mapped back to its ShopCode by exact match
                // against the loaded shops.
                var branchIdentifer = _listshops.Where(x => x.Description.Equals(magazijnName)).FirstOrDefault().ShopCode;

                //Update
                if (editmode)
                {
                    // The selected row is read again when confirming, since the popup was built
                    // from it. ClosePopUp clears the selection only after this handler has
                    // finished.
                    toEdit = (_magezijnListView.SelectedItem as StockLocation);
                    toEdit.BranchIdentifier = branchIdentifer;
                    toEdit.BranchName = magazijnName;

                    // The chosen code is mapped back to its Location object; no match leaves
                    // Location null.
                    var selectedLocation = _listAllLocations.Where(x => x.Code == locatie).FirstOrDefault();
                    toEdit.Location = selectedLocation;
                    toEdit.Primary = primairelocatieToggle.IsToggled;

                    CacheService.ToUpdateStockLocations.RemoveAll(x => x == toEdit || (x.RowId != 0 && x.RowId == toEdit.RowId));
                }
                //Add new
                else
                {
                    var selectedLocation = _listAllLocations.Where(x => x.Code == locatie).FirstOrDefault();

                    //Get productId from list
                    var productId = _listStockLocations.FirstOrDefault()?.ProductIdentifier;

                    // With no rows loaded, the product is looked up by the scanned code; a null
                    // result stops here with a toast and the popup stays open.
                    if (!_listStockLocations.Any())
                    {
                        //We need the productId.
                        var result = await _dallatoApiService.GetHiddenApiProductResponseModelAsync(_eanCode, "");
                        if(result == null)
                        {
                            Plugin.Toast.CrossToastPopUp.Current.ShowToastMessage("Artikel kon niet gevonden worden in de producten database");
                            return;
                        }

                        if (productId == null)
                            productId = result.Identifier;
                    }

                    // RowId 0 marks a row the server does not have yet; TrashImageTapped relies on
                    // this.
                    toEdit = new StockLocation
                    {
                        BranchIdentifier = branchIdentifer,
                        BranchName = magazijnName,
                        Location = selectedLocation,
                        RowId = 0,
                        Primary = primairelocatieToggle.IsToggled,
                        ProductIdentifier = productId
                    };

                    // Added to the instance bound to the list, so the rebind below shows it.
                    _listStockLocations.Add(toEdit);

                }


                CacheService.ToUpdateStockLocations.Add(toEdit);

                // Rebinding makes the list show the new or changed values.
                ReapplyListViewSource();
                ClosePopUp();


            };

            _popupActionBtnStack = new StackLayout()
            {
                Margin = new Thickness(0, 5),
                Orientation = StackOrientation.Horizontal,
                Children = { bevestigenButton, annulerenButton }
            };



            return new StackLayout
            {
                Children = {
                _popUpheaderLabel,
                magazijnLabel,
                magazijnEntry,
                locatieLabel,
                locatieEntry,
                _voorraadartikelLayout,
                _popupActionBtnStack,

            }
            };
        }

        /// <summary>
        /// Clearing ItemsSource first makes the list rebuild even though the same list instance is
        /// assigned again. Height is 50 per row, so 4 rows request 200 and an empty list requests
        /// 0.
        /// </summary>
        public void ReapplyListViewSource()
        {
            _magezijnListView.ItemsSource = null;
            _magezijnListView.HeightRequest = _listStockLocations.Count * 50;
            _magezijnListView.ItemsSource = _listStockLocations;
            // A loaded scan makes adding possible, in either form.
            ActivateAddModeIcons();
        }



        /// <summary>
        /// Deletes are sent before updates, one awaited call at a time. Both loops walk a ToList
        /// copy because they remove entries from the cache lists while iterating.
        /// </summary>
        public async Task SyncListWithAPI()
        {

            foreach (var stocklocation in CacheService.ToDeleteStockLocations.ToList())
            {
                StockLocation toDeletItem = stocklocation;
                try
                {
                    var deleteResult = await _dallatoApiService.RemoveStockLocations(toDeletItem, true);

                    // Only a true result clears the entry. A false result keeps it queued for the
                    // next sync, and the count below reports it.
                    if (deleteResult == true)
                        CacheService.ToDeleteStockLocations.Remove(toDeletItem);
                }
                catch (Exception)
                {
                    // The server cannot be reached: the delete waits for the home page's sync.
                    CrossToastPopUp.Current.ShowToastMessage("Failed to Remove item");
                    // The false flag stores the entry as a delete; the update loop passes true.
                    App.Current.databaseService.SaveStockLocationsLocally(toDeletItem, false);
                    CacheService.ToDeleteStockLocations.Remove(toDeletItem);
                }
            }

            foreach (var stocklocation in CacheService.ToUpdateStockLocations.ToList())
            {
                StockLocation toDeletItem = stocklocation;
                try
                {
                    var insertResult = await _dallatoApiService.AddOrUpdateStockLocations(toDeletItem, true);

                    // Any non-null result counts as success. A null result stays in the cache and
                    // is counted in the message below.
                    if (insertResult != null)
                        CacheService.ToUpdateStockLocations.Remove(toDeletItem);
                }
                catch (Exception)
                {
                    // As above: the change waits for the home page's sync.
                    CrossToastPopUp.Current.ShowToastMessage("Failed to Update item");
                    App.Current.databaseService.SaveStockLocationsLocally(toDeletItem, true);
                    CacheService.ToUpdateStockLocations.Remove(toDeletItem);
                }
            }

            // Whatever the two loops left queued is reported as one combined count.
            if (CacheService.ToDeleteStockLocations.Count > 0 || CacheService.ToUpdateStockLocations.Count > 0)
            {
                CrossToastPopUp.Current.ShowToastMessage($"Nog {CacheService.ToUpdateStockLocations.Count + CacheService.ToDeleteStockLocations.Count} update bestaat");

            }

            // After sending, the view is cleared: the popup closes, the list is unbound and adding
            // stays off until the next scan, then the host resets itself.
            ClosePopUp();
            _magezijnListView.ItemsSource = null;
            DeactivateAddModeIcons();
            magazijnLocatiesPage.ResetPage();


            // In the modal form the host's popup closes as the last step.
            if (magazijnLocatiesPage.isModalForm)
            {
                magazijnLocatiesPage.ClosePopUp();
            }
        }

        /// <summary>
        /// Clearing the selection first greys the edit icons through PropertyChanged. The pending
        /// count is then recomputed; for example 2 updates and 1 delete give an enabled
        /// "Communiceren (3 Update)", and an empty queue gives a disabled button with no count.
        /// </summary>
        public void ClosePopUp()
        {
            _magezijnListView.SelectedItem = null;
            magazijnLocatiesPage.layout.Opacity = 1;
            magazijnLocatiesPage.layout.IsEnabled = true;
            magazijnLocatiesPage.Content = magazijnLocatiesPage.layout;

            var deleteTasks = CacheService.ToDeleteStockLocations.ToList();
            var updateTasks = CacheService.ToUpdateStockLocations.ToList().Count + deleteTasks.Count;

            _communicerenButton.IsEnabled = updateTasks > 0;
            _communicerenButton.Text = "Communiceren " + (updateTasks > 0 ? $"({updateTasks} Update)" : "");

            // Restoring the host's layout hides its modal popup, so it is opened again here.
            if (magazijnLocatiesPage.isModalForm)
            {
                magazijnLocatiesPage.CreatePopUp();
            }
        }

        /// <summary>
        /// Called by the host to switch this view on or off. An inactive view keeps its rows but
        /// hides the list with opacity 0, disables adding and turns Communiceren off whatever the
        /// queue holds.
        /// </summary>
        public void Active(bool isActive)
        {
            var deleteTasks = CacheService.ToDeleteStockLocations.ToList();
            var updateTasks = CacheService.ToUpdateStockLocations.ToList().Count + deleteTasks.Count;
            _communicerenButton.IsEnabled = isActive && updateTasks > 0;

            if (isActive)
            {
                ActivateAddModeIcons();
                _magezijnListView.Opacity = 1;
            }
            else
            {
                DeactivateAddModeIcons();
                _magezijnListView.Opacity = 0;
            }

        }

    }
}
