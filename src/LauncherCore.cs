/*
 * The launcher's core: server addresses, a web API client, and a patcher that brings the game
 * folder in line with a server manifest of paths, sizes and SHA-256 hashes. PatchManager asks
 * ApiClient for a manifest, checks each listed local file by size and hash, and downloads only the
 * mismatched ones into .launcher.part files that HTTP Range requests can resume. Each download is
 * hash-checked before it is swapped into place. For the game-update overlay, UpdateInstallState
 * records applied path/hash pairs so later runs can skip rehashing them. SelfUpdateManager uses
 * the ApiClient's HttpClient and the same hash routine to replace Launcher.exe, and ClientSettings
 * reads and rewrites the game's params.ini.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Media;

namespace TalleVan {
    /// <summary>
    /// Server addresses and file names shared by every other class. Static fields initialize in
    /// text order, so each derived URL must stay below the field it is built from.
    /// </summary>
    internal static class LauncherConfig {
        public static readonly string ApiBaseUrl = Setting("ApiBaseUrl", "https://www.game-portal.example/");
        // HTTP Range downloads let the launcher resume interrupted transfers without restarting from zero.
        public static readonly string PatchBaseUrl = Setting("PatchBaseUrl", "http://www.game-portal.example:8080/game/");
        // Постоянный путь для обновлений клиента (отдельно от архива revive).
        public static readonly string UpdateBaseUrl = Setting("UpdateBaseUrl", "http://www.game-portal.example:8080/game_update/");
        /// <summary>
        /// Read by SelfUpdateManager, which takes the launcher's manifest from this full URL
        /// instead of the source-based manifest address.
        /// </summary>
        public static readonly string UpdateManifestUrl = Setting("UpdateManifestUrl", "http://www.game-portal.example:8080/launcher-update-manifest.php");
        public static readonly string ReviveBaseUrl = Setting("ReviveBaseUrl", "http://www.game-portal.example:8080/game-revive/");
        public const string CommunityUrl = "https://vk.ru/game_community";
        public static readonly string LauncherUpdateBaseUrl = Setting("LauncherUpdateBaseUrl", "http://www.game-portal.example:8080/launcher/");
        public const string RegisterUrl = "https://www.game-portal.example/register";
        public const string RecoveryUrl = "https://www.game-portal.example/password/forgot";
        /// <summary>
        /// Built once from ApiBaseUrl when the class initializes, so a changed config takes effect
        /// only after a restart.
        /// </summary>
        public static readonly string LoginApiUrl = ApiBaseUrl + "launcher-auth.php";
        public static readonly string LauncherVersionUrl = ApiBaseUrl + "launcher-version.php";
        public static readonly string NewsApiUrl = ApiBaseUrl + "launcher-news.php";
        public const string GameExecutable = "gameclient.exe";
        public const string LauncherExecutable = "Launcher.exe";
        public const int VoiceControlPort = 30210;
        public const int VoiceAudioPort = 30211;
        public static readonly string VoiceServerHost = Setting("VoiceServerHost", "203.0.113.10");

        /// <summary>
        /// The folder the launcher runs from, with any trailing separator removed. Callers add a
        /// separator themselves when they need one, as GetSafeLocalPath does.
        /// </summary>
        public static string GameRoot {
            get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
        }

        // A key of the same name in the launcher's appSettings (Launcher.exe.config) overrides a
        // server address.
        private static string Setting(string key, string fallback) {
            // A missing key and a blank or whitespace-only value both fall back to the built-in
            // address.
            string value = ConfigurationManager.AppSettings[key];
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }

        /// <summary>
        /// The source name is escaped, so a value containing &amp; or = cannot add query
        /// parameters.
        /// </summary>
        public static string GetManifestUrl(string source) {
            return ApiBaseUrl + "launcher-manifest.php?source=" + Uri.EscapeDataString(source);
        }

        /// <summary>
        /// Matching is case-insensitive. Any source other than the two named here, including
        /// "game", downloads from PatchBaseUrl.
        /// </summary>
        public static string GetContentBaseUrl(string source) {
            if (string.Equals(source, "game-revive", StringComparison.OrdinalIgnoreCase)) return ReviveBaseUrl;
            if (string.Equals(source, "game-update", StringComparison.OrdinalIgnoreCase)) return UpdateBaseUrl;
            return PatchBaseUrl;
        }
    }

    // Which overlay files (manifest path → SHA-256 hash string) are already applied.
    internal sealed class UpdateInstallState {
        /// <summary>
        /// Static, so saves from any instance in this process run one at a time and never
        /// interleave their temp-file writes.
        /// </summary>
        private static readonly object SaveLock = new object();

        /// <summary>
        /// Each game folder gets its own state file. Two copies of the client installed in
        /// different folders do not share applied-file records.
        /// </summary>
        private static string StatePath {
            get {
                // The path is lowercased before hashing, so "C:\Game" and "c:\game" map to the
                // same state file.
                string canonical = Path.GetFullPath(LauncherConfig.GameRoot).TrimEnd('\\', '/').ToLowerInvariant();
                byte[] pathHash;
                using (SHA256 sha = SHA256.Create()) pathHash = sha.ComputeHash(Encoding.UTF8.GetBytes(canonical));
                // The first 24 hex characters (12 bytes) of the hash form the file name, keeping
                // it short and free of path characters.
                string id = BitConverter.ToString(pathHash).Replace("-", "").Substring(0, 24);
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TalleVan",
                    "UpdateState",
                    id + ".json");
            }
        }

        /// <summary>
        /// Keys are normalized manifest paths and values are the hashes as the manifest gave them.
        /// Both lookups and hash comparisons ignore case.
        /// </summary>
        public Dictionary<string, string> FileHashes { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A missing, unreadable or malformed file yields an empty state. The next overlay run then
        /// hashes every file again instead of failing.
        /// </summary>
        public static UpdateInstallState Load() {
            try {
                if (!File.Exists(StatePath)) return new UpdateInstallState();
                // The deserializer builds a dictionary with the default comparer, so its entries
                // are copied into a case-insensitive one below.
                var raw = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(StatePath, Encoding.UTF8));
                return new UpdateInstallState {
                    FileHashes = raw == null
                        ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                        : new Dictionary<string, string>(raw, StringComparer.OrdinalIgnoreCase)
                };
            }
            catch {
                return new UpdateInstallState();
            }
        }

        /// <summary>
        /// True only when the path is recorded and its stored hash equals this one. A new hash for
        /// the same path counts as not applied.
        /// </summary>
        public bool IsApplied(string path, string hash) {
            string stored;
            return FileHashes.TryGetValue(Normalize(path), out stored) && string.Equals(stored, hash, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Marks path as applied; returns true if the state changed.</summary>
        public bool MarkApplied(string path, string hash) {
            string key = Normalize(path);
            // Normalize is idempotent, so passing the already-normalized key through IsApplied
            // looks up the same entry.
            if (IsApplied(key, hash)) return false;
            FileHashes[key] = hash;
            return true;
        }

        /// <summary>
        /// Writes the whole dictionary to a sibling ".new" file first, so an interrupted write
        /// never leaves the state file half written.
        /// </summary>
        public void Save() {
            lock (SaveLock) {
                string target = StatePath;
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                string temp = target + ".new";
                File.WriteAllText(temp, new JavaScriptSerializer().Serialize(FileHashes), Encoding.UTF8);
                if (File.Exists(target)) {
                    string backup = target + ".old";
                    try {
                        // File.Replace swaps the new file in and moves the old one to ".old" in
                        // one operation. The finally block removes that backup whether or not the
                        // swap succeeded.
                        File.Replace(temp, target, backup, true);
                    }
                    finally {
                        try { if (File.Exists(backup)) File.Delete(backup); } catch { }
                    }
                }
                else {
                    // First save for this folder: there is nothing to replace, so the temp file is
                    // simply renamed.
                    File.Move(temp, target);
                }
            }
        }

        /// <summary>
        /// Makes "Data\Maps\A.bin" and "data/maps/a.bin" the same key, "data/maps/a.bin".
        /// </summary>
        private static string Normalize(string path) {
            return path.Replace('\\', '/').ToLowerInvariant();
        }
    }

    // The game client's own settings, setup/params.ini: one Key=Value line per member below,
    // numbers in the invariant culture.
    internal sealed class ClientSettings {
        // Latin-1 maps every byte to one char, so the lines the launcher does not know are
        // written back byte for byte, whatever the game's encoding.
        private static readonly Encoding FileEncoding = Encoding.GetEncoding(28591);
        // The keys are the members with a public setter; FilePath's setter is private.
        private static readonly PropertyInfo[] Keys = typeof(ClientSettings).GetProperties().Where(x => x.GetSetMethod() != null).ToArray();

        /// <summary>
        /// Set only by Load. It is the file Save writes back to.
        /// </summary>
        public string FilePath { get; private set; }
        /// <summary>
        /// The initializers are the values used when the file or a key is missing.
        /// </summary>
        public int Width { get; set; } = 1280;
        public int Height { get; set; } = 720;
        public int Frequency { get; set; } = 60;
        public int BitsPerPel { get; set; } = 32;
        public int TextureMode { get; set; } = 32;
        public int Fullscreen { get; set; }
        public int Light { get; set; } = 1;
        public int Model { get; set; } = 1;
        public int Shadow { get; set; } = 1;
        public int Texture { get; set; } = 1;
        public int Weather { get; set; } = 1;
        public int Control { get; set; }
        public int ViewRange { get; set; } = 100;
        public int Sound { get; set; } = 1;
        public int Music { get; set; } = 1;
        /// <summary>
        /// The two volumes are the only double keys. Every other key is an int.
        /// </summary>
        public double SoundVolume { get; set; } = 100;
        public double MusicVolume { get; set; } = 100;

        /// <summary>Null means the game's own file. A missing file or key keeps the default.</summary>
        public static ClientSettings Load(string path) {
            // A fresh instance with all defaults is created first, so each key absent from the
            // file simply keeps its default.
            var settings = new ClientSettings { FilePath = path ?? Path.Combine(LauncherConfig.GameRoot, "setup", "params.ini") };
            if (!File.Exists(settings.FilePath)) return settings;
            foreach (string line in File.ReadAllLines(settings.FilePath, FileEncoding)) {
                PropertyInfo property = FindKey(line);
                double value;
                // Lines whose key is unknown or whose value is not a number are skipped. If a key
                // appears twice, the later line wins.
                if (property != null && double.TryParse(line.Substring(line.IndexOf('=') + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value)) {
                    // Every value is parsed as a double and then converted to the property's type.
                    // For int keys this rounds to even: "1280.6" gives 1281 and "2.5" gives 2. A
                    // value outside int range throws OverflowException out of Load.
                    property.SetValue(settings, Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture));
                }
            }
            return settings;
        }

        /// <summary>Known keys are rewritten in place and missing ones appended; every other line stays.</summary>
        public void Save() {
            // Without an existing file, the list starts empty and every key is appended.
            var lines = File.Exists(FilePath) ? File.ReadAllLines(FilePath, FileEncoding).ToList() : new List<string>();
            // Tracks which keys have been written, so only the first line for each key is
            // rewritten. Later lines with the same key stay as they are.
            var written = new HashSet<PropertyInfo>();
            for (int i = 0; i < lines.Count; i++) {
                PropertyInfo property = FindKey(lines[i]);
                // The key is written with the property's own casing, so "width = 800" comes back
                // as "Width=800".
                if (property != null && written.Add(property)) lines[i] = Format(property);
            }
            // Keys the file did not mention are added at the end.
            lines.AddRange(Keys.Where(x => !written.Contains(x)).Select(Format));
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            // Written with the same Latin-1 encoding used for reading, so bytes in unknown lines
            // round-trip unchanged.
            File.WriteAllLines(FilePath, lines, FileEncoding);
        }

        private static PropertyInfo FindKey(string line) {
            int separator = line.IndexOf('=');
            // A line with no '=', or with '=' as its first character, is not a setting. Otherwise
            // the text before the first '=' is trimmed and matched to a property name, ignoring
            // case.
            return separator <= 0 ? null : Keys.FirstOrDefault(x => string.Equals(x.Name, line.Substring(0, separator).Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Uses the invariant culture, so a volume of 0.5 is written as "0.5" and never as "0,5".
        /// </summary>
        private string Format(PropertyInfo property) {
            return property.Name + "=" + Convert.ToString(property.GetValue(this), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Reply to the login POST, filled by JavaScriptSerializer by property name.
    /// </summary>
    public sealed class LoginResponse {
        public bool Success { get; set; }
        public string Account { get; set; }
        public int LastPoint { get; set; }
        public string Error { get; set; }
        /// <summary>One-time game auth ticket.</summary>
        public string LaunchTicket { get; set; }
        /// <summary>
        /// Passed through as the server sends it. Nothing in this file reads it.
        /// </summary>
        public long TicketExpiresAt { get; set; }
    }

    /// <summary>
    /// Manifest reply: the list of files a source should contain, each with its expected size and
    /// hash.
    /// </summary>
    public sealed class ManifestResponse {
        public bool Success { get; set; }
        public string Source { get; set; }
        public string GeneratedAt { get; set; }
        public List<ManifestFile> Files { get; set; }
        public string Error { get; set; }
    }

    /// <summary>
    /// Path is relative to the game folder. Size and Sha256 are the expected length and the
    /// 64-hex-digit hash that PatchManager checks.
    /// </summary>
    public sealed class ManifestFile {
        public string Path { get; set; }
        public long Size { get; set; }
        public string Sha256 { get; set; }
    }

    /// <summary>
    /// Reply from the news endpoint. Success and Error are read by callers outside these classes.
    /// </summary>
    public sealed class NewsResponse {
        public bool Success { get; set; }
        public List<NewsItem> Items { get; set; }
        public string Error { get; set; }
    }

    /// <summary>
    /// Only the two cached images raise PropertyChanged. They are filled in after the item is
    /// deserialized, so bound views redraw when an image arrives, while the text fields are fixed
    /// once loaded.
    /// </summary>
    public sealed class NewsItem : INotifyPropertyChanged {
        private ImageSource _cachedImage;
        private ImageSource _cachedThumb;

        public string Id { get; set; }
        public string Title { get; set; }
        public string Date { get; set; }
        public string Category { get; set; }
        public string Text { get; set; }
        public string Url { get; set; }
        public string Image { get; set; }
        public string PreviewImage { get; set; }
        /// <summary>
        /// Assigning the same reference again is ignored and raises no event.
        /// </summary>
        public ImageSource CachedImage {
            get { return _cachedImage; }
            set {
                if (_cachedImage == value) return;
                _cachedImage = value;
                OnPropertyChanged();
            }
        }
        public ImageSource CachedThumb {
            get { return _cachedThumb; }
            set {
                if (_cachedThumb == value) return;
                _cachedThumb = value;
                OnPropertyChanged();
            }
        }
        public bool Pinned { get; set; }
        public string CreatedAt { get; set; }
        public string UpdatedAt { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string propertyName = null) {
            // The handler is copied to a local so an unsubscribe between the null check and the
            // call cannot leave a null to invoke.
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// A progress snapshot built by PatchManager.Report. Percent is clamped to 0..100 there.
    /// </summary>
    public sealed class PatchProgress {
        public string Stage { get; set; }
        public string CurrentFile { get; set; }
        public int Percent { get; set; }
        public long ProcessedBytes { get; set; }
        public long TotalBytes { get; set; }
        public double SpeedBytesPerSecond { get; set; }
        /// <summary>
        /// Set to -1 when no estimate is possible: no measured speed, or no total.
        /// </summary>
        public int SecondsRemaining { get; set; }
    }

    public sealed class PatchResult {
        public int ManifestFiles { get; set; }
        public int UpdatedFiles { get; set; }
        /// <summary>
        /// The pending bytes minus those already found in resumable part files when the run
        /// started.
        /// </summary>
        public long DownloadedBytes { get; set; }
    }

    // The launcher's web API. One HttpClient serves every request, downloads included.
    public sealed class ApiClient {
        /// <summary>
        /// The same client serves API calls and file downloads. PatchManager and SelfUpdateManager
        /// send through this property.
        /// </summary>
        public HttpClient Http { get; } = new HttpClient();

        /// <summary>A reply with Success false throws with the server's text, like PatchManager's own failures.</summary>
        public Task<ManifestResponse> GetManifestAsync(string source, CancellationToken cancellationToken) {
            return GetManifestAsync(LauncherConfig.GetManifestUrl(source), source, cancellationToken);
        }

        /// <summary>
        /// Takes a full URL so SelfUpdateManager can fetch the launcher manifest from its own
        /// address. The source name is used only in the error text.
        /// </summary>
        internal async Task<ManifestResponse> GetManifestAsync(string url, string source, CancellationToken cancellationToken) {
            var manifest = await GetJsonAsync<ManifestResponse>(url, cancellationToken).ConfigureAwait(false);
            // A reply that parses but has Success false becomes an exception, using the server's
            // error text or a generic message when that text is blank.
            if (!manifest.Success) throw new InvalidOperationException(string.IsNullOrWhiteSpace(manifest.Error) ? "Сервер не отдал список файлов " + source + "." : manifest.Error);
            return manifest;
        }

        /// <summary>A refused login is a reply with Success false and its Error, not an exception.</summary>
        public async Task<LoginResponse> LoginAsync(string account, string password, CancellationToken cancellationToken) {
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "account", account }, { "password", password } });
            // A non-success HTTP status still throws from ReadJsonAsync. Only a well-formed JSON
            // reply can carry Success false.
            using (var response = await Http.PostAsync(LauncherConfig.LoginApiUrl, form, cancellationToken).ConfigureAwait(false)) return await ReadJsonAsync<LoginResponse>(response).ConfigureAwait(false);
        }

        public Task<NewsResponse> GetNewsAsync(CancellationToken cancellationToken) {
            return GetJsonAsync<NewsResponse>(LauncherConfig.NewsApiUrl, cancellationToken);
        }

        /// <summary>
        /// Disposes the response after reading, so callers get only the parsed object.
        /// </summary>
        internal async Task<T> GetJsonAsync<T>(string url, CancellationToken cancellationToken) {
            using (var response = await Http.GetAsync(url, cancellationToken).ConfigureAwait(false)) return await ReadJsonAsync<T>(response).ConfigureAwait(false);
        }

        private static async Task<T> ReadJsonAsync<T>(HttpResponseMessage response) {
            // Any non-2xx status becomes an exception carrying the numeric code, before the body
            // is parsed.
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Сервер ответил HTTP " + (int)response.StatusCode + ".");
            return new JavaScriptSerializer().Deserialize<T>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }
    }

    /// <summary>
    /// Brings the game folder in line with one manifest source. Progress runs 0–20% for checking
    /// local files, 20–99% for downloading, and ends at 100%.
    /// </summary>
    public sealed class PatchManager {
        private readonly ApiClient _api;
        public PatchManager(ApiClient api) {
            _api = api ?? throw new ArgumentNullException("api");
        }
        /// <summary>
        /// forceVerify makes the overlay hash every file even when the state says it is applied.
        /// Non-overlay sources always hash size-matched files.
        /// </summary>
        public async Task<PatchResult> ApplyAsync(string source, IProgress<PatchProgress> progress, CancellationToken cancellationToken, bool forceVerify = false) {
            Report(progress, "Получаем список файлов…", string.Empty, 0, 0, 0, 0);
            // Throws before any local work if the server replies with an error or Success false.
            var manifest = await _api.GetManifestAsync(source, cancellationToken).ConfigureAwait(false);
            var files = manifest.Files ?? new List<ManifestFile>();
            // Для оверлея обновлений пустой манифест допустим.
            bool overlay = string.Equals(source, "game-update", StringComparison.OrdinalIgnoreCase);
            // An empty list is an error for full clients, since it would leave nothing to check.
            if (files.Count == 0 && !overlay) throw new InvalidOperationException("На сервере пока нет файлов клиента. Проверьте папку " + source + ".");

            // Оверлей: файл, уже применённый к этой папке клиента, повторно не проверяется.
            UpdateInstallState state = overlay ? UpdateInstallState.Load() : null;

            // Проверяем целостность каждого файла манифеста без создания пустых файлов.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Files whose local copy is missing, has the wrong size or has the wrong hash, in
            // manifest order.
            var pending = new List<ManifestFile>();
            // Counts only the files actually checked. Personal settings that already exist are
            // skipped before this and never counted.
            int checkedCount = 0;
            // Set when the overlay state gains an entry, so the state file is written once after
            // the loop instead of once per file.
            bool stateDirty = false;
            foreach (ManifestFile item in files) {
                cancellationToken.ThrowIfCancellationRequested();
                ValidateManifestItem(item);
                // Throws for paths that would resolve outside the game folder, before any file is
                // touched.
                string localPath = GetSafeLocalPath(item.Path);
                // Compared as full local paths ignoring case, so "a/b.dat" and "A\B.dat" count as
                // the same file.
                if (!seen.Add(localPath)) throw new InvalidOperationException("В манифесте дважды указан файл: " + item.Path);
                // Лаунчер обновляется отдельно, в манифесте его быть не должно.
                if (IsLauncherSelf(item.Path)) throw new InvalidOperationException("Удалите Launcher.exe из папки " + source + ". Он обновляется отдельно.");
                // Личные настройки setup/params.ini не перезаписываются; если файла нет, он скачается.
                if (IsPersonalSetting(item.Path) && File.Exists(localPath)) continue;
                checkedCount++;
                bool identical = false;
                // Файл уже применён оверлеем — не считаем SHA-256 повторно.
                if (overlay && !IsPersonalSetting(item.Path) && !forceVerify && state.IsApplied(item.Path, item.Sha256) && File.Exists(localPath)) {
                    // This fast path skips the hash and does not check the size. Only the file's
                    // existence and the recorded hash are trusted.
                    identical = true;
                }
                else if (File.Exists(localPath) && new FileInfo(localPath).Length == item.Size) {
                    // Maps the checked count onto 0–20%: the 50th of 200 files gives 50 * 20 / 200
                    // = 5%.
                    Report(progress, "Проверяем обновления…", item.Path, files.Count == 0 ? 20 : (int)(checkedCount * 20.0 / files.Count), 0, 0, 0);
                    // ComputeSha256Async returns lowercase hex, and the manifest may use either
                    // case, hence the case-insensitive compare.
                    identical = string.Equals(await ComputeSha256Async(localPath, cancellationToken).ConfigureAwait(false), item.Sha256, StringComparison.OrdinalIgnoreCase);
                }
                // Files found identical by hashing are recorded too, so the next overlay run can
                // skip them.
                if (overlay && identical) stateDirty |= state.MarkApplied(item.Path, item.Sha256);
                if (!identical) pending.Add(item);
            }
            if (stateDirty) state.Save();

            // Only the full "game" source must list gameclient.exe, and only at the top level of
            // the folder. The check runs after local verification is done.
            if (string.Equals(source, "game", StringComparison.OrdinalIgnoreCase) && !files.Any(f => string.Equals(f.Path.Replace('\\', '/'), LauncherConfig.GameExecutable, StringComparison.OrdinalIgnoreCase))) {
                throw new InvalidOperationException("На сервере не найден gameclient.exe. Сначала опубликуйте полный клиент в папке game.");
            }

            // Nothing to download: the run ends at 100% with no network transfer beyond the
            // manifest.
            if (pending.Count == 0) {
                Report(progress, "Клиент готов", overlay ? "Новых обновлений нет" : "Все файлы актуальны", 100, 0, 0, 0);
                return new PatchResult { ManifestFiles = files.Count, UpdatedFiles = 0, DownloadedBytes = 0 };
            }

            long totalBytes = pending.Sum(x => x.Size);
            long resumedBytes = 0;
            // This pass also deletes part files that cannot be resumed. The loop below calls
            // PreparePartial again to get each file's offset.
            foreach (ManifestFile item in pending) resumedBytes += PreparePartial(GetSafeLocalPath(item.Path), item);
            // Only the bytes still to be fetched count. For 1,000 MiB pending with 300 MiB already
            // in parts, 700 MiB plus the margin must be free.
            EnsureFreeSpace(totalBytes - resumedBytes);
            long completedBytes = 0;
            int updated = 0;
            Stopwatch watch = Stopwatch.StartNew();
            // The trailing slash is trimmed because each file URL adds its own "/".
            string baseUrl = LauncherConfig.GetContentBaseUrl(source).TrimEnd('/');

            foreach (ManifestFile item in pending) {
                cancellationToken.ThrowIfCancellationRequested();
                string target = GetSafeLocalPath(item.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Downloads go to a sibling part file. The real file is replaced only after the
                // part's hash is verified.
                string part = target + ".launcher.part";
                string partMeta = part + ".sha256";
                // Resume point: the length of a part file whose recorded hash matches this
                // manifest entry, or 0.
                long offset = PreparePartial(target, item);
                // A fresh download records the expected hash, so a part left over from a different
                // file version is never resumed.
                if (offset == 0) File.WriteAllText(partMeta, item.Sha256);
                // Each path segment is escaped separately so spaces and '+' survive while the
                // slashes stay.
                string fileUrl = baseUrl + "/" + EncodeUrlPath(item.Path);
                // Starts 1000 ms in the past so the first chunk reports at once instead of after
                // 150 ms.
                long lastReportedMs = -1000;
                // A part already at full length from an earlier run skips the request and goes
                // straight to the hash check.
                bool downloaded = offset == item.Size && File.Exists(part);
                // The second attempt is used only after a 416 reply, which retries from zero.
                // Every other failure throws.
                for (int attempt = 0; attempt < 2 && !downloaded; attempt++) {
                    cancellationToken.ThrowIfCancellationRequested();
                    using (var request = new HttpRequestMessage(HttpMethod.Get, fileUrl)) {
                        // Asks for everything from offset to the end of the file, "bytes=offset-".
                        if (offset > 0) request.Headers.Range = new RangeHeaderValue(offset, null);
                        // Докачка требует точного совпадения байтов с манифестом, поэтому без сжатия.
                        request.Headers.AcceptEncoding.ParseAdd("identity");
                        // ResponseHeadersRead returns as soon as the headers arrive, so the body
                        // is streamed to disk instead of buffered in memory.
                        using (var response = await _api.Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false)) {
                            // 416 means the server cannot serve from this offset. The part is
                            // dropped and the loop retries from the start.
                            if (response.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable && offset > 0) {
                                TryDelete(part);
                                offset = 0;
                                continue;
                            }
                            if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Не удалось скачать " + item.Path + ": HTTP " + (int)response.StatusCode);
                            // 206 means the server honoured the Range header. A plain 200 carries
                            // the whole file.
                            bool partial = response.StatusCode == System.Net.HttpStatusCode.PartialContent;
                            if (partial) {
                                // The returned range must start exactly at the offset, or
                                // appending would put bytes in the wrong place.
                                if (response.Content.Headers.ContentRange == null || response.Content.Headers.ContentRange.From != offset) {
                                    throw new InvalidOperationException("Сервер вернул неправильный диапазон файла " + item.Path);
                                }
                            }
                            else if (offset > 0) {
                                // A full 200 body after a range request restarts the file: with
                                // offset 0 the stream below uses Create, which truncates the part.
                                offset = 0;
                            }
                            using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                            using (FileStream output = new FileStream(part, offset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, true)) {
                                // Appending continues the part from the offset, while Create
                                // starts it empty.
                                byte[] buffer = new byte[128 * 1024];
                                // Counts from the offset, so the size limit and the progress
                                // figures cover the whole file, not just this response.
                                long received = offset;
                                int read;
                                while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0) {
                                    await output.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                                    received += read;
                                    // Stops as soon as the body exceeds the manifest size. The
                                    // oversized part is deleted by PreparePartial on the next run.
                                    if (received > item.Size) throw new InvalidOperationException("Размер скачанного файла превышает манифест: " + item.Path);
                                    // Throttles reports to one every 150 ms at most, so progress
                                    // events do not fire on every 128 KiB chunk.
                                    if (watch.ElapsedMilliseconds - lastReportedMs >= 150) {
                                        long inFile = completedBytes + received;
                                        // Averaged over everything counted since the stopwatch
                                        // started, including bytes resumed from the part file.
                                        double speed = watch.Elapsed.TotalSeconds > 0 ? inFile / watch.Elapsed.TotalSeconds : 0;
                                        // Maps bytes onto 20–99%: with 200 MB in total and 100 MB
                                        // done, 20 + 100 * 79 / 200 = 59.
                                        Report(progress, "Загрузка клиента…", item.Path, 20 + (int)Math.Min(79, totalBytes == 0 ? 79 : inFile * 79.0 / totalBytes), inFile, totalBytes, speed);
                                        lastReportedMs = watch.ElapsedMilliseconds;
                                    }
                                }
                            }
                            downloaded = true;
                        }
                    }
                }
                // Reached only if no attempt finished the transfer.
                if (!downloaded) throw new InvalidOperationException("Не удалось возобновить загрузку " + item.Path);
                // A body shorter than the manifest size stops the run here and leaves the part and
                // its hash record, so the next run resumes from its length.
                if (!File.Exists(part) || new FileInfo(part).Length != item.Size) throw new InvalidOperationException("Файл скачан не полностью: " + item.Path);
                Report(progress, "Проверяем контрольную сумму…", item.Path, 20 + (int)Math.Min(79, totalBytes == 0 ? 79 : (completedBytes + item.Size) * 79.0 / totalBytes), completedBytes + item.Size, totalBytes, 0);
                // On a hash mismatch both the part and its hash record are deleted, so the next
                // run downloads the file from zero.
                if (!string.Equals(await ComputeSha256Async(part, cancellationToken).ConfigureAwait(false), item.Sha256, StringComparison.OrdinalIgnoreCase)) {
                    TryDelete(part); TryDelete(partMeta); throw new InvalidOperationException("Ошибка SHA-256 файла " + item.Path + ". Повторите загрузку.");
                }
                ReplaceVerifiedFile(part, target);
                TryDelete(partMeta);
                // The overlay state is saved after each installed file, so files finished before a
                // later failure are not fetched or hashed again.
                if (overlay && state.MarkApplied(item.Path, item.Sha256)) state.Save();
                completedBytes += item.Size; updated++;
            }
            Report(progress, "Готово!", overlay ? "Обновления установлены" : "Клиент установлен и проверен", 100, totalBytes, totalBytes, 0);
            // The manifest count includes unchanged and skipped files.
            return new PatchResult { ManifestFiles = files.Count, UpdatedFiles = updated, DownloadedBytes = totalBytes - resumedBytes };
        }

        /// <summary>
        /// Returns how many bytes of the part can be kept. The part and its hash record are deleted
        /// when the record is missing, when it names a different hash, or when the part is longer
        /// than the manifest size.
        /// </summary>
        private static long PreparePartial(string target, ManifestFile item) {
            string part = target + ".launcher.part";
            string meta = part + ".sha256";
            if (!File.Exists(part)) return 0;
            if (!File.Exists(meta) || !string.Equals(File.ReadAllText(meta).Trim(), item.Sha256, StringComparison.OrdinalIgnoreCase) || new FileInfo(part).Length > item.Size) {
                TryDelete(part); TryDelete(meta);
                return 0;
            }
            // A part exactly at the manifest size returns the full size, which ApplyAsync treats
            // as already downloaded.
            return new FileInfo(part).Length;
        }

        /// <summary>
        /// Requires the needed bytes plus a 256 MiB margin on the drive holding the game folder.
        /// </summary>
        private static void EnsureFreeSpace(long bytesNeeded) {
            try {
                // DriveInfo throws ArgumentException for roots that are not drive letters, such as
                // UNC shares. The catch below then skips the check.
                var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(LauncherConfig.GameRoot)));
                // A drive that is not ready is not checked at all.
                if (drive.IsReady && drive.AvailableFreeSpace < bytesNeeded + 256L * 1024 * 1024) {
                    // Rounded up to whole MiB: needing 100 MiB reports 356 MB.
                    throw new IOException("Недостаточно места на диске. Нужно не менее " + Math.Ceiling((bytesNeeded + 256L * 1024 * 1024) / 1024.0 / 1024.0) + " МБ свободного пространства.");
                }
            }
            catch (ArgumentException) { }
        }

        private static void ValidateManifestItem(ManifestFile item) {
            // The hash must be exactly 64 hex digits in either case, the length of a SHA-256
            // value. A negative size is rejected.
            if (item == null || string.IsNullOrWhiteSpace(item.Path) || item.Size < 0 || string.IsNullOrWhiteSpace(item.Sha256) || item.Sha256.Length != 64 || !item.Sha256.All(c => "0123456789abcdefABCDEF".IndexOf(c) >= 0)) {
                throw new InvalidOperationException("Некорректная запись манифеста.");
            }
            // Rejects empty segments (leading, trailing or doubled slashes), "." and "..", and
            // names ending in a dot or space. Windows drops trailing dots and spaces from file
            // names, so such a name could reach a different file.
            if (item.Path.Replace('\\', '/').Split('/').Any(x => x == "" || x == "." || x == ".." || x.EndsWith(".") || x.EndsWith(" "))) {
                throw new InvalidOperationException("Недопустимый путь: " + item.Path);
            }
        }

        /// <summary>
        /// Turns a manifest path into an absolute path and refuses any path that would land outside
        /// the game folder.
        /// </summary>
        private static string GetSafeLocalPath(string relativePath) {
            // Both slash styles become the platform separator before the path is checked.
            string replaced = relativePath.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
            // Any ':' is refused, which rules out drive-relative paths such as "C:x" and NTFS
            // stream names.
            if (Path.IsPathRooted(replaced) || replaced.Contains(":")) throw new InvalidOperationException("Недопустимый путь: " + relativePath);
            // The root keeps a trailing separator so a sibling such as "C:\Game2" does not pass
            // the prefix check for "C:\Game".
            string baseRoot = Path.GetFullPath(LauncherConfig.GameRoot + Path.DirectorySeparatorChar);
            string combined = Path.GetFullPath(Path.Combine(baseRoot, replaced));
            // GetFullPath has already resolved any ".." segments, so the prefix test sees the real
            // destination.
            if (!combined.StartsWith(baseRoot, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Попытка выхода из каталога игры: " + relativePath);
            return combined;
        }

        /// <summary>
        /// The comparison is exact after normalization, so only the top-level setup/params.ini
        /// counts.
        /// </summary>
        private static bool IsPersonalSetting(string path) {
            // Нормализуем разделители и регистр.
            return path.Replace('\\', '/').TrimStart('/').ToLowerInvariant() == "setup/params.ini";
        }

        /// <summary>
        /// Only a top-level Launcher.exe matches. A file of that name in a subfolder passes.
        /// </summary>
        private static bool IsLauncherSelf(string path) {
            return string.Equals(path.Replace('\\', '/'), LauncherConfig.LauncherExecutable, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Escapes each segment and keeps the slashes: "Data Files/a+b.pak" becomes
        /// "Data%20Files/a%2Bb.pak".
        /// </summary>
        private static string EncodeUrlPath(string path) {
            return string.Join("/", path.Replace('\\', '/').Split('/').Select(Uri.EscapeDataString));
        }

        /// <summary>
        /// Streams the file in 128 KiB blocks, so large files are hashed without being loaded into
        /// memory.
        /// </summary>
        internal static async Task<string> ComputeSha256Async(string path, CancellationToken token) {
            using (SHA256 sha = SHA256.Create())
            using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, true)) {
                byte[] buffer = new byte[128 * 1024];
                int read;
                while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0) sha.TransformBlock(buffer, 0, read, buffer, 0);
                // Completes the hash after the last block. sha.Hash holds the value only after
                // this call.
                sha.TransformFinalBlock(new byte[0], 0, 0);
                // Returns 64 lowercase hex characters with no separators.
                return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Swaps a verified part file into the target's place.
        /// </summary>
        private static void ReplaceVerifiedFile(string part, string target) {
            // With no existing target, a rename is enough.
            if (!File.Exists(target)) { File.Move(part, target); return; }
            // Any backup left from an earlier run is removed first, so the swap does not fail on
            // it.
            string backup = target + ".launcher.bak"; TryDelete(backup);
            // File.Replace swaps the files and keeps the old one as the backup, which is then
            // deleted.
            try { File.Replace(part, target, backup, true); TryDelete(backup); }
            catch (PlatformNotSupportedException) {
                // Fallback where File.Replace is not supported: the target is renamed aside first
                // so it can be restored if the move fails.
                File.Move(target, backup);
                try { File.Move(part, target); TryDelete(backup); }
                catch {
                    // Puts the original back only if the target is now missing, then rethrows the
                    // failure.
                    if (!File.Exists(target) && File.Exists(backup)) File.Move(backup, target);
                    throw;
                }
            }
        }

        /// <summary>
        /// Deletion is best effort. Any error is swallowed and the file may remain.
        /// </summary>
        private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }

        private static void Report(IProgress<PatchProgress> target, string stage, string file, int percent, long processed, long total, double speed = 0) {
            // The remaining time is shown only when the speed is above 1 byte/s and a total is
            // known. For 500 MB total, 200 MB done at 10 MB/s it gives 30 s, otherwise -1.
            if (target != null) target.Report(new PatchProgress { Stage = stage, CurrentFile = file, Percent = Math.Max(0, Math.Min(percent, 100)), ProcessedBytes = processed, TotalBytes = total, SpeedBytesPerSecond = speed, SecondsRemaining = speed > 1 && total > 0 ? Math.Max(0, (int)((total - processed) / speed)) : -1 });
        }
    }

    /// <summary>
    /// Reply from the launcher version endpoint. Version must parse as System.Version.
    /// </summary>
    public sealed class LauncherUpdateInfo {
        public string Version { get; set; }
        public string Notes { get; set; }
    }

    /// <summary>
    /// Progress snapshot for the launcher's self-update. Percent is clamped to 0..100.
    /// </summary>
    public sealed class LauncherUpdateProgress {
        public int Percent { get; set; }
        public string Status { get; set; }
        public long ReceivedBytes { get; set; }
        public long TotalBytes { get; set; }
    }

    // The launcher updates itself apart from the game: Launcher.exe is never in a game manifest.
    public sealed class SelfUpdateManager {
        private readonly ApiClient _api;
        public SelfUpdateManager(ApiClient api) {
            _api = api ?? throw new ArgumentNullException("api");
        }

        /// <summary>Returns the served version only when it is newer than the running launcher, else null.</summary>
        public async Task<LauncherUpdateInfo> CheckAsync(CancellationToken cancellationToken) {
            // An unparsable or missing version is an error, not "no update".
            var info = await _api.GetJsonAsync<LauncherUpdateInfo>(LauncherConfig.LauncherVersionUrl, cancellationToken).ConfigureAwait(false);
            Version served;
            if (info == null || !Version.TryParse(info.Version, out served)) throw new InvalidOperationException("Сервер не сообщил версию лаунчера.");
            return served > typeof(SelfUpdateManager).Assembly.GetName().Version ? info : null;
        }

        /// <summary>
        /// The new Launcher.exe is downloaded beside the installed one and checked by size and
        /// SHA-256 before the swap. The installed file is kept as Launcher.exe.old, since a running
        /// executable can be renamed but not overwritten.
        /// </summary>
        public async Task DownloadAndInstallAsync(LauncherUpdateInfo info, IProgress<LauncherUpdateProgress> progress, CancellationToken cancellationToken) {
            // The manifest supplies the size and hash that the downloaded file must match.
            Report(progress, "Получаем список файлов…", 0, 0, 0);
            var manifest = await _api.GetManifestAsync(LauncherConfig.UpdateManifestUrl, "launcher", cancellationToken).ConfigureAwait(false);
            // The path must equal "Launcher.exe" exactly, ignoring case, with no folder.
            ManifestFile item = (manifest.Files ?? new List<ManifestFile>()).FirstOrDefault(f => string.Equals(f.Path, LauncherConfig.LauncherExecutable, StringComparison.OrdinalIgnoreCase));
            if (item == null) throw new InvalidOperationException("На сервере нет " + LauncherConfig.LauncherExecutable + " версии " + info.Version + ".");
            // The launcher lives in the game root, the same folder GameRoot reports.
            string target = Path.Combine(LauncherConfig.GameRoot, LauncherConfig.LauncherExecutable);
            // A fresh file every time: unlike game files, the launcher download is not resumed.
            string temp = target + ".download";
            // Streamed straight to disk. The response is disposed before the file is checked.
            using (var response = await _api.Http.GetAsync(LauncherConfig.LauncherUpdateBaseUrl + LauncherConfig.LauncherExecutable, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false)) {
                if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Не удалось скачать " + LauncherConfig.LauncherExecutable + ": HTTP " + (int)response.StatusCode);
                using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (FileStream output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, true)) {
                    byte[] buffer = new byte[128 * 1024];
                    // Reports on every chunk, capped at 99% until the swap finishes, e.g. 5 MB of
                    // 10 MB gives 49.
                    long received = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0) {
                        await output.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                        received += read;
                        Report(progress, "Загрузка лаунчера…", item.Size == 0 ? 99 : (int)(received * 99 / item.Size), received, item.Size);
                    }
                }
            }
            // The size and the hash must both match, or the download is deleted and nothing is
            // swapped.
            if (new FileInfo(temp).Length != item.Size || !string.Equals(await PatchManager.ComputeSha256Async(temp, cancellationToken).ConfigureAwait(false), item.Sha256, StringComparison.OrdinalIgnoreCase)) {
                File.Delete(temp);
                throw new InvalidOperationException("Ошибка SHA-256 файла " + LauncherConfig.LauncherExecutable + ". Повторите обновление.");
            }
            // Only one backup is kept, so a backup from an earlier update is deleted.
            string old = target + ".old";
            if (File.Exists(old)) File.Delete(old);
            // The installed file is renamed, never overwritten. If this rename fails, the verified
            // download stays beside it.
            if (File.Exists(target)) File.Move(target, old);
            File.Move(temp, target);
            Report(progress, "Лаунчер обновлён", 100, item.Size, item.Size);
        }

        /// <summary>
        /// Null progress is allowed and reports are then dropped.
        /// </summary>
        private static void Report(IProgress<LauncherUpdateProgress> target, string status, int percent, long received, long total) {
            if (target != null) target.Report(new LauncherUpdateProgress { Status = status, Percent = Math.Max(0, Math.Min(percent, 100)), ReceivedBytes = received, TotalBytes = total });
        }
    }

    /// <summary>
    /// One voice channel as listed for display. The two text properties are derived from the counts
    /// and the password flag.
    /// </summary>
    internal sealed class VoiceChannelInfo {
        public uint ChannelId { get; set; }
        public uint OwnerPlayerId { get; set; }
        public string ChannelName { get; set; }
        public string OwnerNickname { get; set; }
        public int MemberCount { get; set; }
        public int MaxMembers { get; set; }
        public bool PasswordRequired { get; set; }
        /// <summary>
        /// Display labels in the UI's language: "password" and "open".
        /// </summary>
        public string AccessText { get { return PasswordRequired ? "ПАРОЛЬ" : "ОТКРЫТ"; } }
        public string MembersText { get { return MemberCount + " / " + MaxMembers; } }
    }

    /// <summary>
    /// One member of a voice channel, with a status label for display.
    /// </summary>
    internal sealed class VoiceMemberInfo {
        public uint PlayerId { get; set; }
        public string Nickname { get; set; }
        public bool IsOwner { get; set; }
        public bool IsSpeaking { get; set; }
        /// <summary>
        /// Speaking outranks ownership, so an owner who is talking shows as speaking.
        /// </summary>
        public string StatusText {
            get {
                if (IsSpeaking) return "ГОВОРИТ";
                if (IsOwner) return "ВЛАДЕЛЕЦ";
                return "В КАНАЛЕ";
            }
        }
    }

    /// <summary>
    /// An invitation to a voice channel. Access is kept as the raw byte.
    /// </summary>
    internal sealed class VoiceInviteInfo {
        public uint ChannelId { get; set; }
        public string ChannelName { get; set; }
        public string OwnerNickname { get; set; }
        public byte Access { get; set; }
    }
}
