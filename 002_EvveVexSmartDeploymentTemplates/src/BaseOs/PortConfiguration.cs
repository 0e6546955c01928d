/*
 * Defines the data every port shares (a name, a physical name, role flags and whether SSV found
 * it) and how these fields are stored and restored by name. Subclasses extend Store and Restore by
 * calling the base first, so these entries come before their own.
 */
using EvveVex.SmartDeployment.Engine.Common;
using System.Text;

namespace EvveVex.SmartDeployment.Templates.BaseOs
{
    public abstract class PortConfiguration : StorableObject
    {
        public string Name { get; set; }
        public string PhysicalName;
        /// <summary>
        /// The three role flags are independent, so one port can hold several roles at once, and
        /// validation and the summary read each flag separately.
        /// </summary>
        public bool IsFrontEnd { get; set; }
        public bool IsMirror { get; set; }
        public bool IsBackEnd { get; set; }
        public bool IsFoundBySSV;

        public override void Store(StringBuilder storage)
        {
            StorableItem.StoreString(storage, "Name", Name);
            StorableItem.StoreString(storage, "PhysicalName", PhysicalName);
            StorableItem.StoreValue(storage, "IsFrontEnd", IsFrontEnd);
            StorableItem.StoreValue(storage, "IsMirror", IsMirror);
            StorableItem.StoreValue(storage, "IsBackEnd", IsBackEnd);
            StorableItem.StoreValue(storage, "IsFoundBySSV", IsFoundBySSV);
        }

        /// <summary>
        /// Returns false for any name not listed, which tells a subclass to try its own names next.
        /// </summary>
        public override bool Restore(string name, string value)
        {
            switch (name)
            {
                case "Name":
                    Name = StorableItem.RestoreString(value);
                    break;

                case "PhysicalName":
                    PhysicalName = StorableItem.RestoreString(value);
                    break;

                case "IsFrontEnd":
                    IsFrontEnd = StorableItem.RestoreValue<bool>(value);
                    break;

                case "IsMirror":
                    IsMirror = StorableItem.RestoreValue<bool>(value);
                    break;

                case "IsBackEnd":
                    IsBackEnd = StorableItem.RestoreValue<bool>(value);
                    break;

                case "IsFoundBySSV":
                    IsFoundBySSV = StorableItem.RestoreValue<bool>(value);
                    break;

                default:
                    return false;
            }

            return true;
        }
    }
}
