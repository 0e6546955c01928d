using System;
using System.Collections.Generic;
using System.Linq;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Model.Depot;

namespace EvveVex.SmartDeployment.Tests.ServerTemplates
{
    /// <summary>
    /// Checks that a template's meta and its code agree: loading the template binds every key its
    /// SetMethods names (a missing key throws), and every operation of the meta is bound and mapped.
    /// Shared by the tests of the template metas.
    /// </summary>
    public static class TemplateMetaCheck
    {
        /// <summary>
        /// Loads the template as a depot does.
        /// </summary>
        public static TemplateBase Load(Type type)
        {
            return new TemplateMetadata { Type = type, Title = type.Name }.CreateTemplate();
        }

        /// <summary>
        /// The operations of the template that no code is bound to.
        /// </summary>
        public static List<string> Unbound(TemplateBase template)
        {
            return template.Actions
                .Where(node => node.Data is OperationAction operation && operation.Method == null)
                .Select(node => node.NameKey)
                .ToList();
        }

        /// <summary>
        /// The operations of the template that no step runs.
        /// </summary>
        public static List<string> Unmapped(TemplateBase template)
        {
            var mapped = new HashSet<string>(template.StepActionMap.Select(pair => pair.Item2.NameKey));
            return template.Actions
                .Where(node => node.Data is OperationAction && !mapped.Contains(node.NameKey))
                .Select(node => node.NameKey)
                .ToList();
        }

        /// <summary>
        /// Loads the template and gives each gap between its meta and its code, empty when they agree;
        /// the operations named in <paramref name="mappedByCode"/> are mapped by the template's code.
        /// </summary>
        public static List<string> Gaps(Type type, params string[] mappedByCode)
        {
            var template = Load(type);
            return Unbound(template).Select(key => "unbound: " + key)
                .Concat(Unmapped(template).Where(key => !mappedByCode.Contains(key)).Select(key => "unmapped: " + key))
                .ToList();
        }
    }
}
