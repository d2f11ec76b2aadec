/*
 * A spinning wait indicator whose public Start, Stop, Pause and Resume methods each raise a
 * bubbling routed event rather than touching the animation directly. The constructor subscribes
 * the control's own handlers to those four events, and each handler drives the Spin storyboard
 * from the control's resources against its Content. Because the events bubble, ancestor elements
 * can also react to each state change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace apsUtils
{
    /// <summary>
    /// An animated waiting indicator that spins while work is in progress.
    /// </summary>
    public partial class CircleWaiting
    {
        #region routed events
        #region Start
        /// <summary>
        /// Registered once for the type under the name StartEvent; the CLR event below only wraps
        /// AddHandler and RemoveHandler on this identifier.
        /// </summary>
        public static RoutedEvent RouteStartEvent = EventManager.RegisterRoutedEvent("StartEvent", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(CircleWaiting));

        /// <summary>
        /// Occurs when the animation is started.
        /// </summary>
        public event RoutedEventHandler StartEvent
        {
            add { AddHandler(RouteStartEvent, value); }
            remove { RemoveHandler(RouteStartEvent, value); }
        }
        private void RaiseStartEvent()
        {
            RoutedEventArgs arg = new RoutedEventArgs(RouteStartEvent);
            this.RaiseEvent(arg);
        }
        #endregion Start
        #region Stop
        public static RoutedEvent RouteStopEvent = EventManager.RegisterRoutedEvent("StopEvent", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(CircleWaiting));
        /// <summary>
        /// Occurs when the animation is stopped.
        /// </summary>
        public event RoutedEventHandler StopEvent
        {
            add { AddHandler(RouteStopEvent, value); }
            remove { RemoveHandler(RouteStopEvent, value); }
        }
        private void RaiseStoptEvent()
        {
            RoutedEventArgs arg = new RoutedEventArgs(RouteStopEvent);
            this.RaiseEvent(arg);
        }
        #endregion Stop

        #region Pause
        public static RoutedEvent RoutePauseEvent = EventManager.RegisterRoutedEvent("PauseEvent", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(CircleWaiting));
        /// <summary>
        /// Occurs when the animation is paused.
        /// </summary>
        public event RoutedEventHandler PauseEvent
        {
            add { AddHandler(RoutePauseEvent, value); }
            remove { RemoveHandler(RoutePauseEvent, value); }
        }
        private void RaisePauseEvent()
        {
            RoutedEventArgs arg = new RoutedEventArgs(RoutePauseEvent);
            this.RaiseEvent(arg);
        }
        #endregion Pause
        #region Resume
        public static RoutedEvent RouteResumeEvent = EventManager.RegisterRoutedEvent("ResumeEvent", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(CircleWaiting));
        /// <summary>
        /// Occurs when the animation is resumed.
        /// </summary>
        public event RoutedEventHandler ResumeEvent
        {
            add { AddHandler(RouteResumeEvent, value); }
            remove { RemoveHandler(RouteResumeEvent, value); }
        }
        private void RaiseResumeEvent()
        {
            RoutedEventArgs arg = new RoutedEventArgs(RouteResumeEvent);
            this.RaiseEvent(arg);
        }
        #endregion Resume
        #endregion routed events

        #region animation event fire
        public Storyboard Storyboard
        {
            get
            {
                // Looked up by key in the control's own Resources on every access, so replacing
                // the Spin entry changes which storyboard later calls use.
                return (Storyboard)this.Resources["Spin"];
            }
        }

        public CircleWaiting()
        {
            InitializeComponent();
            // These subscriptions are what make Start, Stop, Pause and Resume act on the
            // animation; without them the events would only bubble to ancestors.
            this.StartEvent += new RoutedEventHandler(CircleWaitStart);
            this.StopEvent += new RoutedEventHandler(CircleWaitingStop);
            this.ResumeEvent += new RoutedEventHandler(CircleWaitingResume);
            this.PauseEvent += new RoutedEventHandler(CircleWaitingPause);
        }

        public void Start()
        {
            this.RaiseStartEvent();
        }

        public void Stop()
        {
            this.RaiseStoptEvent();
        }

        public void Resume()
        {
            this.RaiseResumeEvent();
        }

        public void Pause()
        {
            this.RaisePauseEvent();
        }

        private void CircleWaitStart(object sender, RoutedEventArgs e)
        {
            // Begin is called with isControllable set to true, which WPF requires before Stop,
            // Pause and Resume can control this storyboard on the same element. The cast requires
            // Content to be a FrameworkElement.
            this.Storyboard.Begin((FrameworkElement)this.Content, true);
        }

        private void CircleWaitingStop(object sender, RoutedEventArgs e)
        {
            // After Stop, a later Start runs the storyboard again from its beginning.
            this.Storyboard.Stop((FrameworkElement)this.Content);
        }

        private void CircleWaitingPause(object sender, RoutedEventArgs e)
        {
            // Pause holds the animation at its current point, and Resume continues from there.
            this.Storyboard.Pause((FrameworkElement)this.Content);
        }

        private void CircleWaitingResume(object sender, RoutedEventArgs e)
        {
            this.Storyboard.Resume((FrameworkElement)this.Content);
        }

        #endregion animation event fire

    }
}
