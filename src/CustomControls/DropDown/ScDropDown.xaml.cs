/*
 * Shows a picker's current choice in a label and opens the picker when tapped. The choices and the
 * selection are passed straight through to the picker.
 */
using System;
using System.Collections.Generic;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GaltaTia.CustomControls.DropDown
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ScDropDown : ContentView
	{
		public ScDropDown()
		{
			InitializeComponent();

			// Binding the label to the picker's SelectedItem keeps the shown text in step with
			// every selection without an event handler.
			MyLabel.SetBinding(Label.TextProperty, new Binding("SelectedItem", source: MyPicker));
		}

		public List<string> Items
		{
			get { return (List<string>)GetValue(DropDownItems); }
			set
			{
				SetValue(DropDownItems, value);
				// Assigning the list here is what makes the choices appear in the picker.
				MyPicker.ItemsSource = value;
			}
		}

		public string SelectedValue {
			// Returns null while nothing is selected.
			get {return (string)MyPicker.SelectedItem; } 
			set { MyPicker.SelectedItem = value; }
		}

		public void Handle_Tapped_Picker(object sender, EventArgs e)
		{
			// Focusing the picker opens its selection list.
			MyPicker.Focus();
		}


		public static readonly BindableProperty DropDownItems =
			BindableProperty.Create("Items", typeof(List<string>), typeof(ScDropDown), new List<string>());

		public static readonly BindableProperty DropDownSelectedValue =
			BindableProperty.Create("SelectedValue", typeof(string), typeof(ScDropDown), string.Empty);
	}
}
