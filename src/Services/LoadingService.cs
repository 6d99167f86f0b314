using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace GaltaTia.Services
{
    public class LoadingService
    {
        /// <summary>
        /// The image may be null, but both lists must be non-null. Null entries inside the lists
        /// are skipped. While loading, the spinner shows and every control is disabled; afterwards
        /// this is reversed.
        /// </summary>
        public void EnableDisableButtonsEntries(bool loading, Image loadingimage, List<Button> buttons, List<Entry> entries)
        {
            if (loadingimage != null)
            {
                loadingimage.IsVisible = loading;
                if(!loading)
                {
                    // Stops a rotation that is still running when loading ends.
                    loadingimage.AbortAnimation("RotateTo");
                }
            }
            foreach(Button b in buttons)
            {
                if (b != null)
                {
                    b.IsEnabled = !loading;
                }
            }
            foreach (Entry e in entries)
            {
                if (e != null)
                {
                    e.IsEnabled = !loading;
                }
            }
        }

        /// <summary>
        /// This is async void, so callers cannot await it, and exceptions from the animation are
        /// swallowed here. The image should already be visible, or nothing runs. It spins until the
        /// image is hidden; while it spins, a second call leaves it to the running one.
        /// </summary>
        public async void ShowLoading(Image loadingimage)
        {
            try
            {
                if (loadingimage.AnimationIsRunning("RotateTo"))
                {
                    return;
                }
                while (loadingimage.IsVisible)
                {

                    // Restart the animation (spin back to 0)
                    await loadingimage.RotateTo(0, 0);

                    // rotate clock-wise about our center
                    await loadingimage.RotateTo(360, 1000, Easing.Linear);
                }
            }
            catch(Exception e)
            {

            }
        }
    }
}
