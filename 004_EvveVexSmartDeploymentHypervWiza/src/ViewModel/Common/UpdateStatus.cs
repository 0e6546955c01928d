/*
 * Holds the display state of one deployment step for data binding: the current task caption, its
 * start time, a details line, a progress value and a status. Setting Status also works out the
 * icon path and raises change notices for the text and icon that depend on it. SetStatus records a
 * step outcome and clears the task fields once the step is no longer running. SetCurrentTask fills
 * those fields from an OperationAction.
 */
using System;

using EvveVex.SmartDeployment.Clients.Common.WpfHelper;
using EvveVex.SmartDeployment.Engine.Model;

namespace EvveVex.SmartDeployment.HypervWizard.ViewModel.Common
{
	public class UpdateStatus : BindableBase
	{
		public const string PendingImage = "/Resources/icons-Skipped.png";
		public const string RunningImage = "/Resources/icons-Run.png";
		public const string PassedImage = "/Resources/icons-Passed.png";
		public const string FailedImage = "/Resources/icons-ErrorFilled.png";

		private string _currentTask;
		private string _taskStartTime;
		private string _details;
		private double _progressValue;
		private StepStatus _status;

		public string CurrentTask
		{
			get
			{
				return _currentTask;
			}
			set
			{
				_currentTask = value;

				RaisePropertyChanged(nameof(CurrentTask));
			}
		}

		public string TaskStartTime
		{
			get
			{
				return _taskStartTime;
			}
			set
			{
				_taskStartTime = value;

				RaisePropertyChanged(nameof(TaskStartTime));
			}
		}

		public string Details
		{
			get
			{
				return _details;
			}
			set
			{
				_details = value;

				RaisePropertyChanged(nameof(Details));
			}
		}

		public double ProgressValue
		{
			get
			{
				return _progressValue;
			}
			set
			{
				_progressValue = value;

				RaisePropertyChanged(nameof(ProgressValue));
			}
		}

		/// <summary>
		/// Has no change notice of its own; the Status setter assigns it and raises the notice for
		/// it.
		/// </summary>
		public string StatusImage
		{
			get;
			private set;
		}

		public StepStatus Status
		{
			get
			{
				return _status;
			}
			set
			{
				// StatusImage is recomputed before any notice is raised, so a binding that
				// refreshes on the Status notice already reads the matching icon path. StatusText
				// is derived from _status, so it gets its own notice here.
				_status = value;
				StatusImage = ToImagePath(_status);
				RaisePropertyChanged(nameof(Status));
				RaisePropertyChanged(nameof(StatusText));
				RaisePropertyChanged(nameof(StatusImage));
			}
		}

		public string StatusText
		{
			get
			{
				// Running gives an empty string; every other value gives the enum name, e.g.
				// Failed gives "Failed".
				switch (_status)
				{
					case StepStatus.Running:
						return string.Empty;

					default:
						return _status.ToString();
				}
			}
		}

		/// <summary>
		/// Values outside the four mapped ones give an empty path.
		/// </summary>
		private static string ToImagePath(StepStatus status)
		{
			switch (status)
			{
				case StepStatus.Pending:
					return PendingImage;

				case StepStatus.Running:
					return RunningImage;

				case StepStatus.Passed:
					return PassedImage;

				case StepStatus.Failed:
					return FailedImage;

				default:
					return "";
			}
		}

		/// <summary>
		/// Status is set first, then Details. Newlines in details become spaces, so "a\nb" shows as
		/// "a b"; null details stays null. For any status other than Running, the caption and start
		/// time are cleared.
		/// </summary>
		public void SetStatus(StepStatus status, string details = null)
		{
			Status = status;
			Details = details?.Replace("\n", " ");

			if (status != StepStatus.Running)
			{
				CurrentTask = TaskStartTime = null;
			}
		}

		/// <summary>
		/// Throws on a null action. A null Started time leaves TaskStartTime null; otherwise it is
		/// shown in local time in long time format.
		/// </summary>
		public void SetCurrentTask(OperationAction action)
		{
			if (action == null)
			{
				throw new ArgumentNullException(nameof(action));
			}

			CurrentTask = action.Caption;
			TaskStartTime = action.Started?.ToLocalTime().ToLongTimeString();
		}
	}
}
