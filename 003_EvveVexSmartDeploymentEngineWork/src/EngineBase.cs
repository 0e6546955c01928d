/*
 * Runs a step-by-step session over a template. It picks a configuration to open and loads its
 * saved or fresh state into the step and action drivers. It then runs a foreground thread that
 * waits on five request events (Back, Next, Exit, Reboot, Template change), which the public
 * request methods set. The whole state is written to the configuration file before each request is
 * handled and after every completed action. Loading goes through a full unmount, a state restore
 * and a remount, and events are raised only while mounted.
 */
using EvveVex.SmartDeployment.Common;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Collections;
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Engine.Model.Choices;
using EvveVex.SmartDeployment.Engine.Model.Depot;
using EvveVex.SmartDeployment.Engine.Workflow.Choices;
using EvveVex.SmartDeployment.Engine.Workflow.Drivers;
using EvveVex.SmartDeployment.Engine.Workflow.Properties;
using EvveVex.SmartDeployment.Engine.Workflow.Sinks;
using EvveVex.SmartDeployment.Engine.Workflow.States;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Action = EvveVex.SmartDeployment.Engine.Model.Action;

namespace EvveVex.SmartDeployment.Engine.Workflow
{
    public abstract class EngineBase : Stateable<EngineBase, EngineState>, IEngine, IDisposable
    {
        public delegate void OnEngineExitedDelegate();

        public delegate void OnShowMessageDelegate(string message);

        public delegate void OnTemplateChangedDelegate(NTree<Step> changedStep, NTree<Action> changedAction);

        public delegate void OnTemplateLoadedDelegate(bool isNew);

        #region Engine objects

        public readonly TemplateDepot TemplateDepot;
        /// <summary>
        /// The drivers and the sink are built once in the constructor; loading a configuration
        /// replaces only the template and step markers under them.
        /// </summary>
        public readonly StepDriver StepDriver;
        public readonly ActionDriver ActionDriver;
        public readonly StepActionDriver StepActionDriver;
        public readonly MainSink MainSink;

        #endregion Engine objects

        #region Read/Store methods

        /// <summary>
        /// Path of this template's file
        /// </summary>
        public string FilePath { get; protected set; }

        private object _writeDataLock = new object();
        /// <summary>
        /// Matched by template id; for this template Store writes nothing, so choosing among
        /// configurations never creates or overwrites a file.
        /// </summary>
        public bool IsSelectionTemplate => Template != null && TemplateDepot.SelectionTemplate != null && Template.TemplateMetadata.Id == TemplateDepot.SelectionTemplate.Id;

        /// <summary>
        /// Stores the current object to its file
        /// </summary>
        public void Store()
        {
            // Returns quietly, so TryStore still reports success.
            if (IsSelectionTemplate)
                return;

            var storage = new StringBuilder();
            // The state is fully serialised into the builder before the file is touched, so a
            // failure while serialising leaves the file as it was.
            ToState().StoreContainer(storage);

            WriteData(storage.ToString());
        }

        public bool TryStore()
        {
            return TryStore(out Exception exception);
        }

        /// <summary>
        /// Catches any failure from Store, logs its message and hands it back through exception;
        /// returns false only in that case.
        /// </summary>
        public bool TryStore(out Exception exception)
        {
            exception = null;
            bool success = false;

            try
            {
                Store();
                success = true;
            }
            catch (Exception ex)
            {
                exception = ex;
                Log.Write(exception.Message);
            }
            
            return success;
        }

        /// <summary>
        /// Fills the template choices from disk and from the depot, then opens one of them. A saved
        /// file that fails to load is logged and skipped, with a separate message when the failure
        /// is a CryptographicException.
        /// </summary>
        private void load()
        {
            _templateChoices.Clear();

            //Load all old configurations
            var paths = FileNameController.GetAll();
            foreach(var path in paths)
            {
                try
                {
                    _templateChoices.Saved.Add(loadFromFile(path));
                }
                catch (CryptographicException cEx)
                {
                    Log.Write(cEx.ToString());
                    Log.Write(string.Format(Resources.LoadFromProtectedFileFailed, path));
                }
                catch (Exception ex)
                {
                    Log.Write(ex.ToString());
                    Log.Write(string.Format(Resources.LoadFromFileFailed, path));
                }
            }

            //Load all new configurations
            foreach (var meta in TemplateDepot.Templates)
            {
                // Every depot template is also offered as a fresh, defaulted configuration.
                _templateChoices.New.Add(new TemplateChoiceNew(EngineState.GetNew(meta)));
            }

            // Choice order: first the selection template, opened fresh with all choices attached
            // to its configuration; otherwise a saved file named configuration, falling back to
            // the first saved one; otherwise the first new choice, which needs the depot to hold
            // at least one template.
            if (TemplateDepot.SelectionTemplate != null)
            {
                loadChoice(new TemplateChoiceNew(EngineState.GetNew(TemplateDepot.SelectionTemplate, _templateChoices)));
            }
            else if (_templateChoices.Saved.Count > 0)
            {
                var templateChoice = _templateChoices.Saved.Cast<TemplateChoiceSaved>()
                    .FirstOrDefault(t => Path.GetFileNameWithoutExtension(t.FilePath) == FileNameController.DefaultName)
                    ?? _templateChoices.Saved[0];
                loadChoice(templateChoice);
            }
            else
            {
                loadChoice(_templateChoices.New[0]);
            }
        }

