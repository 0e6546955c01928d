/*
 * Describes an inventory item that can be validated. Id and Name can be set, while DisplayName and
 * both subitem arrays only have getters.
 */
namespace EvveVex.SmartDeployment.Templates.Tin
{
    using EvveVex.SmartDeployment.Engine.Common.Validation;

    public interface ITinInventoryItem : IWithValidation
    {
        string Id
        {
            get;
            set;
        }

        string Name
        {
            get;
            set;
        }

        string DisplayName
        {
            get;
        }

        string[] Subitems
        {
            get;
        }

        string[] SubitemNames
        {
            get;
        }
    }
}
