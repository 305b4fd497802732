using System;
using System.Windows;
using System.Windows.Threading;

namespace TalleVan
{
    /// <summary>
    /// Shows an invite outside the voice window, which may be hidden behind the game. It takes no
    /// focus and leaves the answer to its owner: Accepted and Declined only report the click, and
    /// the owner closes the toast. Only an unanswered toast closes itself.
    /// </summary>
    public partial class VoiceInviteToastWindow : Window
    {
        private const double ScreenMargin = 12;

        private readonly DispatcherTimer _dismissTimer;

        public VoiceInviteToastWindow(string ownerNickname, string channelName)
        {
            InitializeComponent();

            InviteFromText.Text = string.IsNullOrWhiteSpace(ownerNickname) ? "Вас приглашают" : ownerNickname + " приглашает вас";
            InviteChannelText.Text = channelName;

            _dismissTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
            _dismissTimer.Tick += DismissTimer_Tick;

            Loaded += ToastWindow_Loaded;
            Closed += ToastWindow_Closed;
        }

        public event Action Accepted;
        public event Action Declined;
        public event Action Dismissed;

        /// <summary>
        /// The height comes from SizeToContent, so the corner position is only known once the
        /// window is laid out. The timeout starts here, when the toast can first be seen.
        /// </summary>
        private void ToastWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Rect workArea = SystemParameters.WorkArea;
            Left = workArea.Right - ActualWidth - ScreenMargin;
            Top = workArea.Bottom - ActualHeight - ScreenMargin;
            _dismissTimer.Start();
        }

        /// <summary>
        /// Covers both ways out: the owner's Close after an answer and the timeout's own Close.
        /// </summary>
        private void ToastWindow_Closed(object sender, EventArgs e)
        {
            _dismissTimer.Stop();
        }

        private void DismissTimer_Tick(object sender, EventArgs e)
        {
            _dismissTimer.Stop();
            Action handler = Dismissed;
            if (handler != null) handler();
            Close();
        }

        /// <summary>
        /// The timer is stopped on an answer, because the owner may close the toast a little later
        /// and an answered invite must not also be reported as dismissed.
        /// </summary>
        private void Accept_Click(object sender, RoutedEventArgs e)
        {
            _dismissTimer.Stop();
            Action handler = Accepted;
            if (handler != null) handler();
        }

        private void Decline_Click(object sender, RoutedEventArgs e)
        {
            _dismissTimer.Stop();
            Action handler = Declined;
            if (handler != null) handler();
        }
    }
}
