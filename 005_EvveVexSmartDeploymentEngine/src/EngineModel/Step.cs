using System.Text;
using EvveVex.Integrations.Common.Pattern;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Collections;

namespace EvveVex.SmartDeployment.Engine.Model
{
    /// <summary>
    /// A step of the wizard: a page (unless NoPage) that may start the actions mapped to it and to
    /// the plain steps before it (TriggersAction), or the deferred actions of the steps since the
    /// previous such step (TriggersDeferredExecution).
    /// </summary>
    public class Step : StorableItem, INamedItem, ITagged<string>
    {
        public string Name { get; set; }

        public string Title { get; set; }

        public string Tag { get; set; }

        public bool NoPage { get; set; }

        public bool TriggersAction { get; set; }

        public bool TriggersDeferredExecution { get; set; }

        public bool Parallel { get; set; }

        public bool ShowProgress { get; set; }

        /// <summary>
        /// Name is not written, so Restore never sets it. Keys come from nameof, so renaming a
        /// property orphans values in saved files.
        /// </summary>
        public override void Store(StringBuilder storage)
        {
            StoreString(storage, nameof(Title), Title);
            // A null Tag is left out, so Restore leaves Tag unset rather than assigning null.
            if (Tag != null)
                StoreString(storage, nameof(Tag), Tag);
            StoreValue(storage, nameof(NoPage), NoPage);
            StoreValue(storage, nameof(TriggersAction), TriggersAction);
            StoreValue(storage, nameof(TriggersDeferredExecution), TriggersDeferredExecution);
            StoreValue(storage, nameof(Parallel), Parallel);
            StoreValue(storage, nameof(ShowProgress), ShowProgress);
        }

        public override bool Restore(string name, string value)
        {
            switch (name)
            {
                case nameof(Title): Title = RestoreString(value); break;
                case nameof(Tag): Tag = RestoreString(value); break;
                case nameof(NoPage): NoPage = RestoreValue<bool>(value); break;
                case nameof(TriggersAction): TriggersAction = RestoreValue<bool>(value); break;
                case nameof(TriggersDeferredExecution): TriggersDeferredExecution = RestoreValue<bool>(value); break;
                case nameof(Parallel): Parallel = RestoreValue<bool>(value); break;
                case nameof(ShowProgress): ShowProgress = RestoreValue<bool>(value); break;
                // False lets the caller handle names this class does not know; true means the
                // value was consumed.
                default: return false;
            }
            return true;
        }

        /// <summary>
        /// Name shows only when Title is null.
        /// </summary>
        public override string ToString() => Title ?? Name;
    }
}
