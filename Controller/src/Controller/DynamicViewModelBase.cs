/*
 * Stores dynamic members in a string-keyed dictionary, so bindings and dynamic code can use any
 * property name. Every write through a dynamic member or through the indexer raises
 * PropertyChanged with that name.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Dynamic;


namespace DynamicViewModel
{
    public class DynamicViewModelBase : DynamicObject, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public void NotifyPropertyChanged(string info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        public Dictionary<string, object> data = new Dictionary<string, object>();

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            // Reading a member that was never set still returns true, with null as the result, so
            // the caller gets null rather than a runtime binder error.
            if (data.TryGetValue(binder.Name, out result))
                return true;
            result = null;
            return true;
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            data[binder.Name] = value;
            NotifyPropertyChanged(binder.Name);
            return true;
        }

        public object this[string name]
        {
            // Unlike dynamic reads, this getter throws KeyNotFoundException when the name has
            // never been set.
            get { return data[name]; }
            set { data[name] = value; NotifyPropertyChanged(name); }
        }
    }
}