        /// <summary>
        /// Opens a saved file without starting its actions, unlike loadAfterReboot.
        /// </summary>
        public void LoadAfterRebootSuspended(string filePath)
        {
            loadChoice(loadFromFile(filePath));
        }

        /// <summary>
        /// Used when started with -r: it reopens the file written before the reboot and starts
        /// running actions at once.
        /// </summary>
        private void loadAfterReboot(string filePath)
        {
            loadChoice(loadFromFile(filePath));

            StepActionDriver.RunActionsAsync();
        }

        /// <summary>
        /// Reads the whole file, parses it against the depot's templates and keeps the path, so
        /// later stores write back to the same file.
        /// </summary>
        private TemplateChoiceSaved loadFromFile(string filePath)
        {
            using (var s = new StringReader(File.ReadAllText(filePath)))
            {
                return new TemplateChoiceSaved(EngineState.GetSaved(TemplateDepot, s), filePath);
            }
        }

        #endregion Read/Store methods

        /// <summary>
        /// Steps are ordered: unmount so that no events fire while the state is half replaced,
        /// restore the state, run ProcessInProgress and ProcessReboot on it, remount, and only then
        /// raise OnTemplateLoaded, because FireEvent drops events while unmounted.
        /// </summary>
        protected void loadChoice(TemplateChoice templateChoice)
        {
            Log.Write($"Template requested: {templateChoice}");

            Unmount(true);

            this.FilePath = templateChoice.FilePath;
            // The choice must be a TemplateChoiceWithState; for any other kind the cast gives
            // null.
            this.FromState((templateChoice as TemplateChoiceWithState).State);

            StepActionDriver.ProcessInProgress();
            StepActionDriver.ProcessReboot();

            Mount(true);

            fireTemplateLoaded(templateChoice is TemplateChoiceNew);
        }

        internal void fireTemplateLoaded(bool isNew)
        {
            FireEvent(OnTemplateLoaded, isNew);
        }

        public event OnTemplateLoadedDelegate OnTemplateLoaded;

        protected void changeTemplate()
        {
            // Opens the choice that the current template's configuration holds as NewTemplate,
            // going through the same full reload.
            loadChoice(Template.Configuration.NewTemplate);
        }

        internal void fireTemplateChanged(NTree<Step> changedStep, NTree<Action> changedAction)
        {
            FireEvent(OnTemplateChanged, changedStep, changedAction);
        }

        public event OnTemplateChangedDelegate OnTemplateChanged;

        private void fireEngineExited()
        {
            FireEvent(OnEngineExited);
        }

        public event OnEngineExitedDelegate OnEngineExited;

        private void fireShowMessage(string message)
        {
            FireEvent(OnShowMessage, message);
        }

        public event OnShowMessageDelegate OnShowMessage;

        protected override void BeforeUnmount(bool isFull)
        {
            // Drivers are unmounted in step, action, step-action order, and AfterMount mounts them
            // again in that same order.
            StepDriver.Unmount(isFull);
            ActionDriver.Unmount(isFull);
            StepActionDriver.Unmount(isFull);
        }

        protected override void AfterMount(bool isFull)
        {
            // A full mount resets the sink, so its next update raises every button and step event.
            // A partial mount compares against the previous values and raises only the ones that
            // changed.
            if (isFull)
                MainSink.Reset();
            else
                MainSink.Update();
            StepDriver.Mount(isFull);
            ActionDriver.Mount(isFull);
            StepActionDriver.Mount(isFull);
        }

        private void WriteData(string data)
        {
            // Serialises writes, since Store is reached both from the main loop and from the
            // action-completed handler.
            lock (_writeDataLock)
            {
                File.WriteAllText(FilePath, data); // writes to the file and automatically closes it
            }
        }

        public TemplateBase Template { get; internal set; }
        public bool TemplateCompleted => Template != null && Template.Completed;

