using System.Collections;
using System.Collections.Generic;
using Xamarin.Forms;

namespace GaltaTia.ViewModels.Carousel
{
    /// <summary>
    /// A horizontal pager: one view per item, made from ItemTemplate with the item as its binding
    /// context, each one page wide. SelectedIndex and SelectedItem tell and set the page shown.
    /// </summary>
    public class CarouselLayout : ScrollView
    {
        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(nameof(ItemsSource), typeof(IList), typeof(CarouselLayout), null,
                propertyChanged: (b, o, n) => ((CarouselLayout)b).CreatePages());

        public static readonly BindableProperty SelectedItemProperty =
            BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(CarouselLayout), null, BindingMode.TwoWay,
                propertyChanged: (b, o, n) => ((CarouselLayout)b).ShowItem(n));

        readonly StackLayout stack;
        int selectedIndex;

        public CarouselLayout()
        {
            Orientation = ScrollOrientation.Horizontal;
            stack = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 0, Padding = 0 };
            Content = stack;
        }

        public DataTemplate ItemTemplate { get; set; }

        public IList ItemsSource
        {
            get => (IList)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public object SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        /// <summary>The page views, in item order.</summary>
        public new IList<View> Children => stack.Children;

        /// <summary>The page shown; an index outside the pages (-1: none found) is ignored.</summary>
        public int SelectedIndex
        {
            get => selectedIndex;
            set
            {
                if (ItemsSource == null || value < 0 || value >= ItemsSource.Count) return;
                selectedIndex = value;
                SelectedItem = ItemsSource[value];
                if (stack.Children.Count > value)
                {
                    ScrollToAsync(stack.Children[value], ScrollToPosition.Start, false);
                }
            }
        }

        void CreatePages()
        {
            stack.Children.Clear();
            if (ItemsSource == null || ItemTemplate == null) return;
            foreach (object item in ItemsSource)
            {
                var view = (View)ItemTemplate.CreateContent();
                view.BindingContext = item;
                stack.Children.Add(view);
            }
            selectedIndex = 0;
            ShowItem(SelectedItem);
        }

        void ShowItem(object item)
        {
            int index = ItemsSource == null ? -1 : ItemsSource.IndexOf(item);
            if (index >= 0 && index != selectedIndex)
            {
                SelectedIndex = index;
            }
        }
    }
}
