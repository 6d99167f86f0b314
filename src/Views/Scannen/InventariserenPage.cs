/*
 * A Xamarin.Forms stock-counting page turns scanned or typed EAN codes into count rows (code,
 * quantity, shelf-label flag, sent status). With "Automatisch ophogen" on, each scan adds 1 to a
 * matching row or starts a new row at 1. With it off, the user sets a quantity and confirms with
 * the add button. Every row goes into both articleLines, the current batch, and
 * articlelistpageLines, the full list shown by the list page. When the batch already holds five
 * rows and a new code arrives, those five are sent to the server before the new row is added, and
 * the sent rows are then marked in the full list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;
using GaltaTia.DataModels;
using GaltaTia.Services;
using GaltaTia.ViewModels;

namespace GaltaTia.Views.Scannen
{
    /// <summary>
    /// Holds all counting state for one session: the two row collections, the unsent counter and
    /// the row currently shown in the one-line table, whose BindingContext other methods read back.
    /// </summary>
    public class InventariserenPage : ContentPage
    {
        // Page Controls
        StackLayout layout;
        /// <summary>
        /// Both entries are assigned only when AddEventsToArtikelEntries runs. artikelEntry is the
        /// typed field and starts a lookup when it loses focus. scannenartikelEntry starts a lookup
        /// on every text change while keyboard mode is off.
        /// </summary>
        Entry artikelEntry, scannenartikelEntry;
        /// <summary>
        /// Tapping keyboardImage hands both entries to the utility service; a camera scan sets its
        /// image to the inactive keyboard picture.
        /// </summary>
        Image keyboardImage, loadingImage;
        /// <summary>
        /// eancodeLabel and aantalLabel are built in CreateAutomatischOphogenStack and bound to
        /// eancode and aantal of tableRowLayout's BindingContext; ScanningComplete also writes
        /// their Text directly.
        /// </summary>
        Label automatischOphogenLabel, schaplabelprintenLabel, aantalopvoorraadLabel, eancodeLabel, aantalLabel;
        /// <summary>
        /// Public so other code can read or set the mode; automatic mode starts on and the
        /// shelf-label switch starts off.
        /// </summary>
        public Switch automatischOphogenSwitch, schaplabelprintenSwitch;
        Entry aantalopvoorraadEntry;
        Button toevoegenButton, artikellijstButton, scannenButton;
        ScrollView scroll;

        // Collections
        ObservableCollection<InventariserenListRow> articleLines, articlelistpageLines;

        // Layouts
        StackLayout artikelStack, aantalvoorraadLayout, buttonLayout, labelEntryLayout, InventariserenLayout, plusminusbuttonLayout,
                    schaplabelprintenLabelSwitchLayout, automatischOphogenLabelSwitchLayout, automatischOphogenLayout;

        /// <summary>
        /// Set from outside; on the next OnAppearing the table row is rebound to the batch row with
        /// this code, then the field is cleared.
        /// </summary>
        public InventariserenListRow savedrow;

        /// <summary>
        /// Shows one row; its BindingContext is null until a row is bound, and ToggleSwitch and
        /// OnAppearing use it to know which row is on screen.
        /// </summary>
        public StackLayout tableRowLayout;
        /// <summary>
        /// Code is the inventory code sent with each batch; Name is sent as the user on every line.
        /// </summary>
        private string Code, Name;
        /// <summary>
        /// Mirrors schaplabelprintenSwitch and is copied into each new or updated row.
        /// </summary>
        private bool schaplabelprinten = false;

        /// <summary>
        /// Counts rows added to the current batch; when it is 5, the next new row first sends the
        /// batch and resets it to 0.
        /// </summary>
        int unsentLineCount = 0;

        /// <summary>
        /// Builds the whole control tree in one pass; handlers wired here call ScanningComplete,
        /// ToggleSwitch and CheckIfFormIsFilledIn.
        /// </summary>
        public InventariserenPage(string code, string name)
        {
            Code = code;
            Name = name;

            // The page draws its own navigation bar, so the platform bar is hidden.
            NavigationPage.SetHasNavigationBar(this, false);

            // Page
            layout = new StackLayout
            {
                BackgroundColor = Color.White,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = -0.5,
                Padding = 0
            };

            // Navigation
            layout.Children.Add(App.Current.viewService.CreateNavigation("Inventariseren", Navigation, BackButtonPressed, true, true));

            // Artikel controls
            artikelStack = App.Current.viewService.CreateSimpleArticleEntryLayout(AddEventsToArtikelEntries);

            // Switch Controls
            aantalopvoorraadLabel = App.Current.viewService.CreateDefaultLabel("Aantal op voorraad");
            // Label next to the switch that chooses automatic or manual counting.
            automatischOphogenLabel = App.Current.viewService.CreateDefaultLabel("Automatisch ophogen");

            // Collections
            articleLines = new ObservableCollection<InventariserenListRow>();


            // Controls
            aantalopvoorraadEntry = new FocusedEntry(true)
            {
                Keyboard = Keyboard.Numeric,
                Text = "0",
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };

            // Leaving the quantity field re-runs the form check, so typed text enables or disables
            // the add button.
            aantalopvoorraadEntry.Unfocused += (a, c) =>
            {
                CheckIfFormIsFilledIn();
            };

            loadingImage = new Image
            {
                Source = "loading.png",
                WidthRequest = 20,
                HeightRequest = 20,
                IsVisible = false,
                HorizontalOptions = LayoutOptions.Fill,
            };

            // The plus and minus buttons change the quantity entry and then call
            // CheckIfFormIsFilledIn, like typing does.
            plusminusbuttonLayout = App.Current.viewService.CreatePlusMinusButtonStack(aantalopvoorraadEntry, CheckIfFormIsFilledIn);

            // Starts hidden and fully transparent because automatic mode is on at start;
            // ToggleSwitch fades it in when the mode is switched off.
            aantalvoorraadLayout = new StackLayout
            {
                Spacing = 0,
                Padding = 0,
                IsVisible = false,
                Opacity = 0,
                Children =
                {
                    aantalopvoorraadLabel,
                    aantalopvoorraadEntry,
                    plusminusbuttonLayout
                }
            };

            // Full session list, handed by reference to the list page, so rows added later still
            // appear there.
            articlelistpageLines = new ObservableCollection<InventariserenListRow>();

            // Disabled until CheckIfFormIsFilledIn finds a code, a valid quantity and manual mode.
            toevoegenButton = App.Current.viewService.CreateDefaultButton("Toevoegen");
            toevoegenButton.IsEnabled = false;
            // Adds or updates the row for the typed code with the entered quantity.
            toevoegenButton.Clicked += (a, c) => { AddCountedArticleToArticleList(); };

            artikellijstButton = App.Current.viewService.CreateDefaultButton("Artikellijst");
            // Opens the list page with the shared full list and this page itself.
            artikellijstButton.Clicked += async (a, c) =>
            {
                // Passes the constructor's code and name, which match the stored Code and Name.
                await Navigation.PushAsync(new InventariserenListPage(code, name, articlelistpageLines, this), false);
            };

            scannenButton = App.Current.viewService.CreateDefaultButton("Scannen");
            // Starts the scanner; the scanned code returns through ScanningComplete.
            scannenButton.Clicked += async (a, c) => 
            {
                // ScanningComplete's third argument tells whether the code came from the camera.
                await ScannerService.StartScanning(Navigation, "Inventariseren", ScanningComplete);
            };

            // Schaplabel printen controls
            schaplabelprintenLabel = App.Current.viewService.CreateDefaultLabel("Schaplabel printen");

            // Shelf-label switch; automatic scans turn it off again after each scan.
            schaplabelprintenSwitch = new Switch
            {
                HorizontalOptions = LayoutOptions.End,
                Scale = 1.5,
                Margin = new Thickness(0, 0, 10, 0),
                IsToggled = false
            };

            // Keeps the schaplabelprinten field equal to the switch state.
            schaplabelprintenSwitch.Toggled += (a, c) =>
            {
                if (schaplabelprintenSwitch.IsToggled)
                {
                    schaplabelprinten = true;
                }
                else
                {
                    schaplabelprinten = false;
                }
            };

            schaplabelprintenLabelSwitchLayout = new StackLayout
            {
                Margin = new Thickness(0,10,0,20),
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    schaplabelprintenLabel,
                    schaplabelprintenSwitch
                }
            };

            // Automatisch ophogen controls

            automatischOphogenSwitch = new Switch
            {
                HorizontalOptions = LayoutOptions.End,
                Scale = 1.5,
                Margin = new Thickness(0, 0, 10, 0),
                IsToggled = true
            };


            // By the time this handler runs, IsToggled already holds the new state, which
            // ToggleSwitch relies on.
            automatischOphogenSwitch.Toggled += (a, c) =>
            {
                ToggleSwitch(automatischOphogenSwitch.IsToggled);
            };

            // Add, list and scan buttons, pinned to the bottom of the scroll content.
            buttonLayout = new StackLayout
            {
                VerticalOptions = LayoutOptions.End,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(20, 0, 20, 20),
                Spacing = 0,
                Children =
                {
                    toevoegenButton,
                    artikellijstButton,
                    scannenButton
                }
            };

            // Row with the mode label and its switch.
            automatischOphogenLabelSwitchLayout = new StackLayout
            {
                Margin = new Thickness(0, 10, 0, 20),
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    automatischOphogenLabel,
                    automatischOphogenSwitch
                }
            };

            // Builds the one-row table and assigns eancodeLabel, aantalLabel and tableRowLayout,
            // which later methods use.
            automatischOphogenLayout = CreateAutomatischOphogenStack();


            // Form area: article entry, both switches, the manual quantity block and the automatic
            // row table, in that order.
            labelEntryLayout = new StackLayout
            {
                Padding = new Thickness(20),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0,
                Children =
                {
                    artikelStack,
                    schaplabelprintenLabelSwitchLayout,
                    automatischOphogenLabelSwitchLayout,
                    aantalvoorraadLayout,
                    automatischOphogenLayout
                }
            };

            // Form above, buttons below.
            InventariserenLayout = new StackLayout
            {
                Padding = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0,
                Children =
                {
                    labelEntryLayout,
                    buttonLayout
                }
            };


            // Scrolls the form when it is taller than the screen.
            scroll = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            // The scroll view holds the whole form and button stack.
            scroll.Content = InventariserenLayout;

            // Added after the navigation bar, so it sits below it.
            layout.Children.Add(scroll);

            // The page shows only after this assignment.
            Content = layout;
        }

        /// <summary>
        /// Handles one code from the camera, the scanner entry or the typed entry. In automatic
        /// mode it increments or creates a row at once. In manual mode it only loads the code and
        /// any existing quantity into the form for the add button.
        /// </summary>
        public void ScanningComplete(string eancode, string page, bool scanningfromcamera)
        {
            // Automatic mode: the row changes immediately, without the add button.
            if (automatischOphogenSwitch.IsToggled)
            {
                // GetProduct searches only the current batch, so a code from a sent batch is
                // treated as new.
                InventariserenListRow selectedrow = GetProduct(eancode);

                if (selectedrow != null)
                {
                    // The shelf-label flag only turns on here, never off: a row marked once stays
                    // marked.
                    if (!selectedrow.schaplabelPrinten)
                    {
                        selectedrow.schaplabelPrinten = schaplabelprinten;
                    }
                    // if product exists
                    selectedrow.aantal = (decimal.Parse(selectedrow.aantal, System.Globalization.CultureInfo.InvariantCulture) + decimal.One).ToString();
                    // update product lable
                    eancodeLabel.Text = selectedrow.eancode;
                    // Example: a row at "3" becomes 3 + 1 = 4 and shows "4".
                    aantalLabel.Text = selectedrow.aantal;

                    // Highlight and fade-in show the user that the count changed.
                    App.Current.utilityService.HighlightLabel(aantalLabel);

                    // Opacity is set to 0 first so the fade to 1 is visible each time.
                    tableRowLayout.Opacity = 0;
                    tableRowLayout.FadeTo(1, 1000, Easing.CubicInOut);

                    artikelEntry.Text = string.Empty;
                    // Clearing the scanner entry fires TextChanged with empty text, which the
                    // handler ignores, so the next scan starts on an empty field.
                    scannenartikelEntry.Text = string.Empty;
                }
                else
                {
                    // Send the full batch before this new line goes in, so the batch holds exactly
                    // the previous five. ToList passes a copy, because the list is cleared
                    // straight away while the send is still running. The send marks its rows as
                    // sent once the server took them; until then they stay in the list page's
                    // list, so a failed batch can be sent from there.
                    if (unsentLineCount == 5)
                    {
                        SendDataToServer(articleLines.ToList());
                        // The new row added below becomes the first row of the next batch.
                        unsentLineCount = 0;
                        // The batch list is cleared, so a code from an earlier batch is not found
                        // again. Scanning it again starts a new line at 1.
                        articleLines.Clear();
                    }

                    // if product doesnt exist
                    var row = new InventariserenListRow()
                    {
                        eancode = eancode,
                        status = false,
                        aantal = "1",
                        schaplabelPrinten = schaplabelprinten
                    };
                    // The row goes into the batch and into the full list as one shared object.
                    articleLines.Add(row);
                    // Added to the full list with status false until a send confirms it.
                    articlelistpageLines.Add(row);
                    // update product lable
                    eancodeLabel.Text = row.eancode;
                    aantalLabel.Text = row.aantal;

                    App.Current.utilityService.HighlightLabel(aantalLabel);

                    tableRowLayout.Opacity = 0;
                    tableRowLayout.FadeTo(1, 1000, Easing.CubicInOut);

                    artikelEntry.Text = string.Empty;
                    scannenartikelEntry.Text = string.Empty;
                    // Counts the new row toward the next batch of five.
                    unsentLineCount++;
                }

                // Resets the switch so the shelf label applies to this scan only.
                schaplabelprintenSwitch.IsToggled = false;
            }
            else
            {
                // Manual mode defaults to quantity 1 and the Toevoegen text; both are replaced
                // below if the code already has a row.
                aantalopvoorraadEntry.Text = "1";
                toevoegenButton.Text = "Toevoegen";

                // Only a row in the current batch is loaded; otherwise the form offers a new row.
                InventariserenListRow selectedrow = GetProduct(eancode);

                if (selectedrow != null)
                {
                    // Shows the existing row in the table.
                    tableRowLayout.BindingContext = selectedrow;

                    // The switch is only turned on here, never off, so a marked row keeps its mark
                    // when loaded.
                    if (selectedrow.schaplabelPrinten)
                    {
                        schaplabelprintenSwitch.IsToggled = true;
                    }

                    // A stored 0 is shown as 1; otherwise the stored count, e.g. "7", is shown for
                    // editing.
                    aantalopvoorraadEntry.Text = (decimal.Parse(selectedrow.aantal, System.Globalization.CultureInfo.InvariantCulture) == decimal.Zero) ? "1" : selectedrow.aantal;

                    if (decimal.Parse(selectedrow.aantal, System.Globalization.CultureInfo.InvariantCulture) > decimal.Zero)
                    {
                        // A positive stored count means the add button overwrites the row, so it
                        // reads Updaten.
                        toevoegenButton.Text = "Updaten";
                    }
                    else
                    {
                        toevoegenButton.Text = "Toevoegen";
                    }
                }

                // Both entries show the code, so AddCountedArticleToArticleList reads it from
                // artikelEntry.
                artikelEntry.Text = eancode;
                scannenartikelEntry.Text = eancode;

                // Enables the add button when the quantity is valid.
                CheckIfFormIsFilledIn();
            }

            // A camera scan switches to keyboard mode: the typed entry shows and the scanner entry
            // hides.
            if (scanningfromcamera)
            {
                keyboardImage.Source = "keyboardnotactive.png";

                artikelEntry.IsVisible = true;

                UtilityService.keyboardactive = true;

                scannenartikelEntry.IsVisible = false;
            }

            // Without keyboard mode, focus goes back to the scanner entry so the next hardware
            // scan lands there; the Unfocus first makes Focus take effect again.
            if (!UtilityService.keyboardactive)
            {
                scannenartikelEntry.Unfocus();
                scannenartikelEntry.Focus();
            }
        }

        /// <summary>
        /// Called with the code of a deleted row; matches the exact code only, without GetProduct's
        /// padding or UPC rules.
        /// </summary>
        public void RemoveDeletedArticle(string eancode)
        {
            // A row of a batch whose send failed, or one set to 0, is no longer in the current
            // batch: then only the list page held it.
            if (articleLines.Remove(articleLines.Where(x => x.eancode == eancode).FirstOrDefault()))
            {
                // Only a removal from the current batch lowers the counter; when FirstOrDefault
                // gives null, Remove returns false and the count stays.
                unsentLineCount--;
            }
        }

        /// <summary>
        /// Empties the current batch only; articlelistpageLines keeps its rows.
        /// </summary>
        public void ClearArticleLines()
        {
            articleLines.Clear();
        }

        /// <summary>
        /// Saves the manual form. An existing batch row gets the typed quantity and the current
        /// shelf-label state, and at 0 it leaves the batch but stays in the full list. A new code
        /// is added only with a quantity above 0. The form is always reset afterward.
        /// </summary>
        void AddCountedArticleToArticleList()
        {
            InventariserenListRow product = GetProduct(artikelEntry.Text);

            if (product != null)
            {
                // Stores the entry text as typed; the add button is only enabled when that text
                // parsed as a number of 0 or more.
                product.aantal = aantalopvoorraadEntry.Text;

                // Unlike automatic mode, this can also clear the shelf-label flag.
                product.schaplabelPrinten = schaplabelprinten;

                if (decimal.Parse(product.aantal, System.Globalization.CultureInfo.InvariantCulture) == decimal.Zero)
                {
                    articleLines.Remove(product);
                }
            }
            else
            {
                // A new code with quantity 0 adds nothing.
                if (decimal.Parse(aantalopvoorraadEntry.Text, System.Globalization.CultureInfo.InvariantCulture) > decimal.Zero)
                {
                    // Same batch rule as automatic mode: five rows waiting means send them first,
                    // then start a new batch.
                    if (unsentLineCount == 5)
                    {
                        SendDataToServer(articleLines.ToList());
                        unsentLineCount = 0;
                        articleLines.Clear();
                    }

                    var row = new InventariserenListRow()
                    {
                        eancode = artikelEntry.Text,
                        aantal = aantalopvoorraadEntry.Text,
                        status = false,
                        schaplabelPrinten = schaplabelprinten
                    };

                    // The table shows the new row so the user sees what was added.
                    tableRowLayout.BindingContext = row;

                    articleLines.Add(row);
                    articlelistpageLines.Add(row);

                    // Counts the new row toward the batch of five.
                    unsentLineCount++;
                }
            }

            // Runs after both outcomes, including when nothing was added.
            ResetPage();
        }

        /// <summary>
        /// Returns the form to its empty state and focuses the entry that matches the current
        /// keyboard mode.
        /// </summary>
        void ResetPage()
        {
            toevoegenButton.IsEnabled = false;

            artikelEntry.Text = "";
            scannenartikelEntry.Text = "";
            // Quantity "0" with an empty code keeps the add button disabled until a new code
            // arrives.
            aantalopvoorraadEntry.Text = "0";
            toevoegenButton.Text = "Toevoegen";

            if (UtilityService.keyboardactive)
            {
                artikelEntry.Focus();
            }
            else
            {
                scannenartikelEntry.Focus();
            }
        }

        /// <summary>
        /// Swaps the visible block between the manual quantity editor and the automatic row table,
        /// with fades.
        /// </summary>
        public void ToggleSwitch(bool toggled)
        {
            // Switching to automatic mode: clear and focus the scanner entry, then hide the
            // quantity editor.
            if (toggled)
            {
                scannenartikelEntry.Text = string.Empty;
                scannenartikelEntry.Focus();
                // ContinueWith can run off the UI thread, so the layout changes are posted back to
                // the main thread.
                aantalvoorraadLayout.FadeTo(0, 250, Easing.Linear).ContinueWith(t => 
                { 
                    Device.BeginInvokeOnMainThread(() => 
                    { 
                        aantalvoorraadLayout.IsVisible = false;
                        // Gives the collapsed table its height back.
                        automatischOphogenLayout.HeightRequest = 100;

                        if (tableRowLayout != null && tableRowLayout.BindingContext != null)
                        {
                            // Rebinds to the current batch row with the same code; when that row
                            // has left the batch, GetProduct returns null and the table goes
                            // empty.
                            tableRowLayout.BindingContext = GetProduct(((InventariserenListRow)tableRowLayout.BindingContext).eancode);
                        }

                        automatischOphogenLayout.FadeTo(1, 250, Easing.Linear); 
                    }); 
                });

                // The add button is only for manual mode.
                toevoegenButton.IsEnabled = false;
            }
            else
            {
                // Switching to manual mode: the type check guards the cast before the shown row is
                // reloaded.
                if (tableRowLayout.BindingContext != null && (tableRowLayout.BindingContext).GetType() == typeof(InventariserenListRow))
                {
                    // The switch is already off, so ScanningComplete takes its manual branch and
                    // loads this row's quantity into the form.
                    ScanningComplete(((InventariserenListRow)tableRowLayout.BindingContext).eancode, "Inventariseren", false);
                }
                else
                {
                    // With no row shown, the form starts at quantity 1.
                    aantalopvoorraadEntry.Text = "1";
                    scannenartikelEntry.Focus();
                }

                automatischOphogenLayout.FadeTo(0, 250, Easing.Linear).ContinueWith(t =>
                {
                    Device.BeginInvokeOnMainThread(() => 
                    { 
                        // HeightRequest 0 collapses the hidden table so it takes no space.
                        automatischOphogenLayout.HeightRequest = 0;
                        aantalvoorraadLayout.IsVisible = true;
                        aantalvoorraadLayout.FadeTo(1, 250, Easing.Linear);
                    });
                });

                // Re-checks the form after the mode change so the button matches the new state.
                CheckIfFormIsFilledIn();
            }
        }
        
        /// <summary>
        /// Callback from the article-entry layout builder: it stores the created entries and image
        /// in the page's fields and wires their events, so later methods depend on it having run.
        /// </summary>
        void AddEventsToArtikelEntries(Entry ScannenEntry, Entry ArtikelEntry, Image KeyboardImage)
        {
            keyboardImage = KeyboardImage;
            scannenartikelEntry = ScannenEntry;
            artikelEntry = ArtikelEntry;

            scannenartikelEntry.TextChanged += (a, c) =>
            {
                // Every text change is treated as a full scan, but only in scanner mode and only
                // for non-empty text in an enabled entry.
                if (scannenartikelEntry.Text != string.Empty && scannenartikelEntry.IsEnabled && !UtilityService.keyboardactive)
                {
                    ScanningComplete(scannenartikelEntry.Text, "Inventariseren", false);
                }
            };

            // In keyboard mode a typed code is processed when the field loses focus; an empty
            // field only disables the add button.
            artikelEntry.Unfocused += (a, c) =>
            {
                if (!string.IsNullOrEmpty(artikelEntry.Text))
                {
                    ScanningComplete(artikelEntry.Text, "Inventariseren", false);
                }
                else
                {
                    toevoegenButton.IsEnabled = false;
                }

            };

            // A single tap hands the image and both entries to the utility service.
            keyboardImage.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() =>
                {
                    App.Current.utilityService.KeyboardPressed(keyboardImage, artikelEntry, scannenartikelEntry);
                }),
                NumberOfTapsRequired = 1
            });
        }

        /// <summary>
        /// Finds a current-batch row for a code written in another length or format. It tries the
        /// exact code, then zero-padded to 13, then to 8, then the last 8 of a 13 form that starts
        /// with five zeros, then a UPC-A/UPC-E conversion. Example: scanned "12345670" finds a
        /// stored "0000012345670" at the 13-padding step, and scanned "0000012345670" finds a
        /// stored "12345670" at the Substring(5) step. Returns null when nothing matches.
        /// </summary>
        private InventariserenListRow GetProduct(string Eancode)
        {
            InventariserenListRow Article = (
                            from x in articleLines
                            where x.eancode == Eancode
                            select x).FirstOrDefault();

            // PadLeft never shortens, so codes longer than 13 are only matched exactly.
            if (Article == null && Eancode.Length < 13)
            {
                Article = (
                            from x in articleLines
                            where x.eancode == Eancode.PadLeft(13, '0')
                            select x).FirstOrDefault();
            }

            if (Article == null && Eancode.Length < 8)
            {
                Article = (
                            from x in articleLines
                            where x.eancode == Eancode.PadLeft(8, '0')
                            select x).FirstOrDefault();
            }

            if (Article == null && Eancode.PadLeft(13, '0').StartsWith("00000"))
            {
                Article = (
                            from x in articleLines
                            where x.eancode == Eancode.PadLeft(13, '0').Substring(5)
                            select x).FirstOrDefault();
            }

            // Last attempt: convert between short and long UPC forms and look up the result.
            if (Article == null)
            {
                string UPC = string.Empty;

                if (Eancode.Length <= 8)
                {
                    // Example: "1245617" pads to "01245617" and GetUPC_A gives "0012100004567".
                    UPC = GetUPC_A(Eancode.PadLeft(8, '0'));
                }
                else if (Eancode.PadLeft(13, '0').StartsWith("00000"))
                {
                    UPC = GetUPC_A(Eancode.PadLeft(13, '0').Substring(5));
                }
                else
                {
                    UPC = GetUPC_E(Eancode.PadLeft(13, '0'));
                }

                // An empty result means no conversion applied, so no search is made.
                if(!string.IsNullOrEmpty(UPC))
                {
                    Article = (
                                from x in articleLines
                                where x.eancode == UPC
                                select x).FirstOrDefault();
                }
            }

            return Article;
        }

        /// <summary>
        /// Builds the automatic-mode table: a header, a line under it and one row whose labels bind
        /// to eancode and aantal.
        /// </summary>
        StackLayout CreateAutomatischOphogenStack()
        {
            var opVoorraadLabel = App.Current.viewService.CreateDefaultLabel("Op Voorraad");
            opVoorraadLabel.HorizontalOptions = LayoutOptions.End;
            opVoorraadLabel.HorizontalTextAlignment = TextAlignment.End;
            opVoorraadLabel.Margin = new Thickness(0,0,4,0);

            var headStack = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = 0,
                HeightRequest = 30,
                MinimumHeightRequest = 30,
                Spacing = 0,
                Children =
                    {
                        App.Current.viewService.CreateDefaultLabel("Eancode"),
                        opVoorraadLabel
                    }
            };

            // Separator line under the header.
            var headerline = App.Current.viewService.CreateSeperator(false, 3);

            headerline.Margin = new Thickness(4, 0);

            eancodeLabel = new Label
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                LineBreakMode = LineBreakMode.NoWrap,
                Margin = new Thickness(4, 0, 0, 0),
                FontSize = 18,
                VerticalTextAlignment = TextAlignment.Center,
            };

            // Bound so rebinding tableRowLayout is enough to show another row.
            eancodeLabel.SetBinding(Label.TextProperty, "eancode");

            aantalLabel = new Label
            {
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Margin = new Thickness(15, 0, 15, 0),
                WidthRequest = 55,
                MinimumWidthRequest = 55,
                FontSize = 18,
                HorizontalTextAlignment = TextAlignment.End,
            };

            // Shows the count of the bound row.
            aantalLabel.SetBinding(Label.TextProperty, "aantal");

            // Its BindingContext decides which row is shown.
            tableRowLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HeightRequest = 30,
                MinimumHeightRequest = 30,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = 0,
                Spacing = 0,
                Children = {
                    eancodeLabel,
                    aantalLabel
                }
            };

            // Returned to the constructor as automatischOphogenLayout.
            return new StackLayout
            {
                IsVisible = true,
                Children = {
                     headStack,
                     headerline,
                     tableRowLayout
                }
            };
        }

        /// <summary>
        /// Shortens a 12-digit code, or a 13-digit one with a leading 0, to 8 digits when digits 3
        /// to 7 are "10000". Example: "0012100004567" becomes "012100004567", and digits 1, 2, 8,
        /// 9, 10, then "1", then digit 11 give "1245617", padded to "01245617". Other inputs give
        /// an empty string.
        /// </summary>
        string GetUPC_E(string UPC_A_Or_Ean13)
        {
            if (UPC_A_Or_Ean13.Length == 13 && UPC_A_Or_Ean13.First() == '0')
            {
                UPC_A_Or_Ean13 = UPC_A_Or_Ean13.Substring(1, 12);
            }

            if (UPC_A_Or_Ean13.Length == 12)
            {
                if (UPC_A_Or_Ean13.Substring(3, 5) == "10000")
                {
                    string result = UPC_A_Or_Ean13[1].ToString() + UPC_A_Or_Ean13[2].ToString() + UPC_A_Or_Ean13[8].ToString() + UPC_A_Or_Ean13[9].ToString() + UPC_A_Or_Ean13[10].ToString() + "1" + UPC_A_Or_Ean13[11].ToString();

                    while (result.Length < 8)
                    {
                        result = "0" + result;
                    }
                    return result;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Reverse of GetUPC_E: an 8-digit code starting with 0 loses that 0, and a 7-digit code
        /// whose digit 5 is "1" expands. Example: "01245617" gives "12" + "10000" + "456" + "7" =
        /// 11 digits, padded to "0012100004567". Other inputs give an empty string.
        /// </summary>
        string GetUPC_A(string UPC_E_Or_Ean8)
        {

            if (UPC_E_Or_Ean8.Length == 8 && UPC_E_Or_Ean8.First() == '0')
            {
                UPC_E_Or_Ean8 = UPC_E_Or_Ean8.Substring(1, 7);
            }

            if (UPC_E_Or_Ean8.Length == 7)
            {
                if (UPC_E_Or_Ean8.Substring(5, 1) == "1")
                {
                    string result = UPC_E_Or_Ean8[0].ToString() + UPC_E_Or_Ean8[1].ToString() + "10000" + UPC_E_Or_Ean8[2].ToString() + UPC_E_Or_Ean8[3].ToString() + UPC_E_Or_Ean8[4].ToString() + UPC_E_Or_Ean8[6].ToString();

                    while (result.Length < 13)
                    {
                        result = "0" + result;
                    }
                    return result;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// The button is enabled only in manual mode, with a code entered and a quantity of at
        /// least zero. Text that is not a number leaves it disabled.
        /// </summary>
        void CheckIfFormIsFilledIn()
        {
            // Parsing uses the invariant culture, so "2.5" is accepted and text such as "abc"
            // keeps the button disabled.
            if (!string.IsNullOrEmpty(artikelEntry.Text)
                && !string.IsNullOrEmpty(aantalopvoorraadEntry.Text)
                && decimal.TryParse(aantalopvoorraadEntry.Text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal aantal) && aantal >= 0
                && automatischOphogenSwitch.IsToggled == false)
            {
                toevoegenButton.IsEnabled = true;
            }
            else
            {
                toevoegenButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Sends one batch and, on success, marks its rows as sent in the full list. Being async
        /// void, callers continue at once and never see failures; errors show an alert here.
        /// Inside, articleLines means the parameter copy, not the field, so clearing the field does
        /// not touch the batch being sent.
        /// </summary>
        async void SendDataToServer(List<InventariserenListRow> articleLines)
        {
            try
            {
                List<ScannerData> articleLinesToServer = new List<ScannerData>();

                foreach (var line in articleLines)
                {
                    // The shelf-label flag is sent as the text form of the bool.
                    var scannerData = new ScannerData
                    {
                        Eancode = line.eancode,
                        Amount = line.aantal,
                        User = Name,
                        ShelfLabel = line.schaplabelPrinten.ToString()
                    };
                    articleLinesToServer.Add(scannerData);
                }

                // If this call throws, the status update below does not run and the rows stay
                // unsent in the list page.
                await App.Current.dallatoApiService.SendArticleLinesToInvenratisation(Code, articleLinesToServer);

                // Status changes are made on the main thread because the list page's collection is
                // bound to the UI.
                Device.BeginInvokeOnMainThread(async () => {
                    foreach (var line in articlelistpageLines)
                    {
                        if (line.status == false)
                        {
                            // Rows are matched by code, so every unsent row in the full list with
                            // a code from this batch is marked sent.
                            if ((from a in articleLines select a.eancode).Contains(line.eancode))
                            {
                                line.status = true;
                            }
                        }
                    }

                    Plugin.Toast.CrossToastPopUp.Current.ShowToastMessage("Vorige 5 artikelregels verstuurd.");
                });

            }
            catch (Exception)
            {
                // On any failure an error alert is shown on the main thread.
                Device.BeginInvokeOnMainThread(async () => {
                    await Application.Current.MainPage.DisplayAlert("Error", "Er is iets fout gegaan bij het inventariseren", "OK");
                });
            }

        }

        /// <summary>
        /// Asks for confirmation and leaves the page only on Ja.
        /// </summary>
        async void BackButtonPressed()
        {
            if (await Application.Current.MainPage.DisplayAlert("Waarschuwing", "Weet u zeker dat u terug wilt gaan? U verlaat hiermee de inventarisatie.", "Ja", "Nee"))
            {
                await Navigation.PopAsync(false);
            }
        }

        /// <summary>
        /// Returning true stops the default back action; only the dialog can close the page.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            BackButtonPressed();

            return true;
        }

        /// <summary>
        /// Restores focus and the table row when the page shows again, for example after returning
        /// from the list page.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            App.Current.utilityService.FocusOnRightArticleEntry(artikelEntry, scannenartikelEntry);

            if (savedrow != null)
            {
                // The row is looked up again in the current batch; if it is no longer there, the
                // binding becomes null.
                tableRowLayout.BindingContext = GetProduct(savedrow.eancode);

                savedrow = null;
            }

            // With no row shown, the form is reset to its empty state.
            if (tableRowLayout != null && tableRowLayout.BindingContext == null)
            {
                ResetPage();
            }
        }
    }
}
