/*
 * Lets a caller await a modal window: the ShowDialog call is queued on the window's dispatcher,
 * and its result completes the returned task.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace EvveVex.SmartDeployment.HypervWizard
{
    public static class AsyncWindowExtension
    {
        public static Task<bool?> ShowDialogAsync(this Window self)
        {
            if (self == null)
            {
                throw new ArgumentNullException("self");
            }

            var completion = new TaskCompletionSource<bool?>();
            self.Dispatcher.BeginInvoke(new Action(() => completion.SetResult(self.ShowDialog())));
            return completion.Task;
        }
    }
}
