/*
 * Page base that listens for clipboard changes only while on screen, routing each change to the
 * subclass's NewScanValue. Appearing attaches the handler and disappearing detaches it, with a
 * flag tracking whether it is attached.
 */
using GaltaTia.Interfaces;
using GaltaTia.ViewModels;
using System;
using Xamarin.Forms;

namespace GaltaTia.Views
{
    public abstract class ScBaseContentPage : ContentPage
    {
        /// <summary>
        /// Tracks whether NewScanValue is attached. OnDisappearing resets it, so the next appearing
        /// subscribes again.
        /// </summary>
        bool onScanChangeSubscribed;
        public abstract void NewScanValue(object sender, EventArgs e);

        // Event handler for the "Appearing" event
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Since the flag is false after each disappearing, this normally subscribes. It
            // unsubscribes only if the page appears twice without disappearing in between.
            ToggleSubscriptionChanges();
        }

        // Event handler for the "Disappearing" event
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Detaching here stops hidden pages from receiving clipboard scans meant for the
            // visible page.
            UnSubscribeFromChanges();
        }

        void UnSubscribeFromChanges()
        {
            App.Current.ClipboardService._clipboardManager.OnChanged -= NewScanValue;
            onScanChangeSubscribed = false;
        }

        void SubscribeToOnChanges()
        {
            App.Current.ClipboardService._clipboardManager.OnChanged += NewScanValue;
            onScanChangeSubscribed = true;
        }

        void ToggleSubscriptionChanges()
        {
            if (!onScanChangeSubscribed)
            {
                SubscribeToOnChanges();
            }
            else
            {
                UnSubscribeFromChanges();
            }
        }

    }
}
