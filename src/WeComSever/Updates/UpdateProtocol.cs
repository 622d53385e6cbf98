/*
 * Checks an update before it is applied. Verify rejects oversized envelopes, decodes the base64
 * payload and signature, and checks the RSA SHA-256 signature over the raw payload bytes. It then
 * parses them as strict UTF-8 JSON, and Validate checks every field. Extract then checks the
 * archive's size and hash and unpacks only the listed files into a new directory. It verifies each
 * one and confirms the executable's version matches the manifest. WriteAtomic and StagePath handle
 * state files and per-task folders under Root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace WeComSever.Updates
{
    public static class UpdateProtocol
    {
        public const string Feed = "https://update.cyritia.cn/stable/latest.json";
        public static readonly string Root = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "企微管家", "updates");
        public static readonly string[] AllowedFiles = new[] { "AI客服.exe", "AI客服.exe.config" };
        /// <summary>
        /// 150L &lt;&lt; 20 is 157,286,400 bytes for the package. 250L &lt;&lt; 20 is 262,144,000
        /// bytes for all unpacked files together.
        /// </summary>
        public const long MaxPackage = 150L << 20;
        public const long MaxExpanded = 250L << 20;
        public static Version CurrentVersion { get { return typeof(UpdateProtocol).Assembly.GetName().Version; } }
        public static string PublicKey
        {
            get
            {
                // If the resource is missing the stream is null, and the StreamReader constructor
                // throws ArgumentNullException.
                using (var stream = typeof(UpdateProtocol).Assembly.GetManifestResourceStream("WeComSever.update-public-key.xml"))
                using (var reader = new StreamReader(stream, Encoding.UTF8)) return reader.ReadToEnd();
            }
        }
        public static UpdateManifest Verify(string envelope, string publicKey)
        {
            if (envelope == null || envelope.Length > 131072) throw new InvalidDataException("更新清单大小异常");
            var wrapper = JsonConvert.DeserializeObject<Dictionary<string, string>>(envelope);
            // A missing "payload" or "signature" key throws KeyNotFoundException, not
            // InvalidDataException.
            var payloadBytes = System.Convert.FromBase64String(wrapper["payload"]);
            var signature = System.Convert.FromBase64String(wrapper["signature"]);
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false; rsa.FromXmlString(publicKey);
                if (!rsa.VerifyData(payloadBytes, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new InvalidDataException("更新签名校验失败");
            }
            // The decoder throws on invalid UTF-8 bytes, and nothing is parsed before the
            // signature has passed.
            var manifest = JsonConvert.DeserializeObject<UpdateManifest>(new UTF8Encoding(false, true).GetString(payloadBytes));
            Validate(manifest); return manifest;
        }
        public static void Validate(UpdateManifest manifest)
        {
            Version version; DateTimeOffset publishedAt;
            if (manifest == null || manifest.Schema != 1 || !Version.TryParse(manifest.Version, out version) || version.Revision < 0 || manifest.Version != version.ToString(4) ||
                !DateTimeOffset.TryParse(manifest.PublishedUtc, out publishedAt) || publishedAt > DateTimeOffset.UtcNow.AddHours(1) || manifest.Size < 1 || manifest.Size > MaxPackage || !IsHash(manifest.Sha256) || (manifest.Notes != null && manifest.Notes.Length > 4000))
                throw new InvalidDataException("更新清单字段无效");
            ValidateUrl(manifest.Url);
            // Names must be exactly the allowed ones, each appearing once. Contains compares
            // case-sensitively, so "ai客服.exe" fails. Each size must be 1..MaxExpanded, and the
            // sizes together must not exceed MaxExpanded.
            if (manifest.Files == null || manifest.Files.Length != AllowedFiles.Length || manifest.Files.Select(f => f.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != AllowedFiles.Length ||
                manifest.Files.Any(f => !AllowedFiles.Contains(f.Name) || !IsHash(f.Sha256) || f.Size < 1 || f.Size > MaxExpanded) || manifest.Files.Sum(f => f.Size) > MaxExpanded)
                throw new InvalidDataException("更新包文件列表无效");
        }
        public static Uri ValidateUrl(string url)
        {
            Uri uri;
            // Only an https URL on the one expected host and default port passes, with no user
            // info, query or fragment, under /releases/.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps || uri.Host != "update.cyritia.cn" || !uri.IsDefaultPort || uri.UserInfo.Length != 0 ||
                uri.Query.Length != 0 || uri.Fragment.Length != 0 || !uri.AbsolutePath.StartsWith("/releases/", StringComparison.Ordinal)) throw new InvalidDataException("更新下载地址无效");
            return uri;
        }
        /// <summary>
        /// Uppercase hex is rejected, which matches the lowercase output of HashFile.
        /// </summary>
        static bool IsHash(string value) { return value != null && value.Length == 64 && value.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')); }
        public static string HashFile(string path) { using (var stream = File.OpenRead(path)) using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
        public static void VerifyFile(string path, long size, string hash)
        {
            var info = new FileInfo(path);
            // The length is checked first, so a file of the wrong size is rejected without being
            // hashed.
            if (info.Length != size || HashFile(path) != hash) throw new InvalidDataException("下载文件校验失败");
        }
        public static void Extract(string archivePath, string destination, UpdateManifest manifest)
        {
            VerifyFile(archivePath, manifest.Size, manifest.Sha256);
            // A leftover folder from an earlier attempt causes an IOException rather than a merge
            // of old and new files.
            if (Directory.Exists(destination)) throw new IOException("解包目录已存在"); Directory.CreateDirectory(destination);
            using (var zip = ZipFile.OpenRead(archivePath))
            {
                if (zip.Entries.Count != manifest.Files.Length) throw new InvalidDataException("更新包包含额外文件");
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var entry in zip.Entries)
                {
                    // Entry names are matched exactly, so an entry inside a subfolder is rejected.
                    // The target path uses the manifest name, and the set rejects repeated
                    // entries.
                    var expected = manifest.Files.SingleOrDefault(f => f.Name == entry.FullName);
                    if (expected == null || !names.Add(entry.FullName) || entry.Length != expected.Size || entry.Length > MaxExpanded) throw new InvalidDataException("更新包路径或大小无效");
                    var target = Path.Combine(destination, expected.Name);
                    entry.ExtractToFile(target, false); VerifyFile(target, expected.Size, expected.Sha256);
                }
            }
            // Version equality compares all four parts, so the built file must carry exactly the
            // manifest's version.
            if (AssemblyName.GetAssemblyName(Path.Combine(destination, "AI客服.exe")).Version != new Version(manifest.Version)) throw new InvalidDataException("程序版本与更新清单不符");
        }
        /// <summary>
        /// The temp file sits beside the target, and Flush(true) forces it to disk before the swap.
        /// Readers then see either the old content or the new, never a partly written file.
        /// </summary>
        public static void WriteAtomic(string path, string value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { var bytes = Encoding.UTF8.GetBytes(value); stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }
        /// <summary>
        /// Only 32 hex digits with no hyphens are accepted, so the joined path always stays one
        /// level under Root.
        /// </summary>
        public static string StagePath(string id) { Guid guid; if (!Guid.TryParseExact(id, "N", out guid)) throw new InvalidDataException("更新任务编号无效"); return Path.Combine(Root, id); }
    }
}
