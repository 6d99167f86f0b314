/*
 * Abstract base page whose subclasses supply the root layout and implement the page reset and
 * pop-up open/close hooks.
 */
using Xamarin.Forms;

namespace GaltaTia.Views.Scannen.MagazijnLocatie
{
    public abstract class MagazijnLocatiesBase : ContentPage
    {
        public StackLayout layout;
        public bool isModalForm;
        public abstract void ResetPage();
        public abstract void ClosePopUp();
        public abstract void CreatePopUp();
    }
}
