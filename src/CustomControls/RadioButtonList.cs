using System;
using System.Collections.Generic;
using System.Linq;
using GaltaTia.ViewModels;
using Xamarin.Forms;

namespace GaltaTia.CustomControls
{
    /// <summary>
    /// A row of a radio list: checked or not.
    /// </summary>
    public class RadioButtonModel : BaseViewModel
    {
        bool _isChecked;

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                SetProperty(ref _isChecked, value);
                OnPropertyChanged(nameof(IsNotChecked));
            }
        }

        public bool IsNotChecked => !IsChecked;
    }

    /// <summary>
    /// A list in which one row at a time is checked. A tapped row that may be chosen becomes the
    /// checked one and SelectedChanged is raised with the tap (Item = the row's model).
    /// </summary>
    public abstract class RadioButtonList<TModel, TItem> : ListView where TModel : RadioButtonModel
    {
        List<TModel> models = new List<TModel>();

        protected RadioButtonList()
        {
            SelectionMode = ListViewSelectionMode.None;
            IsPullToRefreshEnabled = false;
            ItemTapped += (sender, e) =>
            {
                var tapped = e.Item as TModel;
                if (tapped != null && !CanChoose(tapped)) return;
                foreach (TModel model in models)
                {
                    model.IsChecked = model == tapped;
                }
                SelectedChanged?.Invoke(this, e);
            };
        }

        public event EventHandler SelectedChanged;

        /// <summary>The rows, each wrapped in its model.</summary>
        public new List<TItem> ItemsSource
        {
            set
            {
                models = value.Select(CreateModel).ToList();
                base.ItemsSource = models;
            }
        }

        protected abstract TModel CreateModel(TItem item);

        protected virtual bool CanChoose(TModel model) => true;
    }
}
