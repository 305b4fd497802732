/*
 * Edits the client settings. On Loaded it reads a ClientSettings object and fills every combo,
 * checkbox and slider from it. Save_Click writes the controls back into that same object and calls
 * Save. Combo choices are fixed lists, extended with the saved resolution or refresh rate when
 * those are not offered, so the stored value is always selectable. Out-of-range stored values are
 * clamped when shown, so opening and then saving can change them.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TalleVan
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Combo entry for a screen size; ToString gives the shown text, such as 1920 × 1080.
        /// </summary>
        private sealed class ResolutionItem
        {
            public int Width { get; set; }
            public int Height { get; set; }
            public override string ToString() { return Width + " × " + Height; }
        }

        /// <summary>
        /// Assigned in SettingsWindow_Loaded, so Save_Click relies on the Loaded event having run
        /// first.
        /// </summary>
        private ClientSettings _settings;
        /// <summary>
        /// True only while SettingsWindow_Loaded is filling the controls.
        /// </summary>
        private bool _loading;

        public SettingsWindow()
        {
            InitializeComponent();
            Loaded += SettingsWindow_Loaded;
        }

        private void SettingsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            _loading = true;
            _settings = ClientSettings.Load(null);
            PathText.Text = _settings.FilePath;

            var resolutions = new List<ResolutionItem>
            {
                new ResolutionItem { Width = 1024, Height = 768 },
                new ResolutionItem { Width = 1280, Height = 720 },
                new ResolutionItem { Width = 1366, Height = 768 },
                new ResolutionItem { Width = 1600, Height = 900 },
                new ResolutionItem { Width = 1920, Height = 1080 },
                new ResolutionItem { Width = 2560, Height = 1440 },
                new ResolutionItem { Width = 3440, Height = 1440 },
                new ResolutionItem { Width = 3840, Height = 2160 }
            };

            // Appending an unlisted saved size guarantees that the First call below finds a match,
            // e.g. a saved 1440 × 900 becomes the last entry.
            if (!resolutions.Any(x => x.Width == _settings.Width && x.Height == _settings.Height))
                resolutions.Add(new ResolutionItem { Width = _settings.Width, Height = _settings.Height });

            ResolutionCombo.ItemsSource = resolutions;
            ResolutionCombo.SelectedItem = resolutions.First(x => x.Width == _settings.Width && x.Height == _settings.Height);

            var frequencies = new List<int> { 60, 75, 100, 120, 144, 165, 240 };
            // A positive unlisted rate such as 90 is added and sorted between 75 and 100. Zero or
            // a negative rate is not added, and 60 is selected instead.
            if (!frequencies.Contains(_settings.Frequency) && _settings.Frequency > 0)
                frequencies.Add(_settings.Frequency);
            frequencies.Sort();
            FrequencyCombo.ItemsSource = frequencies;
            FrequencyCombo.SelectedItem = _settings.Frequency > 0 ? _settings.Frequency : 60;

            BitsCombo.ItemsSource = new[] { 16, 32 };
            // Any stored value other than 16 shows as 32, so a saved 24 is written back as 32.
            BitsCombo.SelectedItem = _settings.BitsPerPel == 16 ? 16 : 32;
            TextureModeCombo.ItemsSource = new[] { 16, 32 };
            TextureModeCombo.SelectedItem = _settings.TextureMode == 16 ? 16 : 32;

            FillQualityCombo(LightCombo, _settings.Light);
            FillQualityCombo(ModelCombo, _settings.Model);
            FillQualityCombo(ShadowCombo, _settings.Shadow);
            FillQualityCombo(TextureCombo, _settings.Texture);

            FullscreenCheck.IsChecked = _settings.Fullscreen != 0;
            WeatherCheck.IsChecked = _settings.Weather != 0;
            ControlCheck.IsChecked = _settings.Control != 0;
            SoundCheck.IsChecked = _settings.Sound != 0;
            MusicCheck.IsChecked = _settings.Music != 0;

            // A stored view range of 150 shows as 100, and a volume of -5 shows as 0.
            ViewRangeSlider.Value = Clamp(_settings.ViewRange, 20, 100);
            SoundVolumeSlider.Value = Clamp(_settings.SoundVolume, 0, 100);
            MusicVolumeSlider.Value = Clamp(_settings.MusicVolume, 0, 100);
            // Called directly because a clamped value equal to the slider's current value raises
            // no ValueChanged.
            UpdateSliderLabels();
            _loading = false;
        }

        private static void FillQualityCombo(ComboBox combo, int selected)
        {
            combo.Items.Clear();
            combo.Items.Add("0 — Низко");
            combo.Items.Add("1 — Средне");
            combo.Items.Add("2 — Высоко");
            // Clamps the stored level into 0 to 2, so 5 selects the third entry and -1 the first.
            combo.SelectedIndex = Math.Max(0, Math.Min(2, selected));
        }

        /// <summary>
        /// Applies the upper bound, then the lower. If min exceeds max, the result is min.
        /// </summary>
        private static double Clamp(double value, double min, double max)
        {
            return Math.Max(min, Math.Min(max, value));
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A missing selection throws, so the catch below reports it in StateText and
                // nothing is written.
                var size = ResolutionCombo.SelectedItem as ResolutionItem;
                if (size == null)
                    throw new InvalidOperationException("Выберите разрешение экрана.");

                _settings.Width = size.Width;
                _settings.Height = size.Height;
                _settings.Fullscreen = FullscreenCheck.IsChecked == true ? 1 : 0;
                // SelectedItem holds a boxed int from the lists filled in Loaded. Null falls back
                // to the same defaults that loading uses.
                _settings.Frequency = Convert.ToInt32(FrequencyCombo.SelectedItem ?? 60, CultureInfo.InvariantCulture);
                _settings.BitsPerPel = Convert.ToInt32(BitsCombo.SelectedItem ?? 32, CultureInfo.InvariantCulture);
                _settings.TextureMode = Convert.ToInt32(TextureModeCombo.SelectedItem ?? 32, CultureInfo.InvariantCulture);
                // SelectedIndex is -1 when nothing is selected, and Math.Max turns that into 0.
                _settings.Light = Math.Max(0, LightCombo.SelectedIndex);
                _settings.Model = Math.Max(0, ModelCombo.SelectedIndex);
                _settings.Shadow = Math.Max(0, ShadowCombo.SelectedIndex);
                _settings.Texture = Math.Max(0, TextureCombo.SelectedIndex);
                _settings.Weather = WeatherCheck.IsChecked == true ? 1 : 0;
                _settings.Control = ControlCheck.IsChecked == true ? 1 : 0;
                // View range is stored rounded to an int, e.g. 57.6 becomes 58, while the two
                // volumes keep the slider's double value.
                _settings.ViewRange = (int)Math.Round(ViewRangeSlider.Value);
                _settings.Sound = SoundCheck.IsChecked == true ? 1 : 0;
                _settings.Music = MusicCheck.IsChecked == true ? 1 : 0;
                _settings.SoundVolume = SoundVolumeSlider.Value;
                _settings.MusicVolume = MusicVolumeSlider.Value;

                // Any exception from Save or from the conversions above is shown with its message
                // in the danger colour.
                _settings.Save();
                StateText.Text = "Настройки сохранены. params.ini обновлён.";
                StateText.Foreground = (System.Windows.Media.Brush)FindResource("GreenBrush");
            }
            catch (Exception ex)
            {
                StateText.Text = "Ошибка сохранения: " + ex.Message;
                StateText.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
            }
        }

        private void ViewRangeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateSliderLabels();
        }

        private void SoundVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateSliderLabels();
        }

        private void MusicVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateSliderLabels();
        }

        private void UpdateSliderLabels()
        {
            // A slider can raise ValueChanged while the XAML is still loading, before these labels
            // exist, so the update is skipped then.
            if (ViewRangeText == null || SoundVolumeText == null || MusicVolumeText == null)
                return;

            // Math.Round rounds halves to even, so 50.5 shows as 50 and 51.5 as 52.
            ViewRangeText.Text = ((int)Math.Round(ViewRangeSlider.Value)).ToString(CultureInfo.InvariantCulture);
            SoundVolumeText.Text = ((int)Math.Round(SoundVolumeSlider.Value)).ToString(CultureInfo.InvariantCulture) + "%";
            MusicVolumeText.Text = ((int)Math.Round(MusicVolumeSlider.Value)).ToString(CultureInfo.InvariantCulture) + "%";
        }

        private void TopBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove lets the top bar move the window. It is called only while the left button
            // is held, as DragMove requires.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