        public bool IsUnattended { get; set; }

        public EngineBase(TemplateDepot depot)
        {
            this.TemplateDepot = depot;
            // The drivers are created before the sink because the sink's constructor subscribes to
            // StepDriver and StepActionDriver through the engine.
            StepDriver = new StepDriver(this);
            ActionDriver = new ActionDriver(this);
            StepActionDriver = new StepActionDriver(this);
            MainSink = new MainSink(this);
            ActionDriver.OnActionCompleted += ActionDriver_OnActionCompleted;
        }

        private void ActionDriver_OnActionCompleted(NTree<Action> action, OperationActionResult result)
        {
            // Uses Store rather than TryStore, so a write failure propagates out of this handler
            // instead of being caught.
            Store();
        }

        private readonly TemplateChoices _templateChoices = new TemplateChoices();
        /// <summary>
        /// Each request is an auto-reset event. Setting it twice before the loop wakes counts as
        /// one request, and the wake consumes it.
        /// </summary>
        private readonly AutoResetEvent _backPressed = new AutoResetEvent(false);
        private readonly AutoResetEvent _nextPressed = new AutoResetEvent(false);
        private readonly AutoResetEvent _exitRequested = new AutoResetEvent(false);
        private readonly AutoResetEvent _rebootRequested = new AutoResetEvent(false);
        private readonly AutoResetEvent _templateChangeRequested = new AutoResetEvent(false);

        public readonly Sync Sync = new Sync();

        public void Back()
        {
            _backPressed.Set();
        }

        public void Next()
        {
            _nextPressed.Set();
        }

        public void RequestExit()
        {
            _exitRequested.Set();
        }

        public void RequestReboot()
        {
            _rebootRequested.Set();
        }

        public void RequestTemplateChange()
        {
            _templateChangeRequested.Set();
        }

        private void initiateReboot()
        {
            Log.Write($"Reboot started");
            try
            {
                // Adds a RunOnce entry under the current user, so Windows runs this executable
                // once at next logon with -r and the configuration path, which Start hands to
                // loadAfterReboot. The restart itself is scheduled 10 seconds out.
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce"))
                {
                    var uri = new Uri(Assembly.GetEntryAssembly().GetName().CodeBase);                    
                    var cmdText = $"\"{uri.LocalPath}\" -r \"{FilePath}\"";

                    if(IsUnattended)
                    {
                        cmdText += " -unattended";
                    }

                    key.SetValue("SmartDeploymentWizard", cmdText);
                }
                System.Diagnostics.Process.Start("shutdown.exe", "-r -t 10");
            }
            catch (Exception ex)
            {
                // Any failure in registering or restarting is wrapped with the RebootError
                // message. Thrown inside Run, it ends the loop and Stop runs from the finally
                // block.
                throw new Exception(Resources.RebootError, ex);
            }
        }

        internal ConcurrentDictionary<int, Thread> _actionThreads = new ConcurrentDictionary<int, Thread>();

        /// <summary>
        /// Main loop, run on its own thread. On each wake it drops the request if unmounted, saves
        /// first, then acts. Back and Next are gated by StepActionDriver, and Next runs the step's
        /// actions when it is action time and otherwise moves to the next step. Exit and Reboot end
        /// the loop and raise OnEngineExited. Stop runs through finally even when an exception
        /// leaves the loop.
        /// </summary>
        protected virtual void Run()
        {
            try
            {
                Sync.Start();
                bool exitRequested = false;
                // The array order is the handle index used in the switch and in StoreOnAction. If
                // several events are set at once, WaitAny returns the lowest index, so Back is
                // handled before Next or Exit.
                AutoResetEvent[] waitingEvents = new AutoResetEvent[] { _backPressed, _nextPressed, _exitRequested, _rebootRequested, _templateChangeRequested };
                while (!exitRequested)
                {
                    int whichHandle = WaitHandle.WaitAny(waitingEvents);
                    // A request that arrives while unmounted, or one whose store fails (other than
                    // Exit), is dropped, because the wait has already reset its event.
                    if (!IsMounted || !StoreOnAction(whichHandle))
                        continue;
                    switch (whichHandle)
                    {
                        case 0: //Back pressed
                            if (StepActionDriver.IsBackEnabled)
                                StepDriver.Back();
                            break;
                        case 1: //Next pressed
                            if (StepActionDriver.IsNextEnabled)
                            {
                                if (StepActionDriver.IsActionTime)
                                    StepActionDriver.RunActionsAsync();
                                else
                                    StepDriver.Next();
                            }
                            break;
                        case 2: //Exit requested
                            exitRequested = true;
                            break;
                        case 3: //Reboot requested
                            initiateReboot();
                            exitRequested = true;
                            break;
                        case 4: //Template change requested
                            changeTemplate();
                            break;
                    }
                }
                fireEngineExited();
            }
            finally
            {
                Stop();
            }
        }

