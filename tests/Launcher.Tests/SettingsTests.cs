using System;
using System.IO;
using System.Linq;
using System.Text;
using TalleVan;
using Xunit;
using static Launcher.Tests.StandInFixture;

namespace Launcher.Tests
{
    /// <summary>
    /// The game's setup/params.ini, as SettingsWindow edits it, and the voice preferences, as
    /// VoiceWindow keeps them.
    /// </summary>
    public sealed class SettingsTests : IDisposable
    {
        private readonly string _paramsIni = Local("setup/params.ini");

        public SettingsTests()
        {
            // Clears any setup folder left by another test before this one starts.
            Dispose();
        }

        [Fact]
        public void ParamsIniKeepsOtherLinesThroughLoadAndSave()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_paramsIni));
            string[] original = { "[Display]", "Width=1024", "Gamma=1.2", "; настройки игрока", "SoundVolume=40" };
            File.WriteAllLines(_paramsIni, original, new UTF8Encoding(false));

            // A null argument loads the default file, the params.ini under GameRoot.
            ClientSettings settings = ClientSettings.Load(null);
            Assert.Equal(_paramsIni, settings.FilePath);
            Assert.Equal(1024, settings.Width);
            Assert.Equal(40, settings.SoundVolume);
            settings.Width = 1920;
            settings.SoundVolume = 55.5;
            settings.Save();

            string[] saved = File.ReadAllLines(_paramsIni, Encoding.UTF8);
            // Known keys are rewritten in place; the unknown Gamma key and the comment line keep
            // their position.
            Assert.Equal(new[] { "[Display]", "Width=1920", "Gamma=1.2", "; настройки игрока", "SoundVolume=55.5" }, saved.Take(5));
            // A key absent from the file is still written, here Height with its default 720, after
            // the existing lines.
            Assert.Contains("Height=720", saved);
            ClientSettings reloaded = ClientSettings.Load(null);
            Assert.Equal(1920, reloaded.Width);
            Assert.Equal(55.5, reloaded.SoundVolume);
        }

        [Fact]
        public void ParamsIniIsCreatedWhenMissing()
        {
            // With no file, defaults are returned, such as Width 1280.
            ClientSettings settings = ClientSettings.Load(null);
            Assert.Equal(1280, settings.Width);
            settings.Fullscreen = 1;
            settings.Save();

            Assert.True(File.Exists(_paramsIni));
            Assert.Equal(1, ClientSettings.Load(null).Fullscreen);
        }

        [Fact]
        public void TwoAccountsKeepTheirOwnVoiceSettings()
        {
            // Unique account names per run keep preferences saved by earlier runs from leaking in.
            string first = "voice-" + Guid.NewGuid().ToString("N");
            string second = "voice-" + Guid.NewGuid().ToString("N");
            VoiceLauncherSettings settings = VoiceLauncherSettings.Load(first);
            Assert.Equal(100, settings.ChannelVolume);
            settings.DisplayName = "Первый";
            settings.PttVirtualKey = 0x14;
            settings.Save();
            settings = VoiceLauncherSettings.Load(second);
            settings.VoiceActivation = true;
            settings.ChannelVolume = 70;
            settings.Save();

            // Loading with the name in upper case shows the account lookup ignores case.
            VoiceLauncherSettings firstAgain = VoiceLauncherSettings.Load(first.ToUpperInvariant());
            Assert.Equal("Первый", firstAgain.DisplayName);
            Assert.Equal(0x14, firstAgain.PttVirtualKey);
            Assert.False(firstAgain.VoiceActivation);
            VoiceLauncherSettings secondAgain = VoiceLauncherSettings.Load(second);
            // The second account never set a display name, so it stays null.
            Assert.Null(secondAgain.DisplayName);
            Assert.True(secondAgain.VoiceActivation);
            Assert.Equal(70, secondAgain.ChannelVolume);
        }

        public void Dispose()
        {
            if (Directory.Exists(Local("setup")))
                Directory.Delete(Local("setup"), true);
        }
    }
}
