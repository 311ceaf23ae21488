/*
 * Models a folder node in a WPF-bound tree whose Items hold FileItem and FolderItem children, and
 * exposes live totals of visible and checked descendants. Adding or removing a child subscribes or
 * unsubscribes this folder to the child's PropertyChanged through the SubPropertyChanged event,
 * whose handler OnSubPropertyChanged re-raises count notifications. Toggling subItemTrigger
 * carries a change from a deep descendant up one level at a time toward the root. Checking or
 * enabling a folder pushes the value down to each child through the child's setter. Counts are not
 * cached; each getter walks the subtree whenever it is read.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace WelleZo.Models
{
    public class FolderItem : Item, INotifyPropertyChanged
    {
        /// <summary>
        /// Its value has no meaning; only the flip matters, because each flip raises
        /// "subItemTrigger", which the parent folder receives and answers by flipping its own.
        /// </summary>
        private bool _subItemTrigger = false;
        private bool _ischecked = false;
        private bool _isEnabled = true;
        /// <summary>
        /// Defaults to Visible, the enum's zero value, so a new folder is counted until it is
        /// hidden.
        /// </summary>
        private System.Windows.Visibility _visibility;
        private System.Windows.Visibility _dgnInfovisibility;
        private int _PWFolderID = -1;

        private ObservableCollection<Item> _Items = new ObservableCollection<Item>();

        public FolderItem()
        {
            // Must be wired before any child is added: children are subscribed with
            // SubPropertyChanged's handler list as it stands at that moment, which by then holds
            // OnSubPropertyChanged.
            SubPropertyChanged += new PropertyChangedEventHandler(OnSubPropertyChanged);
            Items.CollectionChanged += OnCollectionChanged;
        }
        #region Events
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Relay event: each child's PropertyChanged is subscribed to this event's handlers, so
        /// every child notification lands in OnSubPropertyChanged with the child as sender.
        /// </summary>
        public event PropertyChangedEventHandler SubPropertyChanged;
        public void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        /// <summary>
        /// File and folder children are handled the same way; the counts are re-announced once per
        /// added or removed item, so adding five children raises each count five times.
        /// </summary>
        protected void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            //Subscribe & unsubscribe from property changes of added and removed items
            if (e.NewItems != null)
            {
                foreach (Item item in e.NewItems)
                {
                    //Added items
                    if (item is FileItem)
                    {
                        FileItem file = item as FileItem;
                        file.PropertyChanged += SubPropertyChanged;
                        OnPropertyChanged("filecount");
                        OnPropertyChanged("foldercount");
                    }
                    else if (item is FolderItem)
                    {
                        FolderItem folder = item as FolderItem;
                        folder.PropertyChanged += SubPropertyChanged;
                        OnPropertyChanged("filecount");
                        OnPropertyChanged("foldercount");
                    }
                    
                }
            }
            // Unsubscribing removes the same delegate that was added, so a removed child stops
            // updating this folder's totals.
            if (e.OldItems != null)
            {
                foreach (Item item in e.OldItems)
                {
                    //Removed items
                    if (item is FileItem)
                    {
                        FileItem file = item as FileItem;
                        file.PropertyChanged -= SubPropertyChanged;
                        OnPropertyChanged("filecount");
                        OnPropertyChanged("foldercount");
                    }
                    else if (item is FolderItem)
                    {
                        FolderItem folder = item as FolderItem;
                        folder.PropertyChanged -= SubPropertyChanged;
                        OnPropertyChanged("filecount");
                        OnPropertyChanged("foldercount");
                    }
                }
            }
        }

        /// <summary>
        /// Example: a file three levels down is checked. Its folder raises the selected counts and
        /// flips subItemTrigger; the folder above receives "subItemTrigger", does the same, and so
        /// on up to the root.
        /// </summary>
        private void OnSubPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ischecked")
            {
                OnPropertyChanged("selfilecount");
                OnPropertyChanged("selfoldercount");
                subItemTrigger = !subItemTrigger;
            }
            else if (e.PropertyName == "subItemTrigger")
            {
                OnPropertyChanged("selfilecount");
                OnPropertyChanged("selfoldercount");
                subItemTrigger = !subItemTrigger;
            }
            // A child's count change is raised here as well, so it reaches every ancestor.
            else if (e.PropertyName == "filecount" || e.PropertyName == "foldercount")
            {
                OnPropertyChanged(e.PropertyName);
            }
            // Every count skips hidden children, so showing or hiding one changes them all.
            else if (e.PropertyName == "visibility")
            {
                OnPropertyChanged("filecount");
                OnPropertyChanged("foldercount");
                OnPropertyChanged("selfilecount");
                OnPropertyChanged("selfoldercount");
                subItemTrigger = !subItemTrigger;
            }
        }
        #endregion
        #region Observable properities
        public int foldercount
        {
            get
            {
                // Starts at 1 to count this folder itself, even when this folder is hidden; only
                // visible subfolders add their own totals. Example: a folder with two visible
                // empty subfolders and one hidden one returns 3.
                int c = 1;
                foreach (Item item in Items)
                {
                    if (item is FolderItem && (item as FolderItem).visibility == System.Windows.Visibility.Visible)
                    {
                        c += (item as FolderItem).foldercount;
                    }
                }
                return c;
            }
        }


        public int selfoldercount
        {
            get
            {
                int c = 0;
                // Unlike foldercount, this folder counts itself only when it is both visible and
                // checked.
                if (visibility == System.Windows.Visibility.Visible && ischecked)
                {
                    c += 1;
                }
                foreach (Item item in Items)
                {
                    if (item is FolderItem && (item as FolderItem).visibility == System.Windows.Visibility.Visible)
                    {
                        c += (item as FolderItem).selfoldercount;
                    }
                }
                return c;
            }
        }
        public int filecount
        {
            get
            {
                int c = 0;
                // Any child that is not a FolderItem is treated as a FileItem. Example: two
                // visible files, one hidden file and a visible subfolder holding three visible
                // files give 2 + 3 = 5.
                foreach (Item item in Items)
                {
                    if (item is FolderItem)
                    {
                        if ((item as FolderItem).visibility == System.Windows.Visibility.Visible)
                        { 
                            c += (item as FolderItem).filecount;
                        }
                    }
                    else
                    {
                        if ((item as FileItem).visibility == System.Windows.Visibility.Visible)
                        { 
                            c++;
                        }
                    }
                }
                return c;
            }
        }

        public int selfilecount
        {
            get
            {
                int c = 0;
                // Checked files inside a hidden subfolder are excluded even if the files
                // themselves are visible, since the walk never enters that subfolder.
                foreach (Item item in Items)
                {
                    if (item is FolderItem)
                    {
                        if ((item as FolderItem).visibility == System.Windows.Visibility.Visible)
                        { 
                            c += (item as FolderItem).selfilecount;
                        }
                    }
                    else if ((item as FileItem).ischecked && (item as FileItem).visibility == System.Windows.Visibility.Visible)
                    {
                        c += 1;
                    }
                }
                return c;
            }
        }
        
        public bool subItemTrigger
        {
            get { return _subItemTrigger; }
            set
            {
                //For any item within a folder item
                _subItemTrigger = value;
                OnPropertyChanged("subItemTrigger");
            }
        }
        public bool ischecked
        {
            get { return _ischecked; }
            // The value cascades through the whole subtree before this folder announces its own
            // change. Each child setter raises "ischecked" or flips subItemTrigger, and this
            // folder hears those, so one click raises the selected counts many times over.
            set
            {
                _ischecked = value;
                foreach (Item item in Items)
                {
                    if (item is FolderItem)
                    {
                        (item as FolderItem).ischecked = value;
                    }
                    else
                    {
                        (item as FileItem).ischecked = value;
                    }
                }
                OnPropertyChanged("ischecked");
                OnPropertyChanged("selfilecount");
                OnPropertyChanged("selfoldercount");
            }
        }

        public bool isEnabled
        {
            get { return _isEnabled; }
            // Only enablement is passed down; no count depends on it, so nothing besides
            // "isEnabled" is raised.
            set
            {
                _isEnabled = value;
                foreach (Item item in Items)
                {
                    if (item is FolderItem)
                    {
                        (item as FolderItem).isEnabled = value;
                    }
                    else
                    {
                        (item as FileItem).isEnabled = value;
                    }
                }
                OnPropertyChanged("isEnabled");
                
            }
        }
        public int PWFolderID
        {
            get { return _PWFolderID; }
            set
            {
                _PWFolderID = value;
                OnPropertyChanged("PWFolderID");
            }
        }



        public System.Windows.Visibility visibility
        {
            get { return _visibility; }
            set
            {
                // Setting this on a child folder makes its parent re-raise all four counts and
                // flip subItemTrigger, so every ancestor refreshes as well.
                _visibility = value;
                OnPropertyChanged("visibility");
            }
        }

        public System.Windows.Visibility dgnInfovisibility
        {
            get { return _dgnInfovisibility; }
            set
            {
                // folderInfovisibility is derived from this value, so its change is raised here
                // too; without it, bindings to folderInfovisibility would keep showing the old
                // value.
                _dgnInfovisibility = value;
                OnPropertyChanged("dgnInfovisibility");
                OnPropertyChanged("folderInfovisibility");
            }
        }
        public System.Windows.Visibility folderInfovisibility
        {
            get {
                // The inverse of dgnInfovisibility: Visible gives Collapsed, while Hidden or
                // Collapsed gives Visible, so only one of the two is Visible at a time.
                if (dgnInfovisibility == System.Windows.Visibility.Visible)
                {
                    
                    return System.Windows.Visibility.Collapsed;
                }
                else
                {
                    
                    return System.Windows.Visibility.Visible;
                }
            }

        }

        public ObservableCollection<Item> Items
        {
            get
            {
                return _Items;
            }
            // Replacing the collection only raises "Items"; the counts read the new collection the
            // next time they are queried.
            set
            {
                _Items = value;
                OnPropertyChanged("Items");
            }
        }
        #endregion

    }
}
