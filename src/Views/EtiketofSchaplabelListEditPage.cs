/*
 * Edits the quantity of one label print row. Quantity changes made with the plus/minus buttons or
 * typed into the entry go to EditPrintList. It copies the entry text into the row and asks the
 * list page beneath this one on the navigation stack to update itself. If that list rejects the
 * change, the entry falls back to "1". The page only works when it is pushed directly on top of an
 * EtiketofSchaplabelListPage.
 */
using Plugin.Toast;
using GaltaTia.DataModels;
using GaltaTia.ViewModels;
using GaltaTia.Views.Scannen;
using System;
using System.Globalization;
using Xamarin.Forms;

namespace GaltaTia.Views
{
    public class EtiketofSchaplabelListEditPage : ContentPage
    {
        EtiketofSchaplabelListRow PrintLine;
        StackLayout layout;
        StackLayout plusminusbuttonLayout;
        StackLayout aantalLayout;
        StackLayout labelentryLayout;
        Label aantalLabel;
        Entry aantalEntry;

        public EtiketofSchaplabelListEditPage(EtiketofSchaplabelListRow printLine)
        {
            NavigationPage.SetHasNavigationBar(this, false);

            PrintLine = printLine;

            layout = new StackLayout { BackgroundColor = Color.White, VerticalOptions = LayoutOptions.FillAndExpand, Spacing = -0.5, Padding = 0 };

            // aantal section
            aantalLabel = App.Current.viewService.CreateDefaultLabel("Aantal");
            aantalEntry = new Entry() { Keyboard = Keyboard.Numeric, Text = "0", HorizontalOptions = LayoutOptions.FillAndExpand };
            plusminusbuttonLayout = App.Current.viewService.CreatePlusMinusButtonStack(aantalEntry, EditPrintList);
            // A typed quantity is written back the same way.
            aantalEntry.Unfocused += (a, c) => { if (!string.IsNullOrWhiteSpace(aantalEntry.Text)) EditPrintList(); };
            aantalLayout = new StackLayout() { Spacing = 0, Padding = 0 };
            aantalLayout.Children.Add(aantalLabel);
            aantalLayout.Children.Add(aantalEntry);
            aantalLayout.Children.Add(plusminusbuttonLayout);

            labelentryLayout = new StackLayout { Padding = new Thickness(20), HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand, Spacing = 0 };
            labelentryLayout.Children.Add(aantalLayout);

            layout.Children.Add(App.Current.viewService.CreateNavigation("Label printen", this.Navigation, null, true, true));
            layout.Children.Add(labelentryLayout);
            Content = layout;

            // prefill aantal entry
            aantalEntry.Text = decimal.Parse(printLine.aantal, CultureInfo.InvariantCulture) == decimal.Zero ? "1" : printLine.aantal;
        }

        private async void EditPrintList()
        {
            PrintLine.aantal = aantalEntry.Text;
            var stackCount = Xamarin.Forms.Application.Current.MainPage.Navigation.NavigationStack.Count;
            // The page one below the top of the stack is taken as the list page; if a page of
            // another type sits there, the cast throws.
            var etiketofSchaplabelListPage = (EtiketofSchaplabelListPage)Xamarin.Forms.Application.Current.MainPage.Navigation.NavigationStack[stackCount - 2];
            // EditList is keyed by the row's eancode and receives the new quantity as text.
            var success = await etiketofSchaplabelListPage.EditList(PrintLine.eancode, PrintLine.aantal);

            // A failed edit resets only the entry text.
            if (!success) aantalEntry.Text = "1";
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true marks the hardware back press as handled. The base handler and a pop
            // without animation then run on the main thread.
            Device.BeginInvokeOnMainThread(async () =>
            {
                base.OnBackButtonPressed();
                await Navigation.PopAsync(false);
            });

            return true;
        }
    }
}
