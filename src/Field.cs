/*
 * Field is one row of the window's field list: a title block property's name and value, and the
 * state of that row's action combo box and action button. Only propFieldValue raises
 * PropertyChanged, so a change to any other property after the row is shown reaches the window
 * only when the list is bound again.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace WelleZo
{
    public class Field : INotifyPropertyChanged
    {
        private string _propFieldValue = "";

        public Field()
        {
            // Property initializers run before the constructor body, so defaultCBoxBrush is
            // already White here and every new field starts with a white combo box.
            propactionCBoxColor = defaultCBoxBrush;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string propertyName)
        {
            // When nothing is bound to the field, PropertyChanged is null and the call does
            // nothing.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public string propFieldName { get; set; } = "";

        /// <summary>
        /// Raises PropertyChanged, so a value set by a range or scale action shows in the window.
        /// </summary>
        public string propFieldValue
        {
            get { return _propFieldValue; }
            set
            {
                _propFieldValue = value;
                // The event is raised on every set, even when the new value equals the old one.
                OnPropertyChanged("propFieldValue");
            }
        }
        public object propFieldType { get; set; }
        public string propDataTemplate { get; set; } = "";
        public bool propLocked { get; set; }
        public bool propShowinWindow { get; set; }
        public string propActionButtonCaption { get; set; } = "";
        public string propActionButtonToolTip { get; set; } = "";
        public string propActioncBoxToolTip { get; set; } = "";
        public Visibility propvisActionButton { get; set; } = Visibility.Collapsed;
        public Visibility propvisActionCBox { get; set; } = Visibility.Collapsed;
        /// <summary>
        /// Brushes.White is a shared, frozen WPF brush, so all fields use the same object and it
        /// cannot be changed through this property.
        /// </summary>
        public Brush defaultCBoxBrush { get; } = Brushes.White;
        public Brush propactionCBoxColor { get; set; }
        public ObservableCollection<GenericAction> propFoundActions { get; set; } = new ObservableCollection<GenericAction>();
        public GenericAction propselAction { get; set; }
        public GenericAction propexcelImportselAction { get; set; }
        public string PlacedCells { get; set; } = "";
        /// <summary>
        /// Unlike propFoundActions, AgencyCells has no initializer and stays null until it is set.
        /// </summary>
        public List<string> AgencyCells { get; set; }
        public Visibility visDesignAgency { get; set; } = Visibility.Collapsed;
    }
}
