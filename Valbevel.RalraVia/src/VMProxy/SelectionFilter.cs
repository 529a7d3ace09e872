/*
 * Holds a named list of string choices for a filter, headed by the placeholder EmptyValue,
 * together with the chosen string. SelectedValue and Values raise change notifications, and
 * ToString returns the current choice.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Valbevel.CommonUI.Mvvm;

namespace Valbevel.RalraVia.VMProxy
{
    public class SelectionFilter : ObservableObject
    {
        public SelectionFilter(string name)
        {
            Name = name;
            Values = new ObservableCollection<string> { EmptyValue };
            SelectedValue = EmptyValue;
        }

        public SelectionFilter(string name, IEnumerable<string> values)
            : this(name)
        {
            // This check runs only after the chained constructor has already set Name and the
            // placeholder list.
            if (values == null)
            {
                throw new ArgumentNullException("values");
            }

            foreach (var s in values)
            {
                // Input equal to the placeholder is dropped so that it stays a single leading
                // entry; other duplicates are kept.
                if (s != EmptyValue)
                {
                    Values.Add(s);
                }
            }
        }

        public static string EmptyValue
        {
            get
            {
                return "<Не установлено>";
            }
        }

        public string Name { get; private set; }

        private string _selectedValue;

        public string SelectedValue
        {
            get { return _selectedValue; }
            set
            {
                Set(ref _selectedValue, value);
            }
        }

        private ObservableCollection<string> _values;

        public ObservableCollection<string> Values
        {
            get
            {
                return _values;
            }
            set
            {
                Set(ref _values, value);
                // This runs after the new list is published, so every replacement of the list
                // resets the choice to the placeholder.
                SelectedValue = EmptyValue;
            }
        }

        public override string ToString()
        {
            return SelectedValue;
        }
    }
}
