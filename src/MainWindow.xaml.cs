/*
 * Runs the launcher's main window. On load it asks the self-updater for a newer launcher; if an
 * update is started, it starts the launcher executable again and shuts this process down. A
 * successful login stores the server's response in _login, and UpdateButtons uses that to enable
 * Play and Voice. Play and Verify share RunPatchAsync, which sets _patching to block both buttons
 * while the patch sources are applied. It then either reports the check or starts the game with a
 * launch ticket that is used once. The remaining buttons open news, settings, a single voice
 * window or web pages.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace TalleVan
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The one ApiClient that the constructor also hands to the patcher and the self-updater,
        /// so every server call goes through it.
        /// </summary>
        private readonly ApiClient _api = new ApiClient();
        private readonly PatchManager _patcher;
        private readonly SelfUpdateManager _updater;
        /// <summary>
        /// Null until the first successful login. A relogin in LoginAsync replaces the whole
        /// object, and RunPatchAsync clears its LaunchTicket after each game start.
        /// </summary>
        private LoginResponse _login;
        /// <summary>
        /// There is at most one voice window at a time; the Closed handler added in Voice_Click
        /// sets this back to null so the next click creates a new one.
        /// </summary>
        private VoiceWindow _voiceWindow;
        /// <summary>
        /// True while RunPatchAsync runs; UpdateButtons reads it so Play and Verify cannot start a
        /// second run.
        /// </summary>
        private bool _patching;

        public MainWindow()
        {
            InitializeComponent();
            _patcher = new PatchManager(_api);
            _updater = new SelfUpdateManager(_api);
            // The update check waits for Loaded because WPF refuses to make a window the Owner of
            // UpdateWindow before that window has been shown.
            Loaded += MainWindow_Loaded;
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                LauncherUpdateInfo info = await _updater.CheckAsync(CancellationToken.None);
                // A null result from CheckAsync means there is no newer launcher, and the window
                // carries on normally.
                if (info == null)
                    return;

                var window = new UpdateWindow(_updater, info) { Owner = this };
                window.ShowDialog();
                // Closing the dialog without starting the update keeps this launcher running.
                if (!window.UpdateStarted)
                    return;

                // Starts LauncherExecutable under GameRoot as a new process and only then shuts
                // this one down.
                Process.Start(Path.Combine(LauncherConfig.GameRoot, LauncherConfig.LauncherExecutable));
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                // A failed check or dialog is only reported in the status line; login and play
                // still work.
                StatusText.Text = "Обновление лаунчера: " + ex.Message;
            }
        }

        private async void Login_Click(object sender, RoutedEventArgs e)
        {
            await LoginAsync();
        }

        /// <summary>
        /// Logs in with the account and password in the fields; false, with the reason shown, when it fails.
        /// </summary>
        private async Task<bool> LoginAsync()
        {
            // An account made only of whitespace is rejected, but the password is only checked for
            // being empty, because it is sent untrimmed while the account is trimmed.
            if (string.IsNullOrWhiteSpace(AccountText.Text) || string.IsNullOrEmpty(PasswordText.Password))
            {
                StatusText.Text = "Введите аккаунт и пароль.";
                return false;
            }

            StatusText.Text = "Входим…";
            try
            {
                LoginResponse response = await _api.LoginAsync(AccountText.Text.Trim(), PasswordText.Password, CancellationToken.None);
                // A refusal from the server and a thrown exception both leave _login unchanged and
                // return false; only the message differs.
                if (!response.Success)
                {
                    StatusText.Text = "Вход не выполнен: " + response.Error;
                    return false;
                }

                _login = response;
                LoginText.Text = "Вы вошли как " + response.Account;
                StatusText.Text = string.Empty;
                // Enables Play and Voice now that _login is set.
                UpdateButtons();
                return true;
            }
            catch (Exception ex)
            {
                StatusText.Text = "Ошибка входа: " + ex.Message;
                return false;
            }
        }

        private async void Play_Click(object sender, RoutedEventArgs e)
        {
            await RunPatchAsync(true);
        }

        private async void Verify_Click(object sender, RoutedEventArgs e)
        {
            await RunPatchAsync(false);
        }

        /// <summary>
        /// Play runs "game" only while the client is not installed, then "game-update", and starts the game
        /// with an unused ticket, logging in again when it was used or has expired; verify runs both sources
        /// with forceVerify and stops there.
        /// </summary>
        private async Task RunPatchAsync(bool startGame)
        {
            _patching = true;
            UpdateButtons();
            StatusText.Text = string.Empty;
            try
            {
                // Progress<T> posts each report to the context it was created on, here the UI
                // thread, so the handler can set controls directly.
                var progress = new Progress<PatchProgress>(p =>
                {
                    PatchProgressBar.Value = p.Percent;
                    PercentText.Text = p.Percent + "%";
                    StageText.Text = p.Stage;
                    FileText.Text = p.CurrentFile;
                });

                string game = Path.Combine(LauncherConfig.GameRoot, LauncherConfig.GameExecutable);
                // Example: Play with the game executable present skips "game" and applies only
                // "game-update". Verify (startGame false) always applies both and passes true as
                // the last argument.
                if (!startGame || !File.Exists(game))
                    await _patcher.ApplyAsync("game", progress, CancellationToken.None, !startGame);
                await _patcher.ApplyAsync("game-update", progress, CancellationToken.None, !startGame);
                if (!startGame)
                {
                    StatusText.Text = "Файлы проверены.";
                    return;
                }

                // Logs in again when the ticket was already used or its expiry in Unix seconds has
                // been reached (expiry 1000 with the clock at 1000 counts as expired). If that
                // login fails, this stops, and LoginAsync's message stays shown.
                if ((_login.LaunchTicket == null || DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= _login.TicketExpiresAt) && !await LoginAsync())
                    return;

                // The voice window is disconnected before the game process starts.
                if (_voiceWindow != null)
                    _voiceWindow.DisconnectForGame();

                // The ticket is passed on the command line as "-ticket <value>", with GameRoot as
                // the working directory.
                Process.Start(new ProcessStartInfo
                {
                    FileName = game,
                    WorkingDirectory = LauncherConfig.GameRoot,
                    Arguments = "-ticket " + _login.LaunchTicket,
                    UseShellExecute = false
                });
                // Clearing the ticket makes it single-use, so the next Play always logs in again
                // first.
                _login.LaunchTicket = null;
                StatusText.Text = "Игра запущена.";
            }
            catch (Exception ex)
            {
                StatusText.Text = "Ошибка: " + ex.Message;
            }
            finally
            {
                // Runs after errors and early returns too, so the buttons are always enabled
                // again.
                _patching = false;
                UpdateButtons();
            }
        }

        private void UpdateButtons()
        {
            PlayButton.IsEnabled = _login != null && !_patching;
            VerifyButton.IsEnabled = !_patching;
            VoiceButton.IsEnabled = _login != null;
        }

        private async void News_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                NewsResponse response = await _api.GetNewsAsync(CancellationToken.None);
                if (!response.Success)
                {
                    StatusText.Text = "Новости недоступны: " + response.Error;
                    return;
                }

                new NewsWindow(response.Items) { Owner = this }.ShowDialog();
            }
            catch (Exception ex)
            {
                StatusText.Text = "Новости недоступны: " + ex.Message;
            }
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            new SettingsWindow { Owner = this }.ShowDialog();
        }

        private void Voice_Click(object sender, RoutedEventArgs e)
        {
            // A second click brings the existing voice window forward instead of opening another
            // one.
            if (_voiceWindow != null)
            {
                _voiceWindow.Activate();
                return;
            }

            // _login is set here because VoiceButton is enabled only after a successful login.
            _voiceWindow = new VoiceWindow(_login.Account) { Owner = this };
            _voiceWindow.Closed += (s, args) => _voiceWindow = null;
            _voiceWindow.Show();
        }

        private void Register_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(LauncherConfig.RegisterUrl);
        }

        private void Recovery_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(LauncherConfig.RecoveryUrl);
        }

        private void Community_Click(object sender, RoutedEventArgs e)
        {
            OpenUrl(LauncherConfig.CommunityUrl);
        }

        private static void OpenUrl(string url)
        {
            try
            {
                // With UseShellExecute the shell opens the URL in its default handler; any failure
                // is swallowed, so a bad URL simply does nothing.
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch
            {
            }
        }

        private void TopBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left mouse button is down, hence the check.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
