namespace EvveVex.SmartDeployment.Templates.Config
{
    /// <summary>
    /// The configuration of a template that adds steps and actions to its trees while it runs,
    /// one set for each host or server group it finds; such a template rebinds its methods after
    /// every change of its trees.
    /// </summary>
    public interface IDynamicTemplateConfiguration
    {
    }
}
