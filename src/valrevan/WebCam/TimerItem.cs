/*
 * A bindable start/stop time pair for a motion-detection schedule entry. Each setter raises
 * PropertyChanged only when the value actually changes. The delete command plays a click sound and
 * asks the options model to remove this entry.
 */
using System;
using System.ComponentModel;
using Xamarin.Forms;

namespace valrevan.WebCam
{
    public class TimerItem : INotifyPropertyChanged
    {
        TimeSpan start;
        TimeSpan stop;

        public event PropertyChangedEventHandler PropertyChanged;

        public System.Windows.Input.ICommand MotionDetectionTimeDelete_Tabbed { get; set; }

        public TimerItem()
        {
            // The lambda captures this item, so the command removes the entry it belongs to; its
            // parameter is ignored.
            MotionDetectionTimeDelete_Tabbed = new Command((object param) =>
            {
                ServiceFunctionsDroid.PlayClickSound();
                App.Instance.OptionsModelHolder.DeleteMotionDetectionItem(this);
            });
        }


        public TimeSpan Start
        {
            get
            {
                return start;
            }
            set
            {
                // Equal values raise no event, so assigning the same time does not refresh bound
                // views.
                if (value != start)
                {
                    start = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Start)));
                }

            }
        }
        public TimeSpan Stop
        {
            get
            {
                return stop;
            }
            set
            {
                if (value != stop)
                {
                    stop = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Stop)));
                }
            }
        }

    }
}
