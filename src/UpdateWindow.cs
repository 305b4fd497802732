/*
 * Offers a launcher update. It shows the version and notes from a LauncherUpdateInfo, and on
 * Update passes that info to DownloadAndInstallAsync while feeding progress into the bar and
 * texts. Both buttons stay disabled during the download and are enabled again on failure or
 * cancellation. Closing the window cancels a running download through the shared token source.
 * UpdateStarted tells the caller whether installation finished.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace TalleVan
{
    public partial class UpdateWindow : Window
    {
        private readonly SelfUpdateManager _manager;
        private readonly LauncherUpdateInfo _info;
        private CancellationTokenSource _cts;

        /// <summary>
        /// Set only after DownloadAndInstallAsync completes without throwing.
        /// </summary>
        public bool UpdateStarted { get; private set; }

        public UpdateWindow(SelfUpdateManager manager, LauncherUpdateInfo info)
        {
            InitializeComponent();
            _manager = manager;
            _info = info;
            VersionText.Text = "Новая версия: " + (_info.Version ?? "—");
            if (!string.IsNullOrWhiteSpace(_info.Notes))
                NotesText.Text = _info.Notes;
        }

        private async void Update_Click(object sender, RoutedEventArgs e)
        {
            UpdateButton.IsEnabled = false;
            LaterButton.IsEnabled = false;
            // A new source is created for each attempt; OnClosed cancels and disposes it.
            _cts = new CancellationTokenSource();

            try
            {
                // Progress captures the UI thread's context here, so the callback can update
                // controls directly.
                var progress = new Progress<LauncherUpdateProgress>(p =>
                {
                    UpdateProgressBar.Value = p.Percent;
                    PercentText.Text = p.Percent + "%";
                    StatusText.Text = p.Status ?? "Обновление лаунчера…";
                    // Byte counts appear only when the total size is known, that is, positive.
                    DetailText.Text = p.TotalBytes > 0
                        ? FormatBytes(p.ReceivedBytes) + " / " + FormatBytes(p.TotalBytes)
                        : string.Empty;
                });

                await _manager.DownloadAndInstallAsync(_info, progress, _cts.Token);
                UpdateStarted = true;
                // The short pause leaves the final progress visible before the window closes.
                await Task.Delay(350);
                Close();
            }
            catch (OperationCanceledException)
            {
                StatusText.Text = "Обновление отменено.";
                UpdateButton.IsEnabled = true;
                LaterButton.IsEnabled = true;
            }
            catch (Exception ex)
            {
                StatusText.Text = "Не удалось обновить лаунчер: " + ex.Message;
                StatusText.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
                UpdateButton.IsEnabled = true;
                LaterButton.IsEnabled = true;
            }
        }

        private static string FormatBytes(long value)
        {
            // Uses 1024-based units and the current culture's decimal separator: 1536 gives 1.5 КБ
            // and 5242880 gives 5.0 МБ. The gigabyte bound is computed in long so it cannot
            // overflow int.
            if (value < 1024) return value + " Б";
            if (value < 1024 * 1024) return (value / 1024.0).ToString("0.0") + " КБ";
            if (value < 1024L * 1024L * 1024L) return (value / 1024.0 / 1024.0).ToString("0.0") + " МБ";
            return (value / 1024.0 / 1024.0 / 1024.0).ToString("0.00") + " ГБ";
        }

        private void Later_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Cancelling here makes a download that is still running end with
            // OperationCanceledException.
            if (_cts != null)
            {
                _cts.Cancel();
                _cts.Dispose();
                _cts = null;
            }
            base.OnClosed(e);
        }
    }
}
