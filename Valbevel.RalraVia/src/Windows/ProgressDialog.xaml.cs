/*
 * A modal progress window that a long-running task updates step by step on the UI thread. The
 * constructor locks command availability and closing unlocks it, so the lock lasts as long as the
 * dialog. ProcessCancelled is set by the Cancel button and by any close. The _isFinished and
 * _isClosed flags keep Finish and a user close from acting on a window that the other has already
 * shut.
 */
using System.Windows;
using Valbevel.RalraVia.Utils;

namespace Valbevel.RalraVia.Windows
{
    public partial class ProgressDialog : Window
    {
        private bool _isFinished = false;
        private bool _isClosed = false;

        public int StepCount { get; set; } = 100;

        public ProgressDialog()
        {
            this.InitializeComponent();
            this.SetOwner();

            CommandAvailabilityLocker.Lock();
        }

        public string CurrentProcess { get; set; }

        public bool ProcessCancelled { get; private set; }

        public double Percent { get; private set; }

        public string CurrentStatus { get; private set; }

        public void UpdateStatus(string message, int currentStep)
        {
            CurrentStatus = message;
            // The step is turned into a percentage of StepCount: step 25 of 100 gives 25.0. A
            // StepCount of 0 gives infinity or NaN rather than an exception.
            Percent = (double)currentStep / StepCount * 100;

            // A synchronous Invoke at Background priority returns only after higher-priority work
            // such as rendering and input has run. This lets the bar repaint and a Cancel click
            // register while the caller keeps the thread busy.
            this.Dispatcher.Invoke(new ProgressBarDelegate(DoEvents),
                                 System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Скрыть кнопку "Отмена" и закрыть форму.
        /// </summary>
        public void Finish(bool? result)
        {
            _isFinished = true;

            // Skipped when the user has already closed the window, because setting DialogResult on
            // a window that is already closed is not allowed.
            if (!_isClosed)
            {
                btnCancel.Visibility = Visibility.Hidden;

                if (ProcessCancelled)
                {
                    txtStatus.Text = "Отменено пользователем";
                }
                else
                {
                    txtStatus.Text = "Успешно завершено";
                }

                DialogResult = result;

                this.Close();
            }
        }

        /// <summary>
        /// Local progressbar delegate
        /// </summary>
        private delegate void ProgressBarDelegate();

        /// <summary>
        /// Required by DispatcherPriority.Background usage
        /// </summary>
        private void DoEvents()
        {
            progress.Value = this.Percent;
            txtStatus.Text = this.CurrentStatus;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            this.ProcessCancelled = true;

            // A close before Finish counts as a cancelled run and marks the window as closed, so a
            // later Finish leaves it alone.
            if (!_isFinished)
            {
                DialogResult = false;
                _isClosed = true;
            }

            CommandAvailabilityLocker.UnLock();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.ProcessCancelled = true;
            btnCancel.Visibility = Visibility.Hidden;
        }
    }
}
