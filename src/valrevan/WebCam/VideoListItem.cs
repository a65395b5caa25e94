/*
 * Holds the entries of the clip and snapshot lists and groups them by day. VideoListGrouping is a
 * bindable collection of VideoListItem that carries a date key. Reading an item's
 * ThumbnailPathFileName while it is empty passes the item to
 * App.Instance.VideoListModelHolder.ActualItem. That call fills the path at once from a local file
 * or later from a background download. CircularProgressControlIsVisible follows the path: it is
 * true while the path is empty and false once the path is set.
 */
using DLToolkit.Forms.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Xamarin.Forms;

namespace valrevan.WebCam
{
    public class VideoListGrouping : FlowObservableCollection<VideoListItem>
    {
        /// <summary>
        /// The day of the group; VideoListModel builds groups from the Date part of each item's
        /// DateTime.
        /// </summary>
        public DateTime Key { get; private set; }
        /// <summary>
        /// Stays 0 unless the three-argument constructor is used; VideoListModel passes 4.
        /// </summary>
        public int ColumnCount { get; private set; }
        public VideoListGrouping(DateTime key)
        {
            Key = key;
        }

        public VideoListGrouping(DateTime key, IEnumerable<VideoListItem> items)
            : this(key)
        {
            AddRange(items);
        }

        public VideoListGrouping(DateTime key, IEnumerable<VideoListItem> items, int columnCount)
            : this(key, items)
        {
            ColumnCount = columnCount;
        }
    }
    public class VideoListItem : INotifyPropertyChanged
    {
        private Color markColor;
        private string thumbnailPathFileName;
        private bool circularProgressControlIsVisible;
        public event PropertyChangedEventHandler PropertyChanged;
        public DateTime DateTime { get; set; }
        public string Title { get; set; }
        public string Detail { get; set; }
        public string VideoFileName { get; set; }
        public string ThumbFileName { get; set; }
        public Color MarkColor
        {
            get { return markColor; }
            set
            {
                if (value != markColor)
                {
                    markColor = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("MarkColor"));
                    }
                }
            }
        }
        public string ThumbnailPathFileName
        {
            get 
            {
                // The getter has side effects. Each read of an empty path, such as one made by a
                // binding, calls ActualItem and shows the progress control. ActualItem either sets
                // the path from a local thumbnail or queues the item for download.
                if (string.IsNullOrEmpty(thumbnailPathFileName))
                {
                    App.Instance.VideoListModelHolder.ActualItem(this);
                    CircularProgressControlIsVisible = true;
                }
                else
                {
                    CircularProgressControlIsVisible = false;
                }

                return thumbnailPathFileName;
            }
            set 
            {
                if (value != thumbnailPathFileName)
                {
                    thumbnailPathFileName = value;
                    // An empty value, such as the one ActualItem sets for a thumbnail not found on
                    // the server, shows the progress control again.
                    if (string.IsNullOrEmpty(value))
                    {
                        CircularProgressControlIsVisible = true;
                    }
                    else
                    {
                        CircularProgressControlIsVisible = false;
                    }
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("ThumbnailPathFileName"));
                    }
                }
            }
        }
        public bool CircularProgressControlIsVisible
        {
            get { return circularProgressControlIsVisible; }
            set
            {
                if (value != circularProgressControlIsVisible)
                {
                    circularProgressControlIsVisible = value;
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("CircularProgressControlIsVisible"));
                    }
                }
            }
        }
    }

    
}
