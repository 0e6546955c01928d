/*
 * Holds the product, category and template the user picked, or a flag to open a saved template
 * instead. Validation reports one result for each missing choice.
 */
using System.Collections.Generic;
using EvveVex.SmartDeployment.Engine.Common.Validation;
using EvveVex.SmartDeployment.Engine.Model.Config;

namespace EvveVex.SmartDeployment.Templates.Selection
{
	public class Configuration : CloneableConfiguration<Configuration>, IWithValidation
	{
		public string ProductId { get; set; }

		public string CategoryId { get; set; }

		public string TemplateId { get; set; }
		
		public bool OpenSavedTemplate { get; set; }

		/// <summary>
		/// Yields lazily, one result per null, empty or whitespace-only id; with OpenSavedTemplate
		/// set it yields nothing at all.
		/// </summary>
		public IEnumerable<ValidationResult> Validate()
		{
			if (string.IsNullOrWhiteSpace(ProductId) && !OpenSavedTemplate)
				yield return new ValidationResult("Product", Resources.InvalidProductMessage);

			// Category and template are required unless opening a saved template.
			if (string.IsNullOrWhiteSpace(CategoryId) && !OpenSavedTemplate)
				yield return new ValidationResult("Category", Resources.InvalidCategoryMessage);

			if (string.IsNullOrWhiteSpace(TemplateId) && !OpenSavedTemplate)
				yield return new ValidationResult("Template", Resources.InvalidTemplateMessage);
		}
	}
}
