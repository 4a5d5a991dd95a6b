using DRWPF.SydeRio;
using ST;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using System.ComponentModel;
using ST.HighLevel;

namespace DRWPF.HighLevel {
    /// <summary>A Singleton Class. <br/>A 'helper' that deals with piece-specific high-level threading, disposing, and tasks related to all classes.</summary> 
    public partial class IOManager {

        /// <summary>
        /// Fire-and-forget. The caller gets no completion signal, and the worker is disposed only
        /// after doStuff returns.
        /// </summary>
        public static void ExecuteOnBackground(Action doStuff) {
            System.ComponentModel.BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += (e, a) => {
                doStuff();
                bw.Dispose();
            };
            bw.RunWorkerAsync();
        }
        /// <summary> Like Execute on background, but now allowing you to specify an action to do after it is complete<br/><b>The callback will be executed on the ui thread.</b></summary>
        /// <param name="toDo"> This will run in a STA thread. The opposite threading rules (execute in MTA after boxed cliipboard operatinos) should `
        /// not be used, as they can cause the arttirbute to get lost and crash the program. </param>
        /// <param name="callbackOnUIThread">This will be run on the UI thread.</param>
        public static void ExecuteOnBackgroundSTA<T>(Func<T> toDo, Action<T> callbackOnUIThread) {

            ExecuteOnBackgroundSTA(() => {
                T ret = toDo();

                ExecuteOnUIThread_ASync(() => callbackOnUIThread(ret));
            });
        }

        /// <summary> Executes something on a background STA thread.</summary>
        public static void ExecuteOnBackgroundSTA(Action toDo) {
            GenMethods.ExecuteInSTA_ASync(toDo);
        }

        /// <summary>Scope safe version of Dispatcher.Invoke. 
        /// In WPF, the Dispatcher is used to queue the code to execute on the main message loop on the UI thread.</summary><example><code>
        /// Dispatcher.Invoke(DispatcherPriority.Normal, (Action)delegate () { text_ref.Text = specificText; });</code></example> 
        /// <param name="todo">Method user sends to call on the UI Thread.</param><remarks> Use BeginInvoke if possible, as it is non-blocking.</remarks>
        public static void ExecuteOnUIThread(Action todo) {
            Application.Current.Dispatcher.Invoke(todo);
        }

        /// <summary> Executes the corresponding action on the ui thread after all awaiting callbacks have completed. In WPF, the Dispatcher is used to queue the code to execute on the main message loop on the UI thread. </summary>
        /// <param name="todo">Task to run. Run it after current UI stuff concludes.</param>
        public static void ExecuteOnUIThread_ASync(Action todo) {
            Application.Current.Dispatcher.BeginInvoke(todo);
        }
        
        /// <summary>
        /// The app settings file, beside the error log in the app's folder under the user's
        /// application data.
        /// </summary>
        public static string GetAppSettingsFileLocation() {
            return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Pritezo\AppSettings";
        }

        #region IApplicationIdentity

        public Guid GetApplicationID() {
            return RegisteredManagers.instance.GetManager<IPublisherBridge>().GetApplicationID();
        }

        
        #endregion

        
        internal void Dispose(bool fatalError) {
        }
    }
}
