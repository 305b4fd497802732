/*
 * Drives a voice-chat window on top of a client object: it loads per-account settings, fills the
 * input and output device pickers, connects to the voice server, and mirrors the client's events
 * into channel, member, invite and transport displays. Client callbacks are pushed onto the
 * window's Dispatcher before they touch controls, and a 220 ms timer also rebuilds the member
 * list, the mic meter and the transport label. A global key hook either drives push-to-talk or,
 * while a capture is armed, records a new PTT key. Invites appear both as an in-window overlay and
 * as a separate toast window; both lead to the same accept and decline paths. Settings are saved
 * whenever they change after loading and again when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Media;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace TalleVan
{
    public partial class VoiceWindow : Window
    {
        /// <summary>
        /// Account name, never null after construction; it is also the display name whenever the
        /// saved DisplayName is blank.
        /// </summary>
        private readonly string _account;
        private readonly LauncherVoiceClient _voice;
        private readonly VoiceLauncherSettings _settings;
        private readonly DispatcherTimer _uiTimer;
        /// <summary>
        /// Raises key state changes that are used both for push-to-talk and for capturing a new PTT
        /// key.
        /// </summary>
        private readonly GlobalPttHook _pttHook;

        /// <summary>
        /// The toast currently shown, or null; a new invite replaces it, so at most one toast is
        /// referenced at a time.
        /// </summary>
        private VoiceInviteToastWindow _inviteToast;
        /// <summary>
        /// Becomes true only at the end of the Loaded handler, so the control values set during
        /// start-up do not write back into settings or the client, and the timer does nothing
        /// before then.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// Stops overlapping connection attempts and keeps the StateChanged handler from replacing
        /// the connecting display with the offline one.
        /// </summary>
        private bool _connecting;
        /// <summary>
        /// Volatile because it is read in the hook callback before dispatching and read again
        /// inside the dispatched action; true while the next key press is to become the PTT key.
        /// </summary>
        private volatile bool _waitingForPttKey;
        /// <summary>
        /// Invite waiting for an answer; accept and decline take it and clear it, so each invite
        /// gets at most one response.
        /// </summary>
        private VoiceInviteInfo _pendingInvite;

        /// <summary>
        /// Only wires up events and creates the helpers; device lists, settings display and the
        /// connection come later, in the Loaded handler.
        /// </summary>
        public VoiceWindow(string account)
        {
            InitializeComponent();

            _account = account ?? string.Empty;
            _settings = VoiceLauncherSettings.Load(_account);
            _voice = new LauncherVoiceClient();
            _voice.StateChanged += Voice_StateChanged;
            _voice.ChannelsChanged += Voice_ChannelsChanged;
            _voice.MembersChanged += Voice_MembersChanged;
            _voice.StatusChanged += Voice_StatusChanged;
            _voice.InviteReceived += Voice_InviteReceived;
            _voice.MicLevelChanged += Voice_MicLevelChanged;

            _pttHook = new GlobalPttHook();
            _pttHook.KeyStateChanged += PttHook_KeyStateChanged;

            _uiTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
            _uiTimer.Tick += UiTimer_Tick;

            Loaded += VoiceWindow_Loaded;
            Closed += VoiceWindow_Closed;
        }

        /// <summary>
        /// Fills the combos before selecting the saved devices, pushes the settings into controls
        /// and into the client, and only then sets _loaded; slider and radio handlers that fire
        /// during this run therefore only update their labels.
        /// </summary>
        private async void VoiceWindow_Loaded(object sender, RoutedEventArgs e)
        {
            InputDeviceCombo.ItemsSource = WinMmVoiceAudio.EnumerateInputDevices();
            OutputDeviceCombo.ItemsSource = WinMmVoiceAudio.EnumerateOutputDevices();
            // If the saved device id is not in the list, SelectDevice falls back to the first
            // entry.
            SelectDevice(InputDeviceCombo, _settings.InputDeviceId);
            SelectDevice(OutputDeviceCombo, _settings.OutputDeviceId);
            DisplayNameText.Text = string.IsNullOrWhiteSpace(_settings.DisplayName) ? _account : _settings.DisplayName;
            ChannelVolumeSlider.Value = _settings.ChannelVolume;
            VoiceThresholdSlider.Value = _settings.VoiceActivationThreshold;
            PttModeRadio.IsChecked = !_settings.VoiceActivation;
            VoiceActivationRadio.IsChecked = _settings.VoiceActivation;
            _voice.ChannelVolume = _settings.ChannelVolume;
            _voice.VoiceActivation = _settings.VoiceActivation;
            _voice.VoiceActivationThreshold = _settings.VoiceActivationThreshold;
            UpdatePttKeyText();
            UpdateIdentityText();
            UpdateTransmitUi();
            UpdateTransportUi();
            RefreshUi();

            _loaded = true;
            _uiTimer.Start();
            // A failed hook start is only reported in the status line; the connection attempt
            // still goes ahead.
            try { _pttHook.Start(); } catch { StatusText.Text = "Не удалось включить глобальную клавишу PTT"; }
            await ConnectAsync();
        }
        private async void ReconnectVoice_Click(object sender, RoutedEventArgs e)
        {
            if (!_connecting)
                await ConnectAsync();
        }

        /// <summary>
        /// Shows the connecting state, connects with the selected device ids (-1 when none is
        /// selected), and on success reloads channels, members and layout. Any exception becomes
        /// the status text and an offline display. The finally block clears the flag on both paths,
        /// so a later reconnect is possible.
        /// </summary>
        private async Task ConnectAsync()
        {
            if (_connecting) return;
            _connecting = true;
            ConnectionText.Text = "ПОДКЛЮЧЕНИЕ…";
            ConnectionDot.Fill = Brushes.Orange;
            StatusText.Text = "Подключаемся к VoiceServer…";

            try
            {
                int inputId = SelectedDeviceId(InputDeviceCombo);
                int outputId = SelectedDeviceId(OutputDeviceCombo);
                string displayName = string.IsNullOrWhiteSpace(_settings.DisplayName) ? _account : _settings.DisplayName;
                // ConfigureAwait(true) resumes on the UI context, which the control updates after
                // the await require.
                await _voice.ConnectAsync(LauncherConfig.VoiceServerHost, LauncherConfig.VoiceControlPort, LauncherConfig.VoiceAudioPort, _account, displayName, inputId, outputId).ConfigureAwait(true);
                ConnectionText.Text = "VOICE ONLINE";
                ConnectionDot.Fill = (Brush)FindResource("GreenBrush");
                StatusText.Text = "Голосовые каналы доступны";
                RefreshChannelList();
                RefreshMembersList();
                RefreshUi();
            }
            catch (Exception ex)
            {
                ConnectionText.Text = "VOICE OFFLINE";
                ConnectionDot.Fill = (Brush)FindResource("DangerBrush");
                StatusText.Text = ex.Message;
                UpdateTransportUi();
            }
            finally
            {
                _connecting = false;
            }
        }

        /// <summary>
        /// Each call has its own try, so a failed leave still lets the disconnect run; none of the
        /// window's controls are updated here.
        /// </summary>
        public void DisconnectForGame()
        {
            try { _voice.LeaveChannel(); } catch { }
            try { _voice.Disconnect(); } catch { }
        }

        /// <summary>
        /// The timer and the key hook are stopped before the client is disposed; the current
        /// control values are copied into settings and saved, and the client is disposed last.
        /// </summary>
        private void VoiceWindow_Closed(object sender, EventArgs e)
        {
            _uiTimer.Stop();
            _pttHook.KeyStateChanged -= PttHook_KeyStateChanged;
            _pttHook.Dispose();
            CloseInviteToast();
            _settings.InputDeviceId = SelectedDeviceId(InputDeviceCombo);
            _settings.OutputDeviceId = SelectedDeviceId(OutputDeviceCombo);
            _settings.ChannelVolume = (int)ChannelVolumeSlider.Value;
            _settings.VoiceActivation = VoiceActivationRadio.IsChecked == true;
            _settings.VoiceActivationThreshold = VoiceThresholdSlider.Value;
            _settings.Save();
            _voice.Dispose();
        }

        /// <summary>
        /// Chooses one of three layouts: inside a channel (leave button), a channel selected but
        /// not joined (join controls, with a password box only for protected channels), or neither.
        /// </summary>
        private void RefreshUi()
        {
            bool inChannel = _voice.CurrentChannelId != 0;
            VoiceChannelInfo selected = ChannelsList.SelectedItem as VoiceChannelInfo;

            if (inChannel)
            {
                CurrentChannelTitle.Text = string.IsNullOrWhiteSpace(_voice.CurrentChannelName) ? "ГОЛОСОВОЙ КАНАЛ" : _voice.CurrentChannelName;
                CurrentChannelSub.Text = _voice.IsOwner ? "Вы создатель комнаты · приглашения и управление доступны справа" : "Вы подключены к голосовой комнате";
                JoinControlsPanel.Visibility = Visibility.Collapsed;
                LeaveButton.Visibility = Visibility.Visible;
            }
            else if (selected != null)
            {
                CurrentChannelTitle.Text = selected.ChannelName;
                CurrentChannelSub.Text = selected.PasswordRequired
                    ? "Канал защищён паролем · введите пароль и нажмите «Войти»"
                    : "Открытый канал · вход выполняется одним нажатием";
                JoinControlsPanel.Visibility = Visibility.Visible;
                JoinPasswordText.Visibility = selected.PasswordRequired ? Visibility.Visible : Visibility.Collapsed;
                JoinButton.Visibility = Visibility.Visible;
                JoinButton.IsEnabled = _voice.IsConnected;
                LeaveButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                CurrentChannelTitle.Text = "ВЫ НЕ В КАНАЛЕ";
                CurrentChannelSub.Text = "Нажмите на открытый канал слева или примите приглашение";
                JoinControlsPanel.Visibility = Visibility.Collapsed;
                LeaveButton.Visibility = Visibility.Collapsed;
            }

            // Owner controls need all three conditions; kicking also needs a selected member.
            bool owner = _voice.IsConnected && inChannel && _voice.IsOwner;
            InvitePanel.Visibility = owner ? Visibility.Visible : Visibility.Collapsed;
            InvitePanel.IsEnabled = owner;
            OwnerHintText.Text = string.Empty;
            KickButton.IsEnabled = owner && MembersList.SelectedItem != null;

            UpdateTransportUi();
        }

        /// <summary>
        /// Replacing ItemsSource drops the selection, so it is restored by channel id; id 0 means
        /// nothing was selected, and a channel that has vanished simply stays unselected.
        /// </summary>
        private void RefreshChannelList()
        {
            uint selectedId = 0;
            if (ChannelsList.SelectedItem is VoiceChannelInfo current) selectedId = current.ChannelId;
            List<VoiceChannelInfo> channels = _voice.GetChannelsSnapshot();
            ChannelsList.ItemsSource = channels;
            if (selectedId != 0)
            {
                VoiceChannelInfo item = channels.FirstOrDefault(x => x.ChannelId == selectedId);
                if (item != null) ChannelsList.SelectedItem = item;
            }
        }

        private void RefreshMembersList()
        {
            uint selectedId = 0;
            if (MembersList.SelectedItem is VoiceMemberInfo current) selectedId = current.PlayerId;
            List<VoiceMemberInfo> members = _voice.GetMembersSnapshot();
            MembersList.ItemsSource = members;
            // For example, 3 members show "3 / 16"; an empty list shows nothing.
            MembersCountText.Text = members.Count == 0 ? string.Empty : members.Count + " / 16";
            if (selectedId != 0)
            {
                VoiceMemberInfo item = members.FirstOrDefault(x => x.PlayerId == selectedId);
                if (item != null) MembersList.SelectedItem = item;
            }
        }

        /// <summary>
        /// Runs every 220 ms, so the member list and mic meter update even when no event arrives.
        /// </summary>
        private void UiTimer_Tick(object sender, EventArgs e)
        {
            if (!_loaded) return;
            RefreshMembersList();
            // The level is scaled by 450 and clamped to 0–100: 0.1 gives 45, and 0.25 gives 112.5,
            // which is shown as 100.
            MicLevelBar.Value = Math.Max(0, Math.Min(100, _voice.MicLevel * 450.0));
            UpdateTransportUi();
        }

        /// <summary>
        /// The label comes from the client's TransportText: a case-sensitive "UDP" prefix while
        /// connected shows UDP in green, any other text while connected shows TCP in gold, and a
        /// disconnected client shows the no-link text in the danger colour.
        /// </summary>
        private void UpdateTransportUi()
        {
            bool connected = _voice.IsConnected;
            bool udp = connected && _voice.TransportText.StartsWith("UDP", StringComparison.Ordinal);
            string text = !connected ? "НЕТ СВЯЗИ" : udp ? "UDP" : "TCP";
            Brush brush = !connected ? (Brush)FindResource("DangerBrush") : udp ? (Brush)FindResource("GreenBrush") : (Brush)FindResource("GoldBrush");
            TransportText.Text = text;
            TransportTopText.Text = text;
            TransportText.Foreground = brush;
            TransportTopText.Foreground = brush;
        }

        /// <summary>
        /// The offline message is skipped while a connect is in progress, so the connecting display
        /// set by ConnectAsync is not overwritten.
        /// </summary>
        private void Voice_StateChanged()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!_voice.IsConnected && !_connecting)
                {
                    ConnectionText.Text = "VOICE OFFLINE";
                    ConnectionDot.Fill = (Brush)FindResource("DangerBrush");
                    StatusText.Text = "Связь с VoiceServer потеряна. Нажмите ↻ для подключения.";
                }
                UpdateTransportUi();
                RefreshMembersList();
                RefreshUi();
            }));
        }

        private void Voice_ChannelsChanged()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                RefreshChannelList();
                RefreshUi();
            }));
        }

        private void Voice_MembersChanged()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                RefreshMembersList();
                RefreshUi();
            }));
        }

        /// <summary>
        /// Blank messages are dropped before dispatching; the others reach the status line only if
        /// they contain one of four Russian fragments for error, blocked, lost or failed, and every
        /// other message is ignored.
        /// </summary>
        private void Voice_StatusChanged(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (message.IndexOf("ошиб", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    message.IndexOf("заблокирован", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    message.IndexOf("потеряна", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    message.IndexOf("не удалось", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    StatusText.Text = message;
                }
            }));
        }

        private void Voice_MicLevelChanged(double level)
        {
        }

        /// <summary>
        /// A newer invite replaces the pending one and its toast; a failure to play the
        /// notification sound is ignored.
        /// </summary>
        private void Voice_InviteReceived(VoiceInviteInfo invite)
        {
            if (invite == null) return;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _pendingInvite = invite;
                InviteFromText.Text = string.IsNullOrWhiteSpace(invite.OwnerNickname) ? "Вас приглашают" : invite.OwnerNickname + " приглашает вас";
                InviteChannelText.Text = invite.ChannelName;
                InviteOverlay.Visibility = Visibility.Visible;

                try { SystemSounds.Asterisk.Play(); } catch { }
                ShowInviteToast(invite);
            }));
        }

        private void ShowInviteToast(VoiceInviteInfo invite)
        {
            // Closes any earlier toast first, so only the newest invite has a toast window.
            CloseInviteToast();
            _inviteToast = new VoiceInviteToastWindow(invite.OwnerNickname, invite.ChannelName);
            _inviteToast.Accepted += InviteToast_Accepted;
            _inviteToast.Declined += InviteToast_Declined;
            _inviteToast.Dismissed += InviteToast_Dismissed;
            _inviteToast.Closed += InviteToast_Closed;
            _inviteToast.Show();
        }

        /// <summary>
        /// Toast answers are marshalled to the dispatcher and use the same methods as the overlay
        /// buttons.
        /// </summary>
        private void InviteToast_Accepted()
        {
            Dispatcher.BeginInvoke(new Action(AcceptPendingInvite));
        }

        private void InviteToast_Declined()
        {
            Dispatcher.BeginInvoke(new Action(DeclinePendingInvite));
        }

        /// <summary>
        /// Only drops the reference without closing the window.
        /// </summary>
        private void InviteToast_Dismissed()
        {
            _inviteToast = null;
        }

        /// <summary>
        /// Clears the field only when the closing window is the current toast, so an older toast
        /// closing late cannot clear the reference to a newer one.
        /// </summary>
        private void InviteToast_Closed(object sender, EventArgs e)
        {
            if (ReferenceEquals(_inviteToast, sender)) _inviteToast = null;
        }

        /// <summary>
        /// Clears the field before closing and unsubscribes first, so the toast's Closed and answer
        /// events cannot call back into this window; any exceptions are ignored.
        /// </summary>
        private void CloseInviteToast()
        {
            VoiceInviteToastWindow toast = _inviteToast;
            _inviteToast = null;
            if (toast == null) return;
            try
            {
                toast.Accepted -= InviteToast_Accepted;
                toast.Declined -= InviteToast_Declined;
                toast.Dismissed -= InviteToast_Dismissed;
                toast.Closed -= InviteToast_Closed;
                toast.Close();
            }
            catch { }
        }

        /// <summary>
        /// The pending invite is taken and cleared before responding, so a second click, or the
        /// other of toast and overlay, finds null and sends nothing.
        /// </summary>
        private void AcceptPendingInvite()
        {
            VoiceInviteInfo invite = _pendingInvite;
            _pendingInvite = null;
            InviteOverlay.Visibility = Visibility.Collapsed;
            CloseInviteToast();
            if (invite != null) _voice.RespondInvite(invite.ChannelId, true);
        }

        private void DeclinePendingInvite()
        {
            VoiceInviteInfo invite = _pendingInvite;
            _pendingInvite = null;
            InviteOverlay.Visibility = Visibility.Collapsed;
            CloseInviteToast();
            if (invite != null) _voice.RespondInvite(invite.ChannelId, false);
        }

        private void AcceptInvite_Click(object sender, RoutedEventArgs e)
        {
            AcceptPendingInvite();
        }

        private void DeclineInvite_Click(object sender, RoutedEventArgs e)
        {
            DeclinePendingInvite();
        }

        /// <summary>
        /// While a capture is armed, releases are ignored and the press is handled on the
        /// dispatcher; otherwise the key state is passed to SetPushToTalk directly in the callback,
        /// without dispatching.
        /// </summary>
        private void PttHook_KeyStateChanged(int virtualKey, bool isDown)
        {
            if (_waitingForPttKey)
            {
                if (!isDown) return;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Checked again because an earlier queued press may already have finished the
                    // capture.
                    if (!_waitingForPttKey) return;
                    // The status hint names Esc as cancel; this path leaves the stored key
                    // unchanged.
                    if (virtualKey == 27)
                    {
                        _waitingForPttKey = false;
                        UpdatePttKeyText();
                        PttAssignButton.Content = "ИЗМЕНИТЬ";
                        return;
                    }
                    _settings.PttVirtualKey = virtualKey;
                    _settings.Save();
                    _waitingForPttKey = false;
                    UpdatePttKeyText();
                    PttAssignButton.Content = "ИЗМЕНИТЬ";
                }));
                return;
            }

            // Transmits only in PTT mode, for the configured key, while connected, inside a
            // channel and not muted by the server.
            if (!_settings.VoiceActivation && virtualKey == _settings.PttVirtualKey && _voice.IsConnected && _voice.CurrentChannelId != 0 && !_voice.ServerMuted)
            {
                _voice.SetPushToTalk(isDown);
            }
        }

        private void PttAssign_Click(object sender, RoutedEventArgs e)
        {
            // Turns transmission off before arming the capture so a held PTT does not stay on.
            _voice.SetPushToTalk(false);
            _waitingForPttKey = true;
            PttKeyText.Text = "…";
            PttAssignButton.Content = "НАЖМИТЕ КЛАВИШУ";
            StatusText.Text = "Нажмите нужную клавишу PTT. Esc — отмена.";
        }

        private void UpdatePttKeyText()
        {
            PttKeyText.Text = GlobalPttHook.GetKeyName(_settings.PttVirtualKey);
        }

        /// <summary>
        /// Also fires when the radios are set during loading, which the _loaded check ignores;
        /// push-to-talk is forced off so changing mode never leaves transmission on.
        /// </summary>
        private void TransmitMode_Changed(object sender, RoutedEventArgs e)
        {
            if (!_loaded) return;
            bool voiceActivation = VoiceActivationRadio.IsChecked == true;
            _settings.VoiceActivation = voiceActivation;
            _voice.VoiceActivation = voiceActivation;
            _voice.SetPushToTalk(false);
            _settings.Save();
            UpdateTransmitUi();
        }

        /// <summary>
        /// Only enables or dims controls; the mode itself is stored in TransmitMode_Changed.
        /// </summary>
        private void UpdateTransmitUi()
        {
            bool voiceActivation = VoiceActivationRadio.IsChecked == true;
            VoiceThresholdSlider.IsEnabled = voiceActivation;
            PttAssignButton.IsEnabled = !voiceActivation;
            PttKeyText.Opacity = voiceActivation ? 0.45 : 1.0;
        }

        /// <summary>
        /// The null check covers the handler running before ThresholdText is assigned; for example,
        /// 0.035 is shown as "3.5%".
        /// </summary>
        private void Threshold_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (ThresholdText == null) return;
            ThresholdText.Text = (e.NewValue * 100.0).ToString("0.0") + "%";
            if (_loaded)
            {
                _settings.VoiceActivationThreshold = e.NewValue;
                _voice.VoiceActivationThreshold = e.NewValue;
                _settings.Save();
            }
        }

        /// <summary>
        /// The name is trimmed, falls back to the account when blank and is cut to 31 characters,
        /// then compared with the current effective name; only a real change is saved and followed
        /// by a disconnect and a new connection carrying that name.
        /// </summary>
        private async void ApplyVoiceName_Click(object sender, RoutedEventArgs e)
        {
            string name = (DisplayNameText.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(name)) name = _account;
            if (name.Length > 31) name = name.Substring(0, 31);
            string previous = string.IsNullOrWhiteSpace(_settings.DisplayName) ? _account : _settings.DisplayName;
            if (string.Equals(name, previous, StringComparison.Ordinal)) return;

            _settings.DisplayName = name;
            _settings.Save();
            UpdateIdentityText();
            StatusText.Text = "Переподключаем голос с новым именем…";
            _voice.Disconnect();
            await ConnectAsync().ConfigureAwait(true);
        }

        private void UpdateIdentityText()
        {
            string name = string.IsNullOrWhiteSpace(_settings.DisplayName) ? _account : _settings.DisplayName;
            IdentityText.Text = "В голосе как: " + name;
        }

        /// <summary>
        /// When disconnected it starts a connection without awaiting it; otherwise it asks for the
        /// channel list, which comes back through ChannelsChanged.
        /// </summary>
        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            if (!_voice.IsConnected)
            {
                ConnectAsync();
            }
            else
            {
                _voice.RequestChannelList();
            }
        }

        private void ChannelsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshUi();
        }

        /// <summary>
        /// Finds the list item under the pointer, ignoring clicks outside items, and selects it. An
        /// open channel is joined with a single click; a protected one only reveals the password
        /// box. Joining is refused while already in a channel, and the event is marked handled only
        /// when a join is sent.
        /// </summary>
        private void ChannelsList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            DependencyObject origin = e.OriginalSource as DependencyObject;
            ListBoxItem item = origin == null ? null : ItemsControl.ContainerFromElement(ChannelsList, origin) as ListBoxItem;
            if (item == null) return;

            item.IsSelected = true;
            VoiceChannelInfo channel = item.DataContext as VoiceChannelInfo;
            if (channel == null || !_voice.IsConnected) return;

            if (_voice.CurrentChannelId != 0)
            {
                StatusText.Text = "Сначала выйдите из текущего голосового канала";
                return;
            }

            if (channel.PasswordRequired)
            {
                StatusText.Text = "Для входа в «" + channel.ChannelName + "» нужен пароль";
                JoinPasswordText.Visibility = Visibility.Visible;
                JoinButton.Visibility = Visibility.Visible;
                JoinPasswordText.Focus();
                return;
            }

            StatusText.Text = "Входим в канал «" + channel.ChannelName + "»…";
            _voice.JoinChannel(channel.ChannelId, string.Empty);
            e.Handled = true;
        }

        private void MembersList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshUi();
        }

        /// <summary>
        /// Sends the typed password (empty for open channels) and then clears the box.
        /// </summary>
        private void Join_Click(object sender, RoutedEventArgs e)
        {
            VoiceChannelInfo channel = ChannelsList.SelectedItem as VoiceChannelInfo;
            if (channel == null) return;
            StatusText.Text = "Входим в канал «" + channel.ChannelName + "»…";
            _voice.JoinChannel(channel.ChannelId, JoinPasswordText.Password);
            JoinPasswordText.Password = string.Empty;
        }

        private void Leave_Click(object sender, RoutedEventArgs e)
        {
            _voice.LeaveChannel();
            StatusText.Text = "Выходим из голосового канала…";
        }

        /// <summary>
        /// Resets the form each time; the password panel starts visible, matching the default index
        /// 0.
        /// </summary>
        private void ShowCreate_Click(object sender, RoutedEventArgs e)
        {
            CreateNameText.Text = string.Empty;
            CreatePasswordText.Password = string.Empty;
            AccessCombo.SelectedIndex = 0;
            CreatePasswordPanel.Visibility = Visibility.Visible;
            CreateOverlay.Visibility = Visibility.Visible;
            CreateNameText.Focus();
        }

        private void CancelCreate_Click(object sender, RoutedEventArgs e)
        {
            CreateOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The null check covers the handler running before CreatePasswordPanel is assigned; an
        /// item tagged "private" hides the password panel.
        /// </summary>
        private void AccessCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CreatePasswordPanel == null) return;
            ComboBoxItem selected = AccessCombo.SelectedItem as ComboBoxItem;
            bool privateChannel = selected != null && Convert.ToString(selected.Tag) == "private";
            CreatePasswordPanel.Visibility = privateChannel ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// A blank name falls back to a default channel name; the password box content is sent
        /// whatever the access type.
        /// </summary>
        private void Create_Click(object sender, RoutedEventArgs e)
        {
            ComboBoxItem selected = AccessCombo.SelectedItem as ComboBoxItem;
            bool privateChannel = selected != null && Convert.ToString(selected.Tag) == "private";
            string name = (CreateNameText.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(name)) name = "Голосовой канал";
            _voice.CreateChannel(name, privateChannel, CreatePasswordText.Password);
            StatusText.Text = "Создаём канал «" + name + "»…";
            CreateOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Whitespace-only input is ignored; the name is trimmed before it is sent.
        /// </summary>
        private void Invite_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(InviteText.Text)) return;
            string name = InviteText.Text.Trim();
            _voice.Invite(name);
            StatusText.Text = "Приглашение отправлено: " + name;
            InviteText.Text = string.Empty;
        }

        /// <summary>
        /// A member flagged as owner cannot be kicked, and RefreshUi enables the button only for
        /// the channel owner.
        /// </summary>
        private void Kick_Click(object sender, RoutedEventArgs e)
        {
            VoiceMemberInfo member = MembersList.SelectedItem as VoiceMemberInfo;
            if (member == null || member.IsOwner) return;
            _voice.Kick(member.PlayerId);
        }

        /// <summary>
        /// Ignored before loading and while disconnected; in that case the chosen devices are saved
        /// only when the window closes and are used by the next connect.
        /// </summary>
        private void AudioDevice_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_loaded || !_voice.IsConnected) return;
            _settings.InputDeviceId = SelectedDeviceId(InputDeviceCombo);
            _settings.OutputDeviceId = SelectedDeviceId(OutputDeviceCombo);
            _settings.Save();
            _voice.ApplyAudioDevices(_settings.InputDeviceId, _settings.OutputDeviceId);
        }

        /// <summary>
        /// The null check covers the handler running before VolumeText is assigned; the value is
        /// rounded, so 72.6 becomes 73.
        /// </summary>
        private void Volume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (VolumeText == null) return;
            int value = (int)Math.Round(e.NewValue);
            VolumeText.Text = value + "%";
            if (_loaded)
            {
                _voice.ChannelVolume = value;
                _settings.ChannelVolume = value;
                _settings.Save();
            }
        }

        /// <summary>
        /// Selects the first item whose Id matches; if none matches, the first item is selected,
        /// and an empty combo is left alone.
        /// </summary>
        private static void SelectDevice(ComboBox combo, int id)
        {
            if (combo == null || combo.Items.Count == 0) return;
            for (int i = 0; i < combo.Items.Count; i++)
            {
                VoiceDeviceInfo item = combo.Items[i] as VoiceDeviceInfo;
                if (item != null && item.Id == id)
                {
                    combo.SelectedIndex = i;
                    return;
                }
            }
            combo.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns -1 when nothing, or an item that is not a VoiceDeviceInfo, is selected.
        /// </summary>
        private static int SelectedDeviceId(ComboBox combo)
        {
            VoiceDeviceInfo item = combo == null ? null : combo.SelectedItem as VoiceDeviceInfo;
            return item == null ? -1 : item.Id;
        }

        /// <summary>
        /// Lets the top bar drag the window while the left button is held.
        /// </summary>
        private void TopBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
