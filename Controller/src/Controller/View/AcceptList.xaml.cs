/*
 * List control for accept items that starts with an empty list. Load binds the list box to the
 * given list, and Save returns that same list instance rather than a copy.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Velbezo;

namespace Controller.View
{
    public partial class AcceptList : UserControl
    {
        public AcceptList()
        {
            InitializeComponent();
                itemlist = new List<AcceptItem>();
            listbox.ItemsSource = itemlist;
        }

        List<AcceptItem> itemlist { get; set; }

        public void Load(List<AcceptItem> list)
        {
            listbox.ItemsSource = itemlist = list;
        }

        public List<AcceptItem> Save()
        {
            return itemlist;
        }
    }
}
