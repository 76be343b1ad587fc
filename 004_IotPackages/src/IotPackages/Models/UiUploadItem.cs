/*
 * Pairs a display name with a FirmwareFile. Checked starts true and notifies only on a real
 * change, while IsAvailable is computed on every read and raises no notice, so a view sees a file
 * appear or vanish only when it reads the property again.
 */
using System.IO;

namespace IotPackages.Models
{
    /// <summary>
    /// One image of a firmware upload; only checked items whose file exists are flashed.
    /// </summary>
    public class UiUploadItem : BaseNotifyModel
    {
        private bool isChecked = true;

        public UiUploadItem(string name, FirmwareFile definition)
        {
            Name = name;
            Definition = definition;
        }

        public string Name { get; }
        public FirmwareFile Definition { get; }

        public bool Checked
        {
            get => isChecked;
            set
            {
                if (isChecked != value)
                {
                    isChecked = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool IsAvailable => !string.IsNullOrEmpty(Definition.Filename) && File.Exists(Definition.Filename);
    }
}