        /// <summary>
        /// Expects arguments as initiateReboot writes them: -r followed by the file path. Any other
        /// arguments lead to a normal load. The loop thread is a foreground thread, so the process
        /// stays alive until Run returns.
        /// </summary>
        public virtual void Start(string[] args)
        {
            //Check whether we have reboot arguments
            if (args.Length > 1 && args[0] == "-r")
            {
                loadAfterReboot(args[1]);
            }
            else
            {
                load();
            }

            //Run new thread for the main loop
            new Thread(Run) { IsBackground = false }.Start();
        }

        protected void Stop()
        {
            // Template must already be set here; load or loadAfterReboot sets it before the loop
            // thread starts.
            Template.OnStop();

            DisconnectAllProxies();

            Sync.Stop();
        }

        public void StartTemplateChange()
        {
            // StartTemplateChange and EndTemplateChange bracket an edit. The partial unmount
            // silences events until EndTemplateChange remounts.
            Unmount(false); //Partial
        }

        public void EndTemplateChange(NTree<Step> changedStep = null, NTree<Action> changedAction = null)
        {
            // Mounts only when not already mounted, then raises OnTemplateChanged, which FireEvent
            // would otherwise drop.
            if (!IsMounted)
                Mount(false);//Partial

            //Raise the event that says that the template has been changed.
            fireTemplateChanged(changedStep, changedAction);
        }

        /// <summary>
        /// Stores when requested
        /// </summary>
        /// <param name="actionId">
        /// The action requested.
        /// </param>
        private bool StoreOnAction(int actionId) //We assume 0=Back,1=Next,2=Exit,3=Reboot,4=Template change
        {
            // Saves before any request is handled. On failure, Reboot and Template change (3, 4)
            // rethrow and end Run. Back and Next (0, 1) show StoreFailed and return false, so the
            // request is skipped. Exit (2) shows the message and still returns true, so exiting
            // goes ahead.
            if (TryStore(out Exception exception))
                return true;
            else
            {//In case of failure to store, we have to stop!!!!
                if (actionId >= 3) //If actionId is reboot or template change, terminate from here
                    throw exception;

                fireShowMessage(Resources.StoreFailed);//show a dialog, informing that something went wrong
                return actionId == 2;//if exit is requested, return true
            }
        }

        private static void DisconnectAllProxies()
        {
            // Each disconnect step runs on its own, and a failure is logged instead of thrown, so
            // Stop still reaches Sync.Stop.
            foreach (var disconnect in new System.Action[]
            {
                PublicProxy.DisconnectAll
            })
            {
                try
                {
                    disconnect();
                }
                catch (Exception ex)
                {
                    Log.Write($"DisconnectAllProxies: {ex}");
                }
            }
        }

        public void AbortActionThreads()
        {
            // Interrupts every live action thread from a snapshot list, so the dictionary can
            // change during the loop. It then polls IsStepRunning every 500 ms and throws after 20
            // seconds, about 40 polls, if the step is still running.
            foreach(var t in _actionThreads.Values
                .Where(t=>t.IsAlive)
                .ToList())
            {
                try
                {
                    Log.Write($"AbortActionThreads: Aborting thread {t.ManagedThreadId}");
                    // .NET refuses Thread.Abort; an interrupt ends the action's wait, and the action fails.
                    t.Interrupt();
                }
                catch(Exception ex)
                {
                    Log.Write($"AbortActionThreads: Exception {ex.Message}");
                }
            }

            var requests = DateTime.Now;

            while(StepActionDriver.IsStepRunning)
            {
                if((DateTime.Now - requests).TotalSeconds > 20)
                {
                    throw new Exception("Step could not be aborted");
                }
                else
                    Thread.Sleep(500);
            }
        }

        internal void CompleteAbort()
        {
            // Forgets all tracked action threads.
            _actionThreads.Clear();
        }

        #region IDisposable Support

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #region IDisposable Pattern

        private bool disposed = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // Only the managed path disposes the wait handles; the finalizer path just marks
                // the object as disposed.
                if (disposing)
                {
                    _backPressed.Dispose();
                    _nextPressed.Dispose();
                    _exitRequested.Dispose();
                    _rebootRequested.Dispose();
                }
                disposed = true;
            }
        }

        ~EngineBase()
        {
            Dispose(false);
        }

        #endregion IDisposable Pattern

        #endregion IDisposable Support
    }
}
