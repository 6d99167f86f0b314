/*
 * Asks for an inventory code and a user name, and opens an InventariserenPage with both only if
 * the server reports that inventory as existing and active. Empty fields and exceptions are
 * reported in alerts, and the page stays open.
 */
using GaltaTia.Interfaces;
using GaltaTia.Services;
using GaltaTia.ViewModels;
using System;
using Xamarin.Forms;

namespace GaltaTia.Views.Scannen
{
    public class InventariserenLoginPage : ContentPage
    {
        private Label codeLabel, naamLabel;
        private Entry codeEntry, naamEntry;
        private Button loginButton;
        private ScrollView scroll;
        private StackLayout layout, labelEntryLayout, buttonLayout, inventariserenLoginLayout;

        public InventariserenLoginPage()
        {
            NavigationPage.SetHasNavigationBar(this, false);

            layout = new StackLayout
            {
                BackgroundColor = Color.White,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = -0.5,
                Padding = 0
            };

            // LAYOUT

            layout.Children.Add(App.Current.viewService.CreateNavigation("Inventariseren Login", Navigation));

            codeLabel = App.Current.viewService.CreateDefaultLabel("Code:");

            // The numeric keyboard only changes the keyboard shown; the text is still sent as a
            // string and is not parsed here.
            codeEntry = new Entry
            {
                Keyboard = Keyboard.Numeric,
                Placeholder = "Vul hier de code in.",
                FontSize = 16,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            naamLabel = App.Current.viewService.CreateDefaultLabel("Naam:");

            naamEntry = new Entry
            {
                Placeholder = "Vul hier je naam in.",
                FontSize = 16
            };

            loginButton = App.Current.viewService.CreateDefaultButton("Inloggen");

            // Navigation happens only when InventarisationLogin returns true. The same entry texts
            // are then passed on as the code and name of the inventory page.
            loginButton.Clicked += delegate (object sender, EventArgs e)
            {
                if (InventarisationLogin(codeEntry.Text))
                {
                    Navigation.PushAsync(new InventariserenPage(codeEntry.Text, naamEntry.Text), false);
                }
            };

            labelEntryLayout = new StackLayout
            {
                Padding = new Thickness(20, 20, 20, 20),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0
            };

            labelEntryLayout.Children.Add(codeLabel);
            labelEntryLayout.Children.Add(codeEntry);
            labelEntryLayout.Children.Add(naamLabel);
            labelEntryLayout.Children.Add(naamEntry);

            buttonLayout = new StackLayout
            {
                VerticalOptions = LayoutOptions.End,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(20, 0, 20, 20)
            };
            buttonLayout.Children.Add(loginButton);

            inventariserenLoginLayout = new StackLayout
            {
                Padding = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Spacing = 0
            };

            inventariserenLoginLayout.Children.Add(labelEntryLayout);
            inventariserenLoginLayout.Children.Add(buttonLayout);

            scroll = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            scroll.Content = inventariserenLoginLayout;

            layout.Children.Add(scroll);

            Content = layout;
        }

        /// <summary>
        /// Reads codeEntry and naamEntry directly and returns true only when both are filled and
        /// the server check succeeds.
        /// </summary>
        private bool InventarisationLogin(string Code)
        {
            try
            {
                bool loginValid = false;

                if (!string.IsNullOrEmpty(codeEntry.Text) && !string.IsNullOrEmpty(naamEntry.Text))
                {
                    // This check returns a bool directly, so the click handler waits for it before
                    // going on.
                    if (App.Current.dallatoApiService.CheckIfInventarisationExistsAndIsActive(codeEntry.Text))
                    {
                        loginValid = true;
                        return loginValid;
                    }
                    else
                    {
                        return loginValid;
                    }
                }
                else
                {
                    // Shows one alert naming the empty field or fields. A later branch is reached
                    // only when the earlier ones do not match, so a single message appears.
                    if (string.IsNullOrEmpty(codeEntry.Text) && string.IsNullOrEmpty(naamEntry.Text))
                    {
                        App.Current.MainPage.DisplayAlert("Error", "Code en Naam zijn niet ingevuld.", "OK");
                    }
                    else if (string.IsNullOrEmpty(codeEntry.Text))
                    {
                        App.Current.MainPage.DisplayAlert("Error", "Code is niet ingevuld.", "OK");
                    }
                    else if (string.IsNullOrEmpty(naamEntry.Text))
                    {
                        App.Current.MainPage.DisplayAlert("Error", "Naam is niet ingevuld.", "OK");
                    }
                    return loginValid;
                }
            }
            catch (Exception e)
            {
                // Any exception, for example from the server check, shows its message and counts
                // as a failed login.
                App.Current.MainPage.DisplayAlert("Error", e.Message, "OK");
                return false;
            }
        }
    }
}
