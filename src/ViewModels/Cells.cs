/*
 * Builds list cells in code for the app's list views, binding each label, image and separator to a
 * row object's properties by string path. The path must match the row class's property name
 * exactly, including case, or the view stays empty without any error. ListPageCell supplies the
 * shared layout: a separator, the columns, and one action icon. Each subclass passes its separator
 * path, its icon file and a callback that casts the tapped row and hands its EAN to the matching
 * list page. StatistiekListCell lays out a branch's figures as caption and value pairs in a grid.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using GaltaTia.ViewModels.Converters;
using GaltaTia.Views.Scannen;
using Xamarin.Forms;

namespace GaltaTia.ViewModels
{
    /// <summary>
    /// Binds to a HomePageListRow's image and description properties, and always draws a separator
    /// under the row.
    /// </summary>
    public class HomePageListCell : ViewCell
    {
        public HomePageListCell()
        {
            var image = new Image { WidthRequest = 40, HeightRequest = 40, Margin = new Thickness(20, 0, 10, 0), VerticalOptions = LayoutOptions.CenterAndExpand };
            image.SetBinding(Image.SourceProperty, "image");
            var label = new Label { FontSize = 20, TextColor = Color.Black, VerticalOptions = LayoutOptions.CenterAndExpand };
            label.SetBinding(Label.TextProperty, "description");

            View = new StackLayout
            {
                Spacing = 0,
                BackgroundColor = Color.White,
                Children =
                {
                    new StackLayout { Orientation = StackOrientation.Horizontal, VerticalOptions = LayoutOptions.FillAndExpand, Children = { image, label } },
                    App.Current.viewService.CreateSeperator(false, 1)
                }
            };
        }
    }

    /// <summary>
    /// The separator below the text shows only when the row's hasSeperator is true, so the caller
    /// decides which rows get a divider.
    /// </summary>
    public class ScannerListCell : ViewCell
    {
        public ScannerListCell()
        {
            var label = new Label { FontSize = 20, TextColor = Color.Black, Margin = new Thickness(20, 0), VerticalOptions = LayoutOptions.CenterAndExpand };
            label.SetBinding(Label.TextProperty, "text");
            var seperator = App.Current.viewService.CreateSeperator(true, 1);
            seperator.SetBinding(VisualElement.IsVisibleProperty, "hasSeperator");

            View = new StackLayout { Spacing = 0, Children = { label, seperator } };
        }
    }

    /// <summary>
    /// A row of a list page: a separator above it (bound to its flag), the columns, and an icon
    /// that hands the row to the list page on top of the navigation stack.
    /// </summary>
    public class ListPageCell<TPage> : ViewCell where TPage : Page
    {
        /// <summary>
        /// The separator path is a parameter because the row classes spell the flag differently,
        /// such as "hasSeperator" and "HasSeperator". Columns are added left to right in the order
        /// given, and the icon always comes last.
        /// </summary>
        protected ListPageCell(string seperatorPath, string icon, Func<TPage, object, Task> iconTapped, params View[] columns)
        {
            var seperator = App.Current.viewService.CreateSeperator(true, 1);
            seperator.SetBinding(VisualElement.IsVisibleProperty, seperatorPath);

            var row = new StackLayout { Orientation = StackOrientation.Horizontal, Padding = new Thickness(20, 0), Spacing = 0, VerticalOptions = LayoutOptions.FillAndExpand };
            foreach (View column in columns)
            {
                // This overwrites any vertical option the caller set on a column, so that every
                // column is centred in the row.
                column.VerticalOptions = LayoutOptions.CenterAndExpand;
                row.Children.Add(column);
            }

            var iconImage = new Image { Source = icon, WidthRequest = 24, HeightRequest = 24, Margin = new Thickness(13, 0, 0, 0), VerticalOptions = LayoutOptions.CenterAndExpand };
            iconImage.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(async () =>
                {
                    // The tap only does something when the top page of the main page's navigation
                    // stack is a TPage. On any other page the tap is ignored.
                    if (Application.Current.MainPage.Navigation.NavigationStack.LastOrDefault() is TPage page)
                    {
                        // BindingContext is read when the icon is tapped, not when the cell is
                        // built, so the callback gets whichever row the cell is bound to at that
                        // moment.
                        await iconTapped(page, BindingContext);
                    }
                })
            });
            row.Children.Add(iconImage);

            // The separator sits above the row, unlike ScannerListCell, where it sits below.
            View = new StackLayout { Spacing = 0, Children = { seperator, row } };
        }

        /// <summary>
        /// This is static so that subclasses can call it in their base constructor arguments, where
        /// instance members are not yet available.
        /// </summary>
        protected static Label Column(string path, LayoutOptions options)
        {
            var label = new Label { FontSize = 16, TextColor = Color.Black, HorizontalOptions = options, Margin = new Thickness(4, 0, 0, 0) };
            label.SetBinding(Label.TextProperty, path);
            return label;
        }
    }

    /// <summary>
    /// The pen icon opens the row for editing. If the cell is bound to any type other than
    /// EtiketofSchaplabelListRow, the cast throws when the icon is tapped.
    /// </summary>
    public class EtiketofSchaplabelListCell : ListPageCell<EtiketofSchaplabelListPage>
    {
        public EtiketofSchaplabelListCell()
            : base("hasSeperator", "pen_blue.png", (page, row) => page.EditListPage(((EtiketofSchaplabelListRow)row).eancode),
                  Column("eancode", LayoutOptions.StartAndExpand), Column("aantal", LayoutOptions.End))
        {
        }
    }

    /// <summary>
    /// The trash icon removes the tapped row's EAN through the page's DeleteFromList.
    /// </summary>
    public class ArtikelenBestellenListCell : ListPageCell<ArtikelenBestellenListPage>
    {
        public ArtikelenBestellenListCell()
            : base("hasSeperator", "trash_alt_blue.png", (page, row) => page.DeleteFromList(((ArtikelBestellenListRow)row).eancode),
                  Column("eancode", LayoutOptions.StartAndExpand), Column("aantal", LayoutOptions.End))
        {
        }
    }

    public class ArtikelenInkopenListCell : ListPageCell<ArtikelenInkopenListPage>
    {
        public ArtikelenInkopenListCell()
            : base("hasSeperator", "pen_blue.png", (page, row) => page.EditListPage(((ArtikelInkopenListRow)row).eancode),
                  Column("eancode", LayoutOptions.StartAndExpand), Column("aantal", LayoutOptions.End))
        {
        }
    }

    /// <summary>
    /// Shows three columns: the EAN, whether a shelf label is printed, and the quantity.
    /// </summary>
    public class InventariserenListCell : ListPageCell<InventariserenListPage>
    {
        public InventariserenListCell()
            : base("hasSeperator", "trash_alt_blue.png", (page, row) => page.DeleteFromList(((InventariserenListRow)row).eancode),
                  Column("eancode", LayoutOptions.StartAndExpand), ShelfLabelColumn(), Column("aantal", LayoutOptions.End))
        {
        }

        static Label ShelfLabelColumn()
        {
            var label = Column("schaplabelPrinten", LayoutOptions.CenterAndExpand);
            // This second binding on TextProperty replaces the one Column set up, so the flag is
            // shown as "Ja" when true and "Nee" when false.
            label.SetBinding(Label.TextProperty, "schaplabelPrinten", converter: new BooleanToText("Ja", "Nee"));
            return label;
        }
    }

    /// <summary>
    /// The binding paths are PascalCase because OrderControleListRow's properties are PascalCase.
    /// </summary>
    public class OrderControleListCell : ListPageCell<OrderControleArtikelListPage>
    {
        public OrderControleListCell()
            : base("HasSeperator", "trash_alt_blue.png", (page, row) => page.DeleteFromList(((OrderControleListRow)row).Eancode),
                  Coloured("Eancode", LayoutOptions.StartAndExpand, 0), Coloured("Ordered", LayoutOptions.End, 65), Coloured("Delivered", LayoutOptions.End, 70))
        {
        }

        static Label Coloured(string path, LayoutOptions options, double width)
        {
            var label = Column(path, options);
            // This binding replaces the black text colour that Column sets, so each row's
            // DefaultColor colours all three columns.
            label.SetBinding(Label.TextColorProperty, "DefaultColor");
            // A positive width fixes the column and right-aligns its text, so the Ordered and
            // Delivered numbers line up from row to row. With a width of 0, Eancode keeps its
            // natural width and stays left-aligned.
            if (width > 0)
            {
                label.WidthRequest = width;
                label.HorizontalTextAlignment = TextAlignment.End;
            }
            return label;
        }
    }

    /// <summary>
    /// Draws one block per branch: the branch name in bold, followed by five figures.
    /// </summary>
    public class StatistiekListCell : ViewCell
    {
        public StatistiekListCell()
        {
            var branch = new Label { FontSize = 18, FontAttributes = FontAttributes.Bold, TextColor = Color.FromHex("3f7999") };
            branch.SetBinding(Label.TextProperty, "Branch");

            var figures = new Grid { ColumnSpacing = 5, RowSpacing = 2 };
            // Each call fills one grid row. For example, a TurnoverInclVAT of 12.5 is shown as "€
            // 12.50" after the caption in column 0.
            AddFigure(figures, 0, "Omzet inclusief btw", "TurnoverInclVAT", "€ {0:0.00}");
            // The "{0:0}" format drops decimals and rounds a fractional value, so 3.6 is shown as
            // "4".
            AddFigure(figures, 1, "Aantal transacties", "TransactionCount", "{0:0}");
            AddFigure(figures, 2, "Aantal verkocht", "SalesCount", "{0:0}");
            AddFigure(figures, 3, "Gemiddeld bonbedrag", "AverageReceiptAmount", "€ {0:0.00}");
            AddFigure(figures, 4, "Gemiddeld productbedrag", "AverageProductPrice", "€ {0:0.00}");

            View = new StackLayout { Padding = new Thickness(20, 10), Spacing = 5, Children = { branch, figures } };
        }

        static void AddFigure(Grid grid, int row, string caption, string path, string format)
        {
            var value = new Label { FontSize = 16, TextColor = Color.Black, HorizontalOptions = LayoutOptions.EndAndExpand };
            // The caption is fixed text in column 0, and the bound, formatted value sits
            // right-aligned in column 1.
            value.SetBinding(Label.TextProperty, path, stringFormat: format);
            grid.Children.Add(new Label { FontSize = 16, TextColor = Color.Black, Text = caption }, 0, row);
            grid.Children.Add(value, 1, row);
        }
    }
}
