using System;
using GaltaTia.DataModels;
using Xamarin.Forms;

namespace GaltaTia.CustomControls.RadioButton
{
    /// <summary>
    /// A warehouse (shop) with the number of its pickable orders.
    /// </summary>
    public class ScRadioButtonModel : RadioButtonModel
    {
        public Shop Magazijn { get; set; }
        public string Orders { get; set; }
    }

    /// <summary>
    /// The warehouse choice of picking: one shop and its order count a row.
    /// </summary>
    public class ScRadioButton : RadioButtonList<ScRadioButtonModel, Tuple<Shop, string>>
    {
        public ScRadioButton()
        {
            RowHeight = 50;
            ItemTemplate = new DataTemplate(typeof(ScRadioButtonCell));
        }

        protected override ScRadioButtonModel CreateModel(Tuple<Shop, string> item)
        {
            return new ScRadioButtonModel { Magazijn = item.Item1, Orders = item.Item2 };
        }
    }

    public class ScRadioButtonCell : ViewCell
    {
        public ScRadioButtonCell()
        {
            var notCheckedIcon = new Image { Source = "circleregular.png", WidthRequest = 24, HeightRequest = 24 };
            notCheckedIcon.SetBinding(VisualElement.IsVisibleProperty, "IsNotChecked");
            var checkedIcon = new Image { Source = "circledotregular.png", WidthRequest = 24, HeightRequest = 24 };
            checkedIcon.SetBinding(VisualElement.IsVisibleProperty, "IsChecked");
            var shop = new Label { TextColor = Color.Black, Margin = new Thickness(10, 0, 0, 0), HorizontalOptions = LayoutOptions.StartAndExpand, VerticalOptions = LayoutOptions.Center };
            shop.SetBinding(Label.TextProperty, "Magazijn.Description");
            var orders = new Label { TextColor = Color.Black, HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Center };
            orders.SetBinding(Label.TextProperty, "Orders");

            View = new StackLayout { Orientation = StackOrientation.Horizontal, Padding = new Thickness(20, 0), Children = { notCheckedIcon, checkedIcon, shop, orders } };
        }
    }
}
