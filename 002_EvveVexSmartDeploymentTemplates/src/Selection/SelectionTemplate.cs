/*
 * Registers three workflow steps for choosing a template. One resets template availability in the
 * engine's depot. One opens the first saved template when that flag is set. One opens the new
 * template whose metadata id equals TemplateId. Both opening steps store the choice in NewTemplate
 * and request Refine.
 */
using System.Linq;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Workflow;
using EvveVex.SmartDeployment.Engine.Workflow.Choices;
using EvveVex.SmartDeployment.Templates.Config;


namespace EvveVex.SmartDeployment.Templates.Selection
{
	public class SelectionTemplate : MetaConfigurationTemplate<Configuration>
	{
		public override string[] Meta => new[]
		{
			Resources.Selection
		};

		public override void SetMethods()
		{
			SetMethod(
				"FilterTemplates",
				delegate(OperationAction parent, ActionResultArguments e)
				{
					// ReSharper disable once PossibleNullReferenceException
					(Engine as EngineBase).TemplateDepot.ResetAvailability();

					return OperationActionResult.Finished;
				});

			SetMethod(
				"OpenSavedTemplate",
				delegate(OperationAction parent, ActionResultArguments e)
				{
					if (Configuration.OpenSavedTemplate)
					{
						// First throws if there is no saved choice.
						Configuration.NewTemplate =
							Configuration.TemplateChoices.Saved.First();

						e.Request = ActionResultRequest.Refine;

						return OperationActionResult.Finished;
					}

					return OperationActionResult.NotSelected;
				});

			SetMethod(
				"OpenNewTemplate",
				delegate(OperationAction parent, ActionResultArguments e)
				{
					// First throws when no new choice has a matching id, and a null TemplateId
					// fails on the Equals call.
					var templateChoice =
						(TemplateChoiceNew) Configuration.TemplateChoices.New.First(
							t => Configuration.TemplateId.Equals(t.TemplateMetadata.Id));

					// Only product-specific configurations receive the selected ProductId; others
					// are opened unchanged.
					if (templateChoice.State.Template.Configuration is IProductSpecificConfiguration productConfig)
					{
						productConfig.ProductType = Configuration.ProductId;
					}

					Configuration.NewTemplate = templateChoice;

					e.Request = ActionResultRequest.Refine;

					return OperationActionResult.Finished;
				});
		}
	}
}
