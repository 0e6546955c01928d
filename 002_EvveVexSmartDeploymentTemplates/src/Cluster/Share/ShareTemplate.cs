/*
 * Turns the Share resource into an action template and binds its named steps to code through a
 * share TemplateFragment tied to this template. SetMethods binds validation, the file server
 * lookup and the UpdateTemplate step. UpdateTemplate inserts the file server fragment and calls
 * SetMethods again, and on that second pass the create steps get bound too.
 */
using EvveVex.SmartDeployment.Engine.Model;

namespace EvveVex.SmartDeployment.Templates.Cluster.Share
{
    public class ShareTemplate : ActionTemplate<Configuration>
    {
        private readonly TemplateFragment _shareTemplate;

        public ShareTemplate()
        {
            _shareTemplate = new TemplateFragment(this);
        }

        public override string[] Meta => ApplyFragments(Resources.Share);

        public override void SetMethods()
        {
            _shareTemplate.ValidateDiskName("Validate", Configuration);

            SetMethod("GetFileServer", parent =>
            {
                _shareTemplate.GetFileServerConfigMethod(Configuration);

                return OperationActionResult.Success;
            });

            SetMethod("UpdateTemplate", parent =>
            {
                _shareTemplate.UpdateFileServerMethod(string.Empty, Configuration);

                return OperationActionResult.Success;
            });

            // Binds the create steps once UpdateTemplate has put in the file server's steps (with an
            // empty step the existence check in CreateFileServerAndShare is skipped).
            if (Actions.TryFindByNameKey("^FileServer^Online") != null)
                _shareTemplate.CreateFileServerAndShare(string.Empty, Configuration);
        }

    }
}
