/*
 * Represents one selectable day as a bindable item. A tap runs Day_Tabbed, which plays a click
 * sound, flips Selected and then passes the item to App.Instance.OptionsModelHolder.SelectDay.
 * Each real change of Selected raises PropertyChanged for both Selected and the computed
 * BackColor, so a bound view repaints.
 */
using System.ComponentModel;
using System.Windows.Input;
using Xamarin.Forms;

namespace valrevan.WebCam
{
    public class DayItem : INotifyPropertyChanged
    {
        private bool selected;

        public event PropertyChangedEventHandler PropertyChanged;

        public DayItem()
        {
            Day_Tabbed = new Command((param) =>
            {
                ServiceFunctionsDroid.PlayClickSound();
                Selected = !Selected;
                // SelectDay runs after the flip, so it sees the item's new Selected value.
                App.Instance.OptionsModelHolder.SelectDay(this);
            });
        }

        public ICommand Day_Tabbed
        { get; set; }

        public string ID
        { get; set; }

        public string Txt
        { get; set; }
        
        /// <summary>
        /// Light sky blue when selected and light gray otherwise. It has no setter, so only the
        /// Selected notification refreshes it.
        /// </summary>
        public Color BackColor
        {
            get
            {
                if (Selected)
                {
                    return Color.LightSkyBlue;
                }
                else
                {
                    return Color.LightGray;
                }
                              
            }            
        }

        public bool Selected
        {
            get
            {
                return selected;
            }
            set
            {
                if (value != selected)
                {
                    selected = value;

                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs("Selected"));
                        PropertyChanged(this, new PropertyChangedEventArgs("BackColor"));
                    }
                }
            }
        }
    }
}
