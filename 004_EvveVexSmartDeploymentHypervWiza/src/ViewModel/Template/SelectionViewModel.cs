/*
 * View models for a single group of choices: the group copies its options, checks the first one,
 * and reports the id of the one checked option.
 */
using System;
using System.Linq;

namespace EvveVex.SmartDeployment.HypervWizard.ViewModel.Template
{
	public class SelectionOptionViewModel
	{
		public SelectionOptionViewModel(int optionId, string displayName)
		{
			OptionId = optionId;
			DisplayName = displayName;
		}

		public int OptionId { get; }

		public string DisplayName { get; }

		public bool IsChecked { get; set; }
	}

	public class SelectionViewModel
	{
		/// <summary>
		/// Requires a non-null options array with at least two entries. Options are copied, so the
		/// caller's IsChecked flags stay untouched.
		/// </summary>
		public SelectionViewModel(string displayName, string description, SelectionOptionViewModel[] options)
		{
			if (options == null)
			{
				throw new ArgumentNullException(nameof(options));
			}

			if (options.Length <= 1)
			{
				throw new ArgumentException(null, nameof(options));
			}

			DisplayName = displayName;
			Description = description;
			Options = options.Select(o => new SelectionOptionViewModel(o.OptionId, o.DisplayName)).ToArray();
			Options[0].IsChecked = true;
		}

		public string DisplayName { get; }

		public string Description { get; }

		public SelectionOptionViewModel[] Options { get; }

		/// <summary>
		/// Throws when no option is checked or more than one is; otherwise returns the checked
		/// option's id.
		/// </summary>
		public int SelectedOption
		{
			get
			{
				var selected = Options
					.Where(o => o.IsChecked).ToArray();
				if (selected.Length == 0)
				{
					throw new Exception("No_Selected_Option");
				}

				if (selected.Length > 1)
				{
					throw new Exception("Multi_Selected_Option");
				}

				return selected[0].OptionId;
			}
		}
	}
}
