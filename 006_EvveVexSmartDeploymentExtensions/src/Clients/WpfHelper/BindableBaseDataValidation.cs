using System;
using System.ComponentModel;
using System.Linq;

namespace EvveVex.SmartDeployment.Clients.Common.WpfHelper
{
    /// <summary>
    /// A view model that checks its own properties: the indexer gives the error of one property
    /// (empty when it is valid), Error joins the errors of all of them.
    /// </summary>
    public abstract class BindableBaseDataValidation : BindableBase, IDataErrorInfo
    {
        /// <summary>
        /// Raised after a change that may have made a property valid or invalid.
        /// </summary>
        public event Action ErrorChanged;

        /// <summary>
        /// The error of the named property, or an empty string when it is valid.
        /// </summary>
        public abstract string this[string propertyName] { get; }

        /// <summary>
        /// The errors of every public property of the view model, one a line; empty when all are
        /// valid.
        /// </summary>
        public string Error
        {
            get
            {
                var errors = GetType().GetProperties()
                    .Where(property => property.CanRead && property.GetIndexParameters().Length == 0 && property.Name != nameof(Error))
                    .Select(property => this[property.Name])
                    .Where(error => !string.IsNullOrWhiteSpace(error));
                return string.Join(Environment.NewLine, errors);
            }
        }

        /// <summary>
        /// Tells the views and the ErrorChanged listeners that the errors may have changed.
        /// </summary>
        protected void RaiseErrorChanged()
        {
            RaisePropertyChanged(nameof(Error));
            ErrorChanged?.Invoke();
        }
    }
}
