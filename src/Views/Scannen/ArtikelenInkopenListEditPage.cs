/*
 * Lets the user set the quantity of one purchase list row. The entry starts with the row's
 * quantity, read with the invariant culture so a dot is the decimal point, or with "1" when that
 * value is zero. Each change from the plus and minus stack, and each non-blank value left when the
 * entry loses focus, goes through EditArtikelList. That method writes the text into the row and
 * asks the page directly below in the navigation stack to apply it; a false answer puts "1" back
 * in the entry.
 */
using System;
using System.Globalization;
using GaltaTia.Services;
using GaltaTia.Interfaces;
using GaltaTia.ViewModels;

using Xamarin.Forms;

using Plugin.Clipboard;

using static Xamarin.Forms.Application;

namespace GaltaTia.Views.Scannen
{
    class ArtikelenInkopenListEditPage : ContentPage
    {
        /// <summary>
        /// The row object from the list page, shared with it; EditArtikelList writes the new
        /// quantity straight into it.
        /// </summary>
        private ArtikelInkopenListRow PrintLine;

        private StackLayout layout, plusminusbuttonLayout, aantalLayout, labelentryLayout;
        private Label aantalLabel;
        private Entry aantalEntry;

        public ArtikelenInkopenListEditPage(ArtikelInkopenListRow printLine)
        {
            NavigationPage.SetHasNavigationBar(this, false);
            this.PrintLine = printLine;

            //layout children
            this.layout = new StackLayout
            {
                BackgroundColor = Color.White,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = -0.5,
                Padding = 0
            };

            this.aantalLabel = App.Current.viewService.CreateDefaultLabel("Aantal");
            this.aantalEntry = new Entry
            {
                Keyboard = Keyboard.Numeric,
                Text = "0",
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            // Given the entry and EditArtikelList as the callback for quantity changes.
            this.plusminusbuttonLayout = App.Current.viewService.CreatePlusMinusButtonStack(aantalEntry, EditArtikelList);
            // A typed quantity is passed back the same way.
            this.aantalEntry.Unfocused += (a, c) => { if (!string.IsNullOrWhiteSpace(this.aantalEntry.Text)) EditArtikelList(); };

            this.aantalLayout = new StackLayout()
            {
                Spacing = 0,
                Padding = 0,
                Children = {
                            this.aantalLabel,
                            this.aantalEntry,
                            this.plusminusbuttonLayout
                        }
            };

            this.labelentryLayout = new StackLayout()
            {
                Padding = new Thickness(20),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0,
                Children = {
                            this.aantalLayout
                           }
            };

            this.layout.Children.Add(App.Current.viewService.CreateNavigation("Inkopen zonder order", Navigation, null, true, true));
            this.layout.Children.Add(this.labelentryLayout);
            this.Content = this.layout;

            //Fill the layout with data
            this.aantalEntry.Text = ((decimal.Parse(printLine.aantal, CultureInfo.InvariantCulture) == 0) ? "1" /*No number, set to 1 as minimum*/ : printLine.aantal);
        }

        private async void EditArtikelList()
        {
            //save aantal from entry before going back
            this.PrintLine.aantal = this.aantalEntry.Text;

            // Count minus two is the page right under this one: with a stack of three pages ending
            // in the list page and then this page, index 1 is the list page; the cast throws if
            // that page is of another type.
            int prevPageIndex = Current.MainPage.Navigation.NavigationStack.Count - 2;
            var prevPage = (ArtikelenInkopenListPage)Current.MainPage.Navigation.NavigationStack[prevPageIndex];
            // EditList receives the code and the text; when it returns false the entry is reset to
            // "1", while the row keeps the text already written into it.
            if (!await prevPage.EditList(PrintLine.eancode, this.PrintLine.aantal))
            {
                this.aantalEntry.Text = "1";
            }
        }

        protected override bool OnBackButtonPressed()
        {
            // The platform is told not to close the page, and the page is popped on the main
            // thread instead.
            Device.BeginInvokeOnMainThread(async () =>
            {
                base.OnBackButtonPressed();
                await Navigation.PopAsync(false);
            });

            return true; // return true to NOT close this page on back button
        }
    }
}
