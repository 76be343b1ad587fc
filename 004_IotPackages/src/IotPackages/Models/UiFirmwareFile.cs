/*
 * Wraps one FirmwareFile for binding. The constructor copies the file's offset, size and name into
 * local fields, and each setter writes a changed value both locally and to the wrapped object, so
 * edits made in the UI reach the model that Save serializes. Changes made directly to the
 * FirmwareFile after construction are not seen by these getters.
 */
using System.Windows;


namespace IotPackages.Models
{
    public class UiFirmwareFile : BaseNotifyModel
    {
        private string filename;
        private FirmwareFile file;

        private int offest = 0;
        private int size = 0;

        public UiFirmwareFile(FirmwareFile file)
        {
            this.file = file;
            this.offest = file.Offest;
            this.size = file.Size;
            this.filename = file.Filename;
        }

        public int Offest
        {
            get
            {
                return offest;
            }
            set
            {
                // An equal value returns early, with no notification and no write to the wrapped
                // file.
                if (offest != value)
                {
                    offest = value;
                    file.Offest = value;
                    OnPropertyChanged();
                }
            }
        }

        public int Size
        {
            get
            {
                return size;
            }
            set
            {
                if (size != value)
                {
                    size = value;
                    file.Size = value;
                    OnPropertyChanged();
                }
            }
        }

        public string Filename
        {
            get
            {
                return filename;
            }
            set
            {
                if (filename != value)
                {
                    filename = value;
                    file.Filename = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Goes through the property setters, so each of the two values raises its own
        /// notification, and only if it differs from the current value.
        /// </summary>
        public void SetPartitionData(int offest, int size)
        {
            Offest = offest;
            Size = size;
        }
    }

}
