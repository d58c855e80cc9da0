/*
 * List control for ignore items that starts with an empty list. Load binds the list box to the
 * given list, and Save returns that same instance rather than a copy.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Velbezo;

namespace Controller.View
{
    public partial class IgnoreList : UserControl
    {
        public IgnoreList()
        {
            InitializeComponent();
            itemlist = new List<IgnoreItem>();
            listbox.ItemsSource = itemlist;
        }

        public List<IgnoreItem> itemlist { get; set; }

        public void Load(List<IgnoreItem> list)
        {
            listbox.ItemsSource = itemlist = list;
        }

        public List<IgnoreItem> Save()
        {
            return itemlist;
        }
    }
}
