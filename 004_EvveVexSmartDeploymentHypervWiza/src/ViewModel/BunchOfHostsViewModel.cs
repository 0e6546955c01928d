/*
 * Collects a list of host names and credentials for the wizard and connects through the Cluster
 * singleton. SetValues fills the fields from saved settings and, for some wizard types, from the
 * wizard's command parameters; in unattended mode it queues Login on the dispatcher so the login
 * runs without user input. Login saves the credential choice, follows the cluster's progress
 * events while it connects, sends a trimmed and deduplicated host list, and calls CloseAction on
 * success. LoadFromFile merges host names from a text file into the current list, and
 * ValidateFields decides whether the login command is enabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using EvveVex.SmartDeployment.Clients.Common.WpfHelper;
using EvveVex.SmartDeployment.HypervWizard.Helper;
using EvveVex.SmartDeployment.HypervWizard.Model;
using EvveVex.SmartDeployment.HypervWizard.Properties;
using EvveVex.SmartDeployment.Templates.GuestOs;

namespace EvveVex.SmartDeployment.HypervWizard.ViewModel
{
  public class BunchOfHostsViewModel : BindableBase
  {
    /// <summary>
    /// SetValues writes these backing fields directly rather than through the properties, because
    /// LoginCommand is still null then and most setters call LoginCommand.RaiseCanExecuteChanged.
    /// </summary>
    private bool _isDefaultCredentials;
    private string _clusterUserName;
    private SecureString _clusterPassword;
    private string _ssyAddress;
    private SecureString _ssyPassword;
    private bool _isLoggedIn;
    private bool _isProgress;
    private string _progressSatusText;
    private List<HostNode> _hostNodes;
    private bool _hostNodesIsReadonly;
    public Action CloseAction { get; set; }
    public IMessageBoxService MessageBoxService { get; set; }

    public RelayCommand LoginCommand { get; set; }
    public RelayCommand LoadFromFileCommand { get; set; }

    public BunchOfHostsViewModel()
    {
      Initialize();
    }

    private void Initialize()
    {
      SetValues();
      // Login can run from the UI only when ValidateFields returns true; the setters below refresh
      // that check after each relevant change.
      LoginCommand = new RelayCommand(Login, ValidateFields);
      LoadFromFileCommand = new RelayCommand(LoadFromFile);
    }

    private void SetValues()
    {
      _isDefaultCredentials = Settings.Default.UseDefaultCredentials;
      _clusterUserName = Settings.Default.ClusterUserName;
      switch (Wizard.GetInstance().WizardType)
      {
        case WizardType.UnattendedDeployAdd:
        {
          var parameters = (UnattendedDeployAdd) Wizard.GetInstance().CommandParameters;
          // Each hypervisor becomes a node named by its Connection when that is not blank,
          // otherwise by HostName; for example, a blank Connection and HostName "hv01" give
          // "hv01".
          _hostNodes = parameters.Hypervisors == null
            ? new List<HostNode>()
            : parameters.Hypervisors
              .Select(h => new HostNode {NodeName = !string.IsNullOrWhiteSpace(h.Connection) ? h.Connection : h.HostName})
              .ToList();
          // A missing credential switches to default credentials and leaves the saved user name in
          // place.
          if (parameters.Credential == null)
          {
            _isDefaultCredentials = true;
          }
          else
          {
            _isDefaultCredentials = false;
            _clusterUserName = parameters.Credential.UserName;
            _clusterPassword = parameters.Credential.SecurePassword;
          }

          // Only the scalability scenario supplies a connection host and password; otherwise both
          // stay null.
          if (parameters.Scenario == HypervGuestOsConfigurationScenario.Scalability)
          {
            _ssyAddress = parameters.InitialConnectionHost;
            _ssyPassword = parameters.DcsAdminPassword;
          }

          // The lambda runs later on the UI thread, after Initialize has assigned LoginCommand, so
          // an unattended run logs in with no click.
          System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => LoginCommand.Execute(null)));
          break;
        }

        case WizardType.LoadTemplate:
        {
          // A loaded template supplies the hosts and, for scalability, the address, but no
          // credentials or password, so the user must still enter them.
          var parameters = (UnattendedDeployAdd) Wizard.GetInstance().CommandParameters;
          _hostNodes = parameters.Hypervisors == null
            ? new List<HostNode>()
            : parameters.Hypervisors
              .Select(h => new HostNode { NodeName = !string.IsNullOrWhiteSpace(h.Connection) ? h.Connection : h.HostName })
              .ToList();

          if (parameters.Scenario == HypervGuestOsConfigurationScenario.Scalability)
          {
            _ssyAddress = parameters.InitialConnectionHost;
          }

          // Writing the field directly keeps LoadHostsEnabled false from the start, so the
          // template's host list cannot be replaced from a file.
          _hostNodesIsReadonly = true;
          break;
        }

        default:
          _hostNodes = new List<HostNode>();
          break;
      }

      _isProgress = false;
      _progressSatusText = Resources.StatusReady;
      _isLoggedIn = false;
    }

    public bool LoadHostsEnabled => !HostNodesIsReadonly;

    public bool HostNodesIsReadonly
    {
      get => _hostNodesIsReadonly;
      set
      {
        _hostNodesIsReadonly = value;
        RaisePropertyChanged("HostNodesIsReadonly");
        RaisePropertyChanged("LoadHostsEnabled");
      }
    }

    public List<HostNode> HostNodes
    {
      get => _hostNodes;
      set
      {
        _hostNodes = value;
        RaisePropertyChanged("HostNodes");  
      }
    }

    public bool IsCredentialsEnabled => !IsDefaultCredentials;

    public bool IsDefaultCredentials
    {
      get => _isDefaultCredentials;
      set
      {
        _isDefaultCredentials = value;
        RaisePropertyChanged("IsDefaultCredentials");
        RaisePropertyChanged("IsCredentialsEnabled");
        // Switching to default credentials clears the user name and password; switching back does
        // not restore them.
        if (value)
        {
          _clusterUserName = string.Empty;
          RaisePropertyChanged("ClusterUserName");
          _clusterPassword = null;
          RaisePropertyChanged("ClusterPassword");
        }

        LoginCommand.RaiseCanExecuteChanged();
      }
    }

    public string ClusterUserName
    {
      get => _clusterUserName;
      set
      {
        _clusterUserName = value;
        RaisePropertyChanged("ClusterUserName");
        LoginCommand.RaiseCanExecuteChanged();
      }
    }

    public SecureString ClusterPassword
    {
      get => _clusterPassword;
      set
      {
        _clusterPassword = value;
        RaisePropertyChanged("ClusterPassword");
        LoginCommand.RaiseCanExecuteChanged();
      }
    }

    public string SsyAddress
    {
      get => _ssyAddress;
      set
      {
        _ssyAddress = value;
        RaisePropertyChanged("SsyAddress");
        LoginCommand.RaiseCanExecuteChanged();
      }
    }

    public SecureString SsyPassword
    {
      get => _ssyPassword;
      set
      {
        _ssyPassword = value;
        RaisePropertyChanged("SsyPassword");
        LoginCommand.RaiseCanExecuteChanged();
      }
    }

    /// <summary>
    /// This reads the scenario from the Cluster singleton, not from the wizard parameters, and
    /// raises no change notification.
    /// </summary>
    public bool IsScalability =>
      Cluster.GetInstance().Scenario == HypervGuestOsConfigurationScenario.Scalability;

    public bool IsReady => !IsProgress;

    public bool IsProgress
    {
      get => _isProgress;
      set
      {
        _isProgress = value;
        RaisePropertyChanged("IsReady");
        RaisePropertyChanged("IsProgress");
      }
    }

    public string ProgressStatusText
    {
      get => _progressSatusText;
      set
      {
        _progressSatusText = value;
        RaisePropertyChanged("ProgressStatusText");
      }
    }

    public bool IsLoggedIn
    {
      get => _isLoggedIn;
      set
      {
        if (value == _isLoggedIn) return;
        _isLoggedIn = value;
        RaisePropertyChanged("IsLoggedIn");
      }
    }

    private async void Login(object parameter)
    {
      // The credential choice and user name are saved before connecting, so they persist even if
      // the login fails; the password is never saved.
      Settings.Default.UseDefaultCredentials = _isDefaultCredentials;
      Settings.Default.ClusterUserName = _clusterUserName;
      Settings.Default.Save();
      IsProgress = true;
      // The handler is removed again in the finally block, so repeated logins do not stack
      // subscriptions.
      Cluster.GetInstance().ProgressChanged += LoginViewModel_ProgressChanged;
      try
      {
        // Null user name and password tell the cluster connection to use the default credentials.
        var userName = _isDefaultCredentials ? null : _clusterUserName;
        var pwd = _isDefaultCredentials ? null : _clusterPassword;
        // Blank names are dropped, the rest are trimmed and deduplicated ignoring case, and the
        // first spelling is kept; " HV1", "hv1 " and "" become just "HV1".
        await Cluster.GetInstance().ConnectAndQueryData(_ssyAddress, _ssyPassword,
          HostNodes.Where(h => !string.IsNullOrWhiteSpace(h.NodeName)).Select(h => h.NodeName.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(), userName, pwd);
        IsLoggedIn = true;
        ProgressStatusText = Resources.StatusReady;
      }
      catch (Exception)
      {
        IsLoggedIn = false;
        ProgressStatusText = Resources.StatusLoginFailed;
        if (Wizard.GetInstance().WizardType == WizardType.UnattendedDeployAdd)
        {
          // In an unattended run a failed login ends the process with exit code -1, so the message
          // box below is shown only for the other wizard types.
          Environment.Exit(-1);
        }

        MessageBoxService.Show(Resources.AuthenticationFailed, Resources.LoginDisplayName, MessageBoxButton.OK,
          MessageBoxImage.Hand);
      }
      finally
      {
        Cluster.GetInstance().ProgressChanged -= LoginViewModel_ProgressChanged;
        IsProgress = false;
      }

      // This runs after the finally block, so IsProgress is already false when the view closes.
      if (IsLoggedIn)
      {
        CloseAction();
      }
    }

    private void LoadFromFile(object obj)
    {
      var openFileDialog = new OpenFileDialog
      {
        Title = Resources.OpenFileDialogTextDisplayName,
        Filter = @"TXT files|*.txt"
      };
      if (openFileDialog.ShowDialog() !=
          DialogResult.OK) return;
      var allHosts = new List<string>();
      // Existing entries are cleaned the same way as in Login before file lines are appended.
      allHosts.AddRange(HostNodes.Where(h => !string.IsNullOrWhiteSpace(h.NodeName)).Select(h => h.NodeName.Trim()).Distinct(StringComparer.OrdinalIgnoreCase));
      using (var sr = new StreamReader(openFileDialog.FileName))
      {
        try
        {
          string line;
          while ((line = sr.ReadLine()) != null)
          {
            // Blank or whitespace-only lines are skipped; every other line is trimmed and counts
            // as one host.
            if (string.IsNullOrWhiteSpace(line))
            {
              continue;
            }

            allHosts.Add(line.Trim());
          }
        }
        finally
        {
          sr.Close();
        }
      }

      // Duplicates between the existing list and the file are removed ignoring case, and the
      // result is sorted by name. For example, existing "hv2" plus file lines "HV2" and "hv1"
      // gives hv1, hv2.
      HostNodes = allHosts.Distinct(StringComparer.OrdinalIgnoreCase).Select(h => new HostNode { NodeName = h }).OrderBy(h => h.NodeName).ToList();
    }

    private void LoginViewModel_ProgressChanged(string status)
    {
      // Each status message from the cluster replaces the text shown during the login.
      ProgressStatusText = status;
    }

    private bool ValidateFields(object parameter)
    {
      var isValid = true;
      if (IsScalability)
      {
        // In the scalability scenario, an address and a non-empty password are also required.
        isValid = !string.IsNullOrWhiteSpace(_ssyAddress) && (SsyPassword?.Length ?? 0) > 0;
      }

      // Either default credentials are chosen, or a non-blank user name and a non-empty password
      // are present; the scalability check is then applied on top.
      return (_isDefaultCredentials || (!string.IsNullOrWhiteSpace(_clusterUserName) && (ClusterPassword?.Length ?? 0) > 0)) && isValid;
    }
  }
}
