using EvveVex.SmartDeployment.Templates;
using EvveVex.SmartDeployment.Templates.Cluster.CSV;
using EvveVex.SmartDeployment.Templates.Cluster.Share;
using EvveVex.SmartDeployment.Tests.ServerTemplates;
using Xunit;
using ShareConfiguration = EvveVex.SmartDeployment.Templates.Cluster.Share.Configuration;

namespace EvveVex.SmartDeployment.Tests.ClusterStorage
{
    /// <summary>
    /// The stand-alone share and cluster shared volume templates, which no depot lists, load their
    /// metas and bind them.
    /// </summary>
    public class StandAloneTemplateMetaTests
    {
        [Fact]
        public void CsvTemplateLoadsAndBindsItsMeta()
        {
            Assert.Empty(TemplateMetaCheck.Gaps(typeof(CSVTemplate)));
        }

        /// <summary>
        /// Loaded, the share template binds its first step; once the steps of a new or an existing
        /// file server are put in (as its UpdateTemplate action does), every action is bound.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ShareTemplateBindsItsStepsOnceTheFileServerStepsAreIn(bool fileServerExists)
        {
            var template = TemplateMetaCheck.Load(typeof(ShareTemplate));
            Assert.DoesNotContain("UpdateTemplate", TemplateMetaCheck.Unbound(template));
            Assert.Contains("^Share^Create", TemplateMetaCheck.Unbound(template));

            ((ShareConfiguration)template.Configuration).FileServerExists = fileServerExists;
            TemplateFragmentBase.InsertTemplate((ShareTemplate)template, "^FileServer",
                fileServerExists ? Resources.Share_FileServerExists_fragment : Resources.Share_FileServerNew_fragment);
            template.SetMethods();

            Assert.Empty(TemplateMetaCheck.Unbound(template));
            Assert.Empty(TemplateMetaCheck.Unmapped(template));
        }
    }
}
