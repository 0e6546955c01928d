/*
 * Marks configurations that carry a product type held as a string.
 */
namespace EvveVex.SmartDeployment.Templates.Config
{
    public interface IProductSpecificConfiguration
    {
        string ProductType { get; set; }
    }
}
