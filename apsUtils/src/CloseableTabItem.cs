using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.ComponentModel;
using System.Threading;
using System.Runtime.CompilerServices;

namespace apsUtils
{
    /// <summary>
    /// Definition of a class that extents the native tab item of WPF and uses the OnApplyTemplate to identify the button used to close.
    /// </summary>
    [TemplatePart(Name = "PART_Close", Type = typeof(ButtonBase))]
    public class CloseableTabItem : TabItem, IDisposable
    {
        // Identification variable of the delete button.
        private ButtonBase closeButton;

        // Declaration of the route event for closing from the tab
        public static readonly RoutedEvent CloseTabEvent;

        private bool _IsChanged;

        /// <summary>
        /// Flag shared with the owner; while its value is true, the tab shows the spinner. The
        /// constructor needs a non-null reference because IsInPaging, the finalizer and Dispose
        /// read it directly.
        /// </summary>
        private BoolReference IsPagingReference;

        private CircleWaiting ProgressCircle;

        private bool IsMonitorRunning = false;

        /// <summary>
        /// Static constructor responsible for overwriting the property defaults
        /// </summary>
        static CloseableTabItem()
        {
            // Overriding the default style key makes WPF use a theme style keyed on this type. Its
            // template is expected to supply PART_Close, PART_ModifyFlag, Bd and PART_Waiting.
            CloseableTabItem.CloseTabEvent = EventManager.RegisterRoutedEvent("CloseTab", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(CloseableTabItem));
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(CloseableTabItem), new FrameworkPropertyMetadata(typeof(CloseableTabItem)));
        }

        /// <summary>
        /// Objects associated with the bar
        /// </summary>
        public Object Token { get; set; }

        /// <summary>
        /// Add the event to rebuild tab. This event is implemented so that the parent does not need to manage the elements in the child.
        /// </summary>
        public event RoutedEventHandler CloseTab
        {
            add
            {
                this.AddHandler(CloseTabEvent, value);
            }
            remove
            {
                this.RemoveHandler(CloseTabEvent, value);
            }
        }

        public bool IsChanged
        {
            get
            {
                return _IsChanged;
            }
            set
            {
                _IsChanged = value;
                // Before the template is applied the label is not found, so only the field
                // changes. OnApplyTemplate writes the flag later.
                Label flagLabel = this.GetTemplateChild("PART_ModifyFlag") as Label;
                if (flagLabel == null)
                {
                    return;
                }
                if (_IsChanged)
                {
                    flagLabel.Content = "*";
                }
                else
                {
                    flagLabel.Content = "";
                }
            }
        }

        protected override void OnSelected(RoutedEventArgs e)
        {
            // Bold marks the selected tab, and OnUnselected restores normal weight.
            this.FontWeight = FontWeights.Bold;
            base.OnSelected(e);
        }

        protected override void OnUnselected(RoutedEventArgs e)
        {
            this.FontWeight = FontWeights.Normal;
            base.OnUnselected(e);
        }

        internal Dimension Dimension { get; set; }

        public bool IsInPaging
        {
            get { return IsPagingReference.value; }
        }

        public CloseableTabItem(BoolReference IsPaging)
        {
            IsPagingReference = IsPaging;
        }

        /// <summary>
        /// Clearing the shared flag also ends the background poll in CheckPaging.
        /// </summary>
        ~CloseableTabItem()
        {
            IsPagingReference.value = false;
        }

        /// <summary>
        /// Methods that are called at the time of applying the template
        /// </summary>
        public override void OnApplyTemplate()
        {
            // Always modify the inherited method, first put in the base and then set after.
            base.OnApplyTemplate();

            // It is stored, enlisting the event click if it exists.
            this.closeButton = this.Template.FindName("PART_Close", this) as ButtonBase;
            if (this.closeButton != null)
                this.closeButton.Click += new RoutedEventHandler(this.closeButton_Click);

            Label flagLabel = this.GetTemplateChild("PART_ModifyFlag") as Label;
            if (flagLabel != null)
            {
                if (IsChanged)
                {
                    flagLabel.Content = "*";
                }
                else
                {
                    flagLabel.Content = "";
                }
            }

            // The tooltip captures Header when the template is applied, so later header changes do
            // not update it.
            Border bd = this.Template.FindName("Bd", this) as Border;
            if (bd != null)
            {
                ToolTip tip = new ToolTip();
                tip.Content = this.Header;
                bd.ToolTip = tip;
            }

            // PART_Waiting must be a CircleWaiting in the template, because it is used here
            // without a null check.
            ProgressCircle = this.GetTemplateChild("PART_Waiting") as CircleWaiting;
            ProgressCircle.Visibility = Visibility.Collapsed;

            if (IsPagingReference.value)
            {
                StartAnimation();
            }

            PagingMonitor();
        }
        
        /// <summary>
        /// Click event handler for deleting
        /// </summary>
        /// <param name="sender">
        /// Defined for event handlers
        /// </param>
        /// <param name="e">
        /// Defined for event handlers
        /// </param>
        private void closeButton_Click(object sender, RoutedEventArgs e)
        {
            // Calls the event CloseTab
            this.RaiseEvent(new RoutedEventArgs(CloseableTabItem.CloseTabEvent, this));
        }

        /// <summary>
        /// Doubles underscores, so "a_b" becomes "a__b". OriginalHeader reverses this and assumes
        /// the header was escaped.
        /// </summary>
        public string Escape(string input)
        {
            return input.Replace("_", "__");
        }

        public string UnEscape(string input)
        {
            return input.Replace("__", "_");
        }

        public string OriginalHeader
        {
            get
            {
                if (this.HasHeader)
                    return UnEscape(this.Header.ToString());
                else
                    return string.Empty;
            }
        }

        private delegate void StopAnimationDelegate();

        public void StartAnimation()
        {
            if (ProgressCircle != null)
            {
                ProgressCircle.Visibility = Visibility.Visible;
                ProgressCircle.Start();
            }
        }

        public void StopAnimation()
        {
            if (ProgressCircle != null)
            {
                ProgressCircle.Stop();
                ProgressCircle.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// IsMonitorRunning is never reset, so at most one worker starts per tab even when the
        /// template is applied again.
        /// </summary>
        public void PagingMonitor()
        {
            if (IsMonitorRunning)
            {
                return;
            }

            IsMonitorRunning = true;
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += new DoWorkEventHandler(CheckPaging);
            worker.RunWorkerAsync();

        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void CheckPaging(Object sender, DoWorkEventArgs e)
        {
            // Runs on a BackgroundWorker thread and checks the shared flag once a second. The loop
            // only ends when something sets the flag to false.
            while (IsPagingReference.value)
            {
                Thread.Sleep(1000);
            }
            // StopAnimation touches UI elements, so it is queued to the UI dispatcher instead of
            // being called from this thread.
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new StopAnimationDelegate(StopAnimation));
        }

        /// <summary>
        /// Also clears the shared flag, which lets CheckPaging exit and hide the spinner.
        /// </summary>
        public void Dispose()
        {
            IsPagingReference.value = false;

            if (this.closeButton != null)
            {
                this.closeButton.Click -= new RoutedEventHandler(this.closeButton_Click);
            }
        }
    }
}
