using System;
using System.Diagnostics;
using System.IO;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyteTro.Tests
{
    /// <summary>
    /// A working folder laid out as the controls see it under Mono (system folder ""): the shipped
    /// key lists and the SKF stand-in named with a leading backslash, and a fresh USB key token.
    /// </summary>
    public sealed class RunFolder : IDisposable
    {
        private static readonly string bin = AppDomain.CurrentDomain.BaseDirectory;
        private readonly string previous = Environment.CurrentDirectory;
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "sytetro-" + Guid.NewGuid().ToString("N"));
        public string Token { get { return Path.Combine(Dir, "token"); } }

        public RunFolder(bool keyLists = true, string pin = "111111", bool token = true)
        {
            Directory.CreateDirectory(Dir);
            if (keyLists)
            {
                File.Copy(Path.Combine(bin, "hrpdfca.json"), Path.Combine(Dir, "\\hrpdfca.json"));
                File.Copy(Path.Combine(bin, "csjconfig.json"), Path.Combine(Dir, "\\csjconfig.json"));
                File.Copy(Path.Combine(bin, "SKF_APP.dll"), Path.Combine(Dir, "\\SKF_APP.dll"));
            }
            if (token)
            {
                Process p = Process.Start(new ProcessStartInfo("bash", "\"" + Path.Combine(bin, "make-token.sh") + "\" \"" + Token + "\" \"" + pin + "\"") { UseShellExecute = false });
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
            Environment.SetEnvironmentVariable("SYTETRO_TOKEN", Token);
            Environment.CurrentDirectory = Dir;
        }

        public string At(string name)
        {
            return Path.Combine(Dir, name);
        }

        /// <summary>A key list file's text, for tests that change it.</summary>
        public void Replace(string keyList, string from, string to)
        {
            string path = Path.Combine(Dir, "\\" + keyList);
            File.WriteAllText(path, File.ReadAllText(path).Replace(from, to));
        }

        /// <summary>A PEM private key of the token (relative path in the token folder).</summary>
        public AsymmetricKeyParameter Key(string rel)
        {
            using (StreamReader reader = new StreamReader(Path.Combine(Token, rel)))
            {
                object pem = new PemReader(reader).ReadObject();
                return pem is AsymmetricCipherKeyPair ? ((AsymmetricCipherKeyPair)pem).Private : (AsymmetricKeyParameter)pem;
            }
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = previous;
            Environment.SetEnvironmentVariable("SYTETRO_TOKEN", null);
            Directory.Delete(Dir, true);
        }
    }
}
