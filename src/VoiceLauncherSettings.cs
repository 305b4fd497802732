using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace TalleVan
{
    /// <summary>
    /// A player's voice preferences, kept per account as JSON under the user's local application
    /// data. The file is named by a hash of the account, as UpdateInstallState names its file by a
    /// hash of the game folder.
    /// </summary>
    internal sealed class VoiceLauncherSettings
    {
        public int InputDeviceId { get; set; } = -1;
        public int OutputDeviceId { get; set; } = -1;
        public string DisplayName { get; set; }
        public int ChannelVolume { get; set; } = 100;
        public bool VoiceActivation { get; set; }
        public double VoiceActivationThreshold { get; set; } = 0.015;
        /// <summary>
        /// A Windows virtual-key code. The default is V (0x56).
        /// </summary>
        public int PttVirtualKey { get; set; } = 0x56;

        /// <summary>
        /// A missing or unreadable file gives the defaults.
        /// </summary>
        public static VoiceLauncherSettings Load(string account)
        {
            VoiceLauncherSettings settings = null;
            string path = GetPath(account);
            try
            {
                if (File.Exists(path))
                    settings = new JavaScriptSerializer().Deserialize<VoiceLauncherSettings>(File.ReadAllText(path, Encoding.UTF8));
            }
            catch { }
            settings = settings ?? new VoiceLauncherSettings();
            settings._path = path;
            return settings;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, new JavaScriptSerializer().Serialize(this), Encoding.UTF8);
        }

        /// <summary>
        /// The account is trimmed and lowercased first, as the voice client does for the player id,
        /// so one account keeps one file whatever its case.
        /// </summary>
        private static string GetPath(string account)
        {
            byte[] hash;
            using (SHA256 sha = SHA256.Create())
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes((account ?? string.Empty).Trim().ToLowerInvariant()));
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TalleVan",
                "Voice",
                BitConverter.ToString(hash).Replace("-", "").Substring(0, 24) + ".json");
        }

        private string _path;
    }
}
