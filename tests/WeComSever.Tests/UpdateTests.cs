/*
 * Tests the update pieces in a temporary folder unique to each test: signature checking, manifest
 * field rules, extraction checked against a manifest, atomic writes, size-limited copying, file
 * replacement with backup and rollback, and the installer's handling of a bad target. Helper
 * methods build complete manifests, so each test changes only the field it checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using WeComSever.Updates;
using Xunit;

namespace WeComSever.Tests
{
    public class UpdateTests : IDisposable
    {
        /// <summary>
        /// The two names that every accepted manifest must list: the program and its config.
        /// </summary>
        private const string Exe = "AI客服.exe", Config = "AI客服.exe.config";
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets its own folder, and
        /// Dispose deletes it recursively.
        /// </summary>
        private readonly string temp = Path.Combine(Path.GetTempPath(), "update-tests-" + Guid.NewGuid().ToString("N"));

        public UpdateTests() { Directory.CreateDirectory(temp); }

        public void Dispose() { Directory.Delete(temp, true); }

        private string Write(string name, string text)
        {
            var path = Path.Combine(temp, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Records a real file's size and SHA-256 so that Extract and ReplaceFiles can compare it
        /// with what they copy.
        /// </summary>
        private static UpdateFile Describe(string name, string path) { return new UpdateFile { Name = name, Size = new FileInfo(path).Length, Sha256 = UpdateProtocol.HashFile(path) }; }

        private static UpdateManifest Manifest(params UpdateFile[] files)
        {
            // PublishedUtc is one day in the past; the future-time case in
            // ValidateRefusesBadFields shows that times after now are rejected.
            return new UpdateManifest { Schema = 1, Version = "1.2.3.4", PublishedUtc = DateTimeOffset.UtcNow.AddDays(-1).ToString("O"), Url = "https://update.cyritia.cn/releases/1.2.3.4.zip", Sha256 = new string('a', 64), Size = 1000, Files = files };
        }

        /// <summary>
        /// Lists exactly the two expected names with lowercase 64-character hashes;
        /// ValidateRefusesBadFields treats this manifest as the accepted baseline.
        /// </summary>
        private static UpdateManifest ValidManifest() { return Manifest(new UpdateFile { Name = Exe, Size = 10, Sha256 = new string('b', 64) }, new UpdateFile { Name = Config, Size = 10, Sha256 = new string('c', 64) }); }

        /// <summary>
        /// Builds the signed envelope: JSON holding the base64 payload bytes and a base64 RSA
        /// signature over those same bytes, using SHA-256.
        /// </summary>
        private static string Sign(RSACryptoServiceProvider rsa, string payload)
        {
            var bytes = Encoding.UTF8.GetBytes(payload);
            return JsonConvert.SerializeObject(new Dictionary<string, string> { ["payload"] = Convert.ToBase64String(bytes), ["signature"] = Convert.ToBase64String(rsa.SignData(bytes, CryptoConfig.MapNameToOID("SHA256"))) });
        }

        [Fact]
        public void VerifyChecksSignature()
        {
            using (var key = new RSACryptoServiceProvider(2048))
            using (var other = new RSACryptoServiceProvider(2048))
            {
                string payload = JsonConvert.SerializeObject(ValidManifest());
                // Signed with key and checked with its public half, so Verify returns the parsed
                // manifest.
                Assert.Equal("1.2.3.4", UpdateProtocol.Verify(Sign(key, payload), key.ToXmlString(false)).Version);
                var changed = JsonConvert.DeserializeObject<Dictionary<string, string>>(Sign(key, payload));
                // The payload is changed after signing while the old signature is kept, so Verify
                // must throw.
                changed["payload"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload.Replace("1.2.3.4", "9.2.3.4")));
                Assert.Throws<InvalidDataException>(() => UpdateProtocol.Verify(JsonConvert.SerializeObject(changed), key.ToXmlString(false)));
                // A correct envelope checked against a different public key is rejected too.
                Assert.Throws<InvalidDataException>(() => UpdateProtocol.Verify(Sign(key, payload), other.ToXmlString(false)));
            }
            // Checks only that the built-in public key is XML the RSA provider can import.
            using (var release = new RSACryptoServiceProvider()) release.FromXmlString(UpdateProtocol.PublicKey);
        }

        [Fact]
        public void ValidateRefusesBadFields()
        {
            UpdateProtocol.Validate(ValidManifest());
            // Each action breaks one rule: schema 2, a three-part version, a future publish time,
            // a package over MaxPackage, an uppercase hash, notes of 4001 characters, a non-https
            // URL, a different host, an explicit port, a query string, one file instead of two, a
            // duplicate name, an unexpected name, and a file size of MaxExpanded.
            var breaks = new Action<UpdateManifest>[]
            {
                m => m.Schema = 2, m => m.Version = "1.2.3", m => m.PublishedUtc = DateTimeOffset.UtcNow.AddDays(1).ToString("O"),
                m => m.Size = UpdateProtocol.MaxPackage + 1, m => m.Sha256 = new string('A', 64), m => m.Notes = new string('x', 4001),
                m => m.Url = "http://update.cyritia.cn/releases/a.zip", m => m.Url = "https://example.com/releases/a.zip",
                m => m.Url = "https://update.cyritia.cn:8443/releases/a.zip", m => m.Url = "https://update.cyritia.cn/releases/a.zip?x=1",
                m => m.Files = m.Files.Take(1).ToArray(), m => m.Files[1].Name = Exe, m => m.Files[1].Name = "other.dll", m => m.Files[0].Size = UpdateProtocol.MaxExpanded,
            };
            foreach (var change in breaks)
            {
                // A fresh manifest each time means only one rule is broken per assertion.
                var manifest = ValidManifest();
                change(manifest);
                Assert.Throws<InvalidDataException>(() => UpdateProtocol.Validate(manifest));
            }
            // A stage id that starts with a parent-directory step is refused.
            Assert.Throws<InvalidDataException>(() => UpdateProtocol.StagePath("../" + new string('0', 29)));
        }

        [Fact]
        public void ExtractChecksPackageAgainstManifest()
        {
            // Uses the built program file next to the tests, so its assembly version can fill the
            // manifest Version.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Exe);
            string config = Write("src/" + Config, "<configuration/>");
            // Local function that writes a zip with the two required entries plus any extras, then
            // builds a manifest whose version, size and hash match that zip, so only changes made
            // afterwards can make Extract fail.
            UpdateManifest Package(string zip, params string[] extra)
            {
                using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                {
                    archive.CreateEntryFromFile(exe, Exe);
                    archive.CreateEntryFromFile(config, Config);
                    foreach (var name in extra) archive.CreateEntry(name);
                }
                var manifest = Manifest(Describe(Exe, exe), Describe(Config, config));
                // ToString(4) gives all four parts, the form that Validate accepts.
                manifest.Version = AssemblyName.GetAssemblyName(exe).Version.ToString(4);
                manifest.Size = new FileInfo(zip).Length;
                manifest.Sha256 = UpdateProtocol.HashFile(zip);
                return manifest;
            }
            var good = Package(Path.Combine(temp, "good.zip"));
            UpdateProtocol.Extract(Path.Combine(temp, "good.zip"), Path.Combine(temp, "good"), good);
            // The extracted program must be byte-identical to its source file.
            Assert.Equal(UpdateProtocol.HashFile(exe), UpdateProtocol.HashFile(Path.Combine(temp, "good", Exe)));

            var extra = Package(Path.Combine(temp, "extra.zip"), "readme.txt");
            // A zip entry that the manifest does not name makes Extract throw.
            Assert.Throws<InvalidDataException>(() => UpdateProtocol.Extract(Path.Combine(temp, "extra.zip"), Path.Combine(temp, "extra"), extra));
            var wrongHash = Package(Path.Combine(temp, "hash.zip"));
            // Files[1] is the config, and its recorded hash no longer matches its zip entry.
            wrongHash.Files[1].Sha256 = new string('0', 64);
            Assert.Throws<InvalidDataException>(() => UpdateProtocol.Extract(Path.Combine(temp, "hash.zip"), Path.Combine(temp, "hash"), wrongHash));
        }

        [Fact]
        public void WriteAtomicReplacesFile()
        {
            string path = Write("state/success", "old");
            UpdateProtocol.WriteAtomic(path, "新");
            Assert.Equal("新", File.ReadAllText(path));
            // A single remaining file shows that no temporary file is left beside the target after
            // the replacement.
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)));
        }

        [Fact]
        public async Task CopyLimitedStopsPastLimit()
        {
            var output = new MemoryStream();
            // Exactly the limit is copied; one byte more throws InvalidDataException.
            await DesktopUpdates.CopyLimited(new MemoryStream(new byte[100]), output, 100, CancellationToken.None);
            Assert.Equal(100, output.Length);
            await Assert.ThrowsAsync<InvalidDataException>(() => DesktopUpdates.CopyLimited(new MemoryStream(new byte[101]), new MemoryStream(), 100, CancellationToken.None));
        }

        [Fact]
        public void ReplaceFilesBacksUpAndRestores()
        {
            string target = Write("app/" + Exe, "旧程序");
            Write("app/" + Exe + ".config", "旧配置");
            var manifest = Manifest(Describe(Exe, Write("new/" + Exe, "新程序")), Describe(Config, Write("new/" + Config, "新配置")));
            // The arguments are the installed exe path, the folder of new files, the backup folder
            // and the manifest; the config is found as the exe path plus ".config".
            UpdateInstaller.ReplaceFiles(target, Path.Combine(temp, "new"), Path.Combine(temp, "backup"), manifest);
            Assert.Equal("新程序", File.ReadAllText(target));
            Assert.Equal("新配置", File.ReadAllText(target + ".config"));
            // The old config is copied into the backup folder under its manifest name.
            Assert.Equal("旧配置", File.ReadAllText(Path.Combine(temp, "backup", Config)));

            // the config had no backup, so the restore deletes it
            string lone = Write("lone/" + Exe, "旧程序");
            // The last argument is a hook called with a counter n; throwing when n is 2 makes
            // ReplaceFiles restore the old state and let the IOException escape.
            Assert.Throws<IOException>(() => UpdateInstaller.ReplaceFiles(lone, Path.Combine(temp, "new"), Path.Combine(temp, "lone-backup"), manifest, n => { if (n == 2) throw new IOException("失败"); }));
            Assert.Equal("旧程序", File.ReadAllText(lone));
            Assert.False(File.Exists(lone + ".config"));

            // a config the manifest does not list is still backed up, so the restore keeps it
            string kept = Write("kept/" + Exe, "旧程序");
            Write("kept/" + Config, "旧配置");
            // Here the manifest lists only the program, and the hook throws on its first call.
            Assert.Throws<IOException>(() => UpdateInstaller.ReplaceFiles(kept, Path.Combine(temp, "new"), Path.Combine(temp, "kept-backup"), Manifest(manifest.Files[0]), n => throw new IOException("失败")));
            Assert.Equal("旧配置", File.ReadAllText(kept + ".config"));
        }

        [Fact]
        public void RunFailsForTargetThatIsNotExe()
        {
            string id = Guid.NewGuid().ToString("N");
            string stage = UpdateProtocol.StagePath(id);
            // A ticket naming a .txt file is written into the stage folder for this id, where Run
            // looks for it.
            UpdateProtocol.WriteAtomic(Path.Combine(stage, "ticket.json"), JsonConvert.SerializeObject(new UpdateTicket { Target = Write("app/AI客服.txt", "x") }));
            try
            {
                // Run returns 1 and writes the failure reason into a "failed" file in the stage
                // folder.
                Assert.Equal(1, UpdateInstaller.Run(id));
                Assert.Equal("安装目标无效", File.ReadAllText(Path.Combine(stage, "failed")));
            }
            finally { Directory.Delete(stage, true); }
        }
    }
}
