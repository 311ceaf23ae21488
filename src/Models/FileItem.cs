/*
 * Holds one file's state for display in a WPF-bound tree: check and enable flags, extension,
 * visibility, two PW identifiers and copy-out details. Each property setter stores the value and
 * then raises PropertyChanged with the property's name. A containing FolderItem listens for those
 * names to refresh its counts.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;

namespace WelleZo.Models
{
    public class FileItem : Item , INotifyPropertyChanged
    {
        private bool _ischecked = false;
        private bool _isEnabled = true;
        private string _fileExtention = "";
        /// <summary>
        /// Left unset, this holds the enum's zero value, Visibility.Visible, so a new file counts
        /// as shown in a parent folder's totals.
        /// </summary>
        private System.Windows.Visibility _visibility;
        private int _PWFolderID = -1;
        private int _PWDocID = -1;
        private bool _isCopiedOut = false;
        private string _CopiedOutPath = "";

        public FileItem()
        {

        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for the given name when at least one handler is attached; with
        /// none attached it does nothing.
        /// </summary>
        public void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (Item item in e.NewItems)
                {
                    //Added items
                }
            }
            if (e.OldItems != null)
            {
                foreach (Item item in e.OldItems)
                {
                    //Removed items
                }
            }
        }

        private void OnSubPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "")
            {
                
            }
        }

        /// <summary>
        /// Setters notify even when the value is unchanged. The "ischecked" name must match
        /// exactly, because a parent FolderItem compares against that string to refresh its
        /// selected counts.
        /// </summary>
        public bool ischecked { get { return _ischecked; }
            set
            {
                _ischecked = value;
                OnPropertyChanged("ischecked");
                
            }
        }

        public bool isEnabled
        {
            get { return _isEnabled; }
            set
            {
                _isEnabled = value;
                OnPropertyChanged("isEnabled");

            }
        }

        public String fileExtention { get { return _fileExtention; } 
            set
            {
                _fileExtention = value;
                OnPropertyChanged("fileExtention");
            }
        }

        /// <summary>
        /// A parent folder skips this file in filecount and selfilecount unless this is Visible,
        /// and it recounts on every "visibility" notification.
        /// </summary>
        public System.Windows.Visibility visibility
        {
            get { return _visibility; }
            set
            {
                _visibility = value;
                OnPropertyChanged("visibility");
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
        public int PWDocID
        {
            get { return _PWDocID; }
            set
            {
                _PWDocID = value;
                OnPropertyChanged("PWDocID");
            }
        }

        /// <summary>
        /// Only stores and announces the flag; setting it does not change CopiedOutPath, so whoever
        /// sets one must keep the other in step.
        /// </summary>
        public bool isCopiedOut
        {
            get { return _isCopiedOut; }
            set
            {
                _isCopiedOut = value;
                OnPropertyChanged("isCopiedOut");
            }
        }

        public String CopiedOutPath
        {
            get { return _CopiedOutPath; }
            set
            {
                _CopiedOutPath = value;
                OnPropertyChanged("CopiedOutPath");
            }
        }


    }
}
