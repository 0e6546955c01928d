/*
 * View models for a Windows selection dialog with two groups of choices, options and OS types. The
 * constructor copies each group and checks its first item. SelectedOption and SelectedOSType
 * return the id of the single checked item and throw when none or several are checked.
 * CheckValidity reads both and refuses one combination with a message box.
 */
using System;
using System.Linq;
using System.Windows;
using EvveVex.SmartDeployment.HypervWizard.Properties;

namespace EvveVex.SmartDeployment.HypervWizard.ViewModel.Template
{
	public class SelectWinOptionViewModel
	{
		public SelectWinOptionViewModel(int optionId, string displayName)
		{
			OptionId = optionId;
			DisplayName = displayName;
		}

		public int OptionId { get; }

		public string DisplayName { get; }

		public bool IsChecked { get; set; }
	}

	public class SelectWinVersionViewModel
	{
		/// <summary>
		/// Requires a non-null options array with at least two entries. Items are copied, so
		/// IsChecked on the caller's objects is never changed.
		/// </summary>
		public SelectWinVersionViewModel(string displayName, string description, SelectWinOptionViewModel[] options, SelectWinOptionViewModel[] types)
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
			OStype = types.Select(o => new SelectWinOptionViewModel(o.OptionId, o.DisplayName)).ToArray();
			OStype[0].IsChecked = true;
			Options = options.Select(o => new SelectWinOptionViewModel(o.OptionId, o.DisplayName)).ToArray();
			Options[0].IsChecked = true;
		}

		public string DisplayName { get; }

		public string Description { get; }

		public SelectWinOptionViewModel[] OStype { get; }

		public SelectWinOptionViewModel[] Options { get; }

		/// <summary>
		/// Throws when no option is checked or more than one is; otherwise returns that option's
		/// id.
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
		/// <summary>
		/// Same rule as SelectedOption, applied to the OS type group.
		/// </summary>
		public int SelectedOSType
		{
			get
			{
				var selected = OStype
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

		/// <summary>
		/// Both getters are read first, so a missing or multiple selection throws before the check.
		/// Option id 0 with OS type id 1 shows the Server2016NotSupported alert and returns false;
		/// any other pair returns true.
		/// </summary>
		public bool CheckValidity()
		{
			var selectedOption = SelectedOption;
			var selectedOsType = SelectedOSType;
			if (selectedOption == 0 && selectedOsType == 1)
			{
				System.Windows.MessageBox.Show(Resources.Server2016NotSupported, "Selection Alert", MessageBoxButton.OK, MessageBoxImage.Exclamation);
				return false;
			}
			return true;
		}
	}
}
