/*
 * Holds the six colors a pixel matrix is painted with, as strings, and raises PropertyChanged
 * whenever one of them actually changes. Every property follows the same pattern: the setter
 * compares the new value with the stored one, and only when they differ does it store the value
 * and raise the event with the property's name. Assigning an equal value is therefore silent. All
 * fields start as empty strings rather than null.
 */
using System;
using System.ComponentModel;

namespace TormeRo
{
    public class MatrixColors : INotifyPropertyChanged
    {
        private string lowzone= "";
        public string LowZone
        {
            get
            {
                return lowzone;
            }
            set
            {
                // The comparison is ordinal and case-sensitive, so a value that differs only in
                // letter case still counts as a change and notifies.
                if (lowzone != value)
                {
                    lowzone = value;
                    // The name passed here must match the property name exactly, because listeners
                    // identify the changed property by this string.
                    NotifyPropertyChanged("LowZone");
                }
            }
        }
        private string middlezone= "";
        public string MiddleZone
        {
            get
            {
                return middlezone;
            }
            set
            {
                if (middlezone != value)
                {
                    middlezone = value;
                    NotifyPropertyChanged("MiddleZone");
                }
            }
        }
        private string highzone= "";
        public string HighZone
        {
            get
            {
                return highzone;
            }
            set
            {
                if (highzone != value)
                {
                    highzone = value;
                    NotifyPropertyChanged("HighZone");
                }
            }
        }
        private string peak= "";
        public string Peak
        {
            get
            {
                return peak;
            }
            set
            {
                if (peak != value)
                {
                    peak = value;
                    NotifyPropertyChanged("Peak");
                }
            }
        }
        private string background= "";
        public string Background
        {
            get
            {
                return background;
            }
            set
            {
                if (background != value)
                {
                    background = value;
                    NotifyPropertyChanged("Background");
                }
            }
        }
        private string frame= "";
        public string Frame
        {
            get
            {
                return frame;
            }
            set
            {
                if (frame != value)
                {
                    frame = value;
                    NotifyPropertyChanged("Frame");
                }
            }
        }

        /// <summary>
        /// This stays null until someone subscribes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Callers can use this public method to raise a notification for any name. The null check
        /// covers the case where there are no subscribers.
        /// </summary>
        public void NotifyPropertyChanged(String propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
    }
}
