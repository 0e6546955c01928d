using System.Text;
using EvveVex.SmartDeployment.Actions.Validation;
using EvveVex.SmartDeployment.Engine.Common;

namespace EvveVex.SmartDeployment.Templates.Config
{
    /// <summary>
    /// Represents server group data.
    /// </summary>
    internal class StorableServerGroupData : StorableObject
    {
        /// <inheritdoc />
        public StorableServerGroupData()
        {}

        /// <summary>
        /// Initializes <see cref="StorableServerGroupData" /> with <see cref="ServerGroupData" /> object.
        /// </summary>
        /// <param name="serverGroupData"></param>
        public StorableServerGroupData(
            ServerGroupData serverGroupData)
            : this()
        {
            // There is no null check here, so a null argument throws NullReferenceException.
            Id = serverGroupData.Id;
            Alias = serverGroupData.Alias;
        }

        /// <summary>
        /// Gets or sets server group id.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets server group alias.
        /// </summary>
        public string Alias { get; set; }

        /// <inheritdoc />
        public override void Store(
            StringBuilder storage)
        {
            // This class writes no base values, so Restore must not defer to a base class either.
            StoreString(
                storage,
                nameof(Id),
                Id);

            StoreString(
                storage,
                nameof(Alias),
                Alias);
        }

        /// <inheritdoc />
        public override bool Restore(
            string name,
            string value)
        {
            switch (name)
            {
                case nameof(Id):
                    Id = RestoreString(value);
                    break;
                case nameof(Alias):
                    Alias = RestoreString(value);
                    break;
                default:
                    return false;
            }

            return true;
        }
    }
}
