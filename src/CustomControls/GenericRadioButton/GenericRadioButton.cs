using System;
using Xamarin.Forms;

namespace GaltaTia.CustomControls.GenericRadioButton
{
    /// <summary>
    /// A row of a radio list: Object is what is chosen, Text its status.
    /// </summary>
    public class GenericRadioButtonModel : RadioButtonModel
    {
        public string Object { get; set; }
        public string Text { get; set; }
    }

    /// <summary>
    /// A radio list of (object, status) pairs shown with GenericRadioButtonCell. Only a row with
    /// the status "Pickbaar" can be chosen; a row's unlock button raises UnlockLocation with its
    /// object.
    /// </summary>
    public class GenericRadioButton : RadioButtonList<GenericRadioButtonModel, Tuple<string, string>>
    {
        public GenericRadioButton()
        {
            RowHeight = 50;
            ItemTemplate = new DataTemplate(() =>
            {
                var cell = new GenericRadioButtonCell();
                cell.FindByName<Button>("unlockButton").Clicked += (sender, e) =>
                    UnlockLocation?.Invoke(this, ((GenericRadioButtonModel)cell.BindingContext).Object);
                return cell;
            });
        }

        public event EventHandler<string> UnlockLocation;

        protected override GenericRadioButtonModel CreateModel(Tuple<string, string> item)
        {
            return new GenericRadioButtonModel { Object = item.Item1, Text = item.Item2 };
        }

        protected override bool CanChoose(GenericRadioButtonModel model) => model.Text == "Pickbaar";
    }
}
