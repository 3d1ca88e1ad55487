/*
 * Picks a DataTemplate by using the bound item itself as the key into a dictionary of templates.
 * Every IDictionary member forwards to one private Hashtable, but the indexer setter and Add first
 * reject any value that is not a DataTemplate. SelectTemplate returns null for a null item or an
 * item with no entry.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace NationalInstruments.ImportHardwareConfiguration.ViewModel
{
    internal class KeyedTemplateSelector : DataTemplateSelector, IDictionary
    {
        /// <summary>
        /// Hashtable matches keys through Equals and GetHashCode, so an item selects a template
        /// only if it equals a stored key.
        /// </summary>
        private IDictionary _dataTemplates = new Hashtable();

        public object this[object key]
        {
            get { return _dataTemplates[key]; }
            set
            {
                VerifyValueIsDataTemplate(value);
                _dataTemplates[key] = value;
            }
        }

        public ICollection Keys { get { return _dataTemplates.Keys; } }
        public ICollection Values { get { return _dataTemplates.Values; } }
        public int Count { get { return _dataTemplates.Count; } }
        public bool IsSynchronized { get { return _dataTemplates.IsSynchronized; } }
        public bool IsReadOnly { get { return _dataTemplates.IsReadOnly; } }
        public bool IsFixedSize { get { return _dataTemplates.IsFixedSize; } }
        public object SyncRoot { get { return _dataTemplates.SyncRoot; } }

        public void Add(object key, object value)
        {
            VerifyValueIsDataTemplate(value);
            _dataTemplates.Add(key, value);
        }

        private static void VerifyValueIsDataTemplate(object value)
        {
            // A null value also fails this check and throws.
            if (!(value is DataTemplate))
            {
                throw new ArgumentException("A KeyedTemplateSelector can only contain values of type DataTemplate.");
            }
        }

        public void Remove(object key) { _dataTemplates.Remove(key); }
        public void Clear() { _dataTemplates.Clear(); }
        public bool Contains(object key) { return _dataTemplates.Contains(key); }
        public void CopyTo(Array array, int index) { _dataTemplates.CopyTo(array, index); }
        public IDictionaryEnumerator GetEnumerator() { return _dataTemplates.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return _dataTemplates.GetEnumerator(); }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // The null test comes first because a Hashtable lookup with a null key throws
            // ArgumentNullException.
            if (item == null || !_dataTemplates.Contains(item))
                return null;

            return (DataTemplate)_dataTemplates[item];
        }
    }
}
