/*
 * Keeps a splash screen up for at least a minimum time and lets it be held open past that. Show
 * starts a DispatcherTimer that stops itself on its first tick. At that tick, or whenever
 * EmergencyStop is set, OfferClose fades out over 300 ms only if the timer is not running and no
 * hold is set.
 */
using System;
using System.Windows.Threading;

namespace FenvaRo {
    class SplashScreen2 : System.Windows.SplashScreen {
        DispatcherTimer dt;
        public bool _emergencyStop = false;
        public bool EmergencyStop {
            set {
                _emergencyStop = value;
                OfferClose();
            }
            get {
                return _emergencyStop;
            }
        }

        public SplashScreen2 (string resourceName) : base (resourceName) { }
        public SplashScreen2 (System.Reflection.Assembly ra, string resourceName) : base (ra, resourceName) { }

        public void Show (TimeSpan minDur, bool topmost = true) {
            // Repeat calls do nothing once the timer exists.
            if (dt == null) {
                Show (false, topmost);
                dt = new DispatcherTimer (minDur, DispatcherPriority.Loaded, CloseAfterDelay, Dispatcher.CurrentDispatcher);
            }
        }
        void CloseAfterDelay (object sender, EventArgs e) {
            dt.Stop ();
            OfferClose ();
        }
        void OfferClose () {
            if (dt?.IsEnabled != true && !EmergencyStop) {
                Close (TimeSpan.FromMilliseconds (300));
            }
        }
    }
}
