/*
 * Holds seven text fields describing a connected device, for WPF binding. Each setter stores the
 * value and then raises the change notification through the application dispatcher's Invoke, which
 * runs it on the UI thread and blocks the calling thread until it has run, so the values can be
 * set from a background thread. Setters do not compare against the old value, so every assignment
 * raises a notification even when nothing changed. All fields start as empty strings, so bindings
 * never see null before the first assignment.
 */
using System.Windows;


namespace IotPackages.Models
{
    public class UiDeviceInfo : BaseNotifyModel
    {
        /// <summary>
        /// Backing fields are written on the calling thread and only the notification moves to the
        /// UI thread, so a binding reads whatever value is current when the notification runs.
        /// </summary>
        private string chipModel = string.Empty;
        private string features = string.Empty;
        private string macAddress = string.Empty;
        private string flashSize = string.Empty;
        private string crystalFreq = string.Empty;
        private string manufacturer = string.Empty;
        private string deviceNumber = string.Empty;

        public string ChipModel 
        { 
            get 
            { 
                return chipModel; 
            } 
            set 
            { 
                chipModel = value;
                // Because Invoke is synchronous, the notification has been handled by the time the
                // setter returns; when called from the UI thread itself, it runs directly.
                Application.Current.Dispatcher.Invoke(
                    delegate { OnPropertyChanged(nameof(ChipModel)); });
                
            } 
        }

        public string Features 
        { 
            get 
            { 
                return features; 
            } 
            set 
            { 
                features = value; 
                Application.Current.Dispatcher.Invoke(
                    delegate { OnPropertyChanged(nameof(Features)); });
            } 
        }

        public string MacAddress 
        { 
            get 
            { 
                return macAddress; 
            } 
            set 
            { 
                macAddress = value; 
                Application.Current.Dispatcher.Invoke(
                    delegate { OnPropertyChanged(nameof(MacAddress)); });
            } 
        }

        public string FlashSize 
        { 
            get 
            { 
                return flashSize; 
            } 
            set 
            { 
                flashSize = value; 
                Application.Current.Dispatcher.Invoke(
                    delegate { OnPropertyChanged(nameof(FlashSize)); });
            } 
        }

        public string CrystalFreq 
        { 
            get 
            { 
                return crystalFreq; 
            } 
            set 
            { 
                crystalFreq = value; 
                Application.Current.Dispatcher.Invoke(
                    delegate { OnPropertyChanged(nameof(CrystalFreq)); });
            } 
        }

        public string Manufacturer 
        { 
            get 
            { 
                return manufacturer; 
            } 
            set 
            { 
                manufacturer = value; 
                Application.Current.Dispatcher.Invoke(
                    delegate { OnPropertyChanged(nameof(Manufacturer)); });
            } 
        }

        public string DeviceNumber 
        { 
            get 
            { 
                return deviceNumber; 
            } 
            set 
            { 
                deviceNumber = value; 
                Application.Current.Dispatcher.Invoke(
                    delegate { OnPropertyChanged(nameof(DeviceNumber)); });
            } 
        }
    }

}
