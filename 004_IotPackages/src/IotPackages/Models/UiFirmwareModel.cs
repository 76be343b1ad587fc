/*
 * Binding-facing model for one firmware package. It keeps a FirmwareDefinition, copies its title,
 * version and description into fields, and wraps each of its five FirmwareFile slots in a
 * UiFirmwareFile. Setters write through to the definition's model, so SaveCompressed packages
 * whatever was last edited. Dispose passes on to the definition, which deletes its temp folder.
 * AssignPartitionLayout fills in offsets and sizes from one of two fixed tables.
 */
using System;


namespace IotPackages.Models
{
    public class UiFirmwareModel : BaseNotifyModel, IDisposable
    {
        private FirmwareDefinition definition;

        private string title = string.Empty;
        private string version = "0.0";
        private string description = string.Empty;

        public enum PartitionLayouts { Default, AgPartitions }

        public UiFirmwareModel(FirmwareDefinition definition) 
        {
            // A null definition is replaced by an empty one, whose defaults match the field
            // initializers above.
            if(definition != null )
            {
                title = definition.Definition.Title ?? string.Empty;
                version = definition.Definition.Version ?? "0.0" ;
                description = definition.Definition.Description ?? string.Empty ;
            }
            this.definition = definition ?? new FirmwareDefinition();

            Bootloader = new UiFirmwareFile(this.definition.Definition.Bootloader);
            Partitions = new UiFirmwareFile(this.definition.Definition.Partitions);
            BootApp0 = new UiFirmwareFile(this.definition.Definition.BootApp0);
            Firmware = new UiFirmwareFile(this.definition.Definition.Firmware);
            Storage = new UiFirmwareFile(this.definition.Definition.Storage);

            // A Bootloader size of 0 means the slots have no layout yet, so the default layout is
            // applied; because UiFirmwareFile writes through, this also changes the definition's
            // FirmwareFile values.
            if (Bootloader.Size ==0 )
            {
                AssignPartitionLayout(PartitionLayouts.Default);
            }
        }

        public UiFirmwareFile Bootloader {  get; }
        public UiFirmwareFile Partitions { get; }
        public UiFirmwareFile BootApp0 { get; }
        public UiFirmwareFile Firmware { get; }
        public UiFirmwareFile Storage { get;  }

        public string Title 
        { 
            get => title;
            set
            {
                if (title != value) {
                    title = value;
                    definition.Definition.Title = value;
                    OnPropertyChanged();
                }
            } 
        }
        public string Version 
        {
            get => version;
            set
            {
                if (version != value)
                {
                    version = value;
                    definition.Definition.Version = value;
                    OnPropertyChanged();
                }
            }
        }
        public string Description
        {
            get => description;
            set
            {
                if (description != value)
                {
                    description = value;
                    definition.Definition.Description = value;
                    OnPropertyChanged();
                }
            }
        }

        public void Dispose() 
        {
            definition.Dispose();
        }

        /// <summary>
        /// Returns the result of Save, which is false when the title or version is empty.
        /// </summary>
        public bool SaveCompressed() { return definition.Save(); }

        /// <summary>
        /// Both tables share the first three slots and start Firmware at 65536. Default gives
        /// Firmware 1310720 bytes and ends Storage at 2686976+1441792=4128768; AgPartitions gives
        /// Firmware 1572864 bytes and ends Storage at the same point, 3211264+917504=4128768. Any
        /// other enum value changes nothing.
        /// </summary>
        public void AssignPartitionLayout(PartitionLayouts layout) 
        { 
            switch (layout) 
            {
                case PartitionLayouts.Default:
                    Bootloader.SetPartitionData(4096, 28672);
                    Partitions.SetPartitionData(32768, 4096);
                    BootApp0.SetPartitionData(57344, 8192);
                    Firmware.SetPartitionData(65536, 1310720);
                    Storage.SetPartitionData(2686976, 1441792);
                    break;
                case PartitionLayouts.AgPartitions:
                    Bootloader.SetPartitionData(4096, 28672);
                    Partitions.SetPartitionData(32768, 4096);
                    BootApp0.SetPartitionData(57344, 8192);
                    Firmware.SetPartitionData(65536, 1572864);
                    Storage.SetPartitionData(3211264, 917504);
                    break;
            }
        }
    }
}
