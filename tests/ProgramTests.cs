/*
 * Tests call private static methods of the CopyTaxRateMaster Program type through reflection. They
 * check that an Uninstall registry entry's InstallLocation is found by GUID, and that the embedded
 * tax rate master is written into that folder. The main test creates a registry key and a temp
 * folder, runs the lookup and then the copy, and removes both in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace Hand.Fendevio.Hojin.CopyTaxRateMaster.Tests {
    public class ProgramTests {
        private static readonly Assembly program = Assembly.Load("CopyTaxRateMaster");

        /// <summary>
        /// Unwrapping TargetInvocationException lets Assert.Throws see the real exception, such as
        /// DirectoryNotFoundException.
        /// </summary>
        private static object Invoke(string name, params object[] args) {
            var method = program.GetType("Hand.Fendevio.Hojin.CopyTaxRateMaster.Program")
                .GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);

            try {
                return method.Invoke(null, args);
            }
            catch (TargetInvocationException ex) {
                throw ex.InnerException;
            }
        }

        [Fact]
        public void UpdatesTheMasterInTheRegisteredInstallFolder() {
            var guid = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
            // On 64-bit systems the key goes under WOW6432Node, the Uninstall view seen by 32-bit
            // processes.
            var keyName = (true == Environment.Is64BitOperatingSystem ? @"SOFTWARE\WOW6432Node" : @"SOFTWARE")
                + @"\Microsoft\Windows\CurrentVersion\Uninstall\" + guid;
            var dirPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dirPath);
            // 100000 characters of old content make the byte comparison fail if the copy leaves
            // any leftover tail.
            File.WriteAllText(Path.Combine(dirPath, "TaxRateMaster.xml"), new string('x', 100000));

            try {
                using (var key = Registry.LocalMachine.CreateSubKey(keyName)) {
                    key.SetValue("InstallLocation", dirPath);
                }

                Assert.Equal(dirPath, Invoke("GetRegistryInfoInstallLocation", guid));
                Invoke("CopyMaster", dirPath);

                var lines = new List<string>();
                using (var reader = new StreamReader(program.GetManifestResourceStream(
                    "Hand.Fendevio.Hojin.CopyTaxRateMaster.TaxRateMaster.xml"), Encoding.UTF8)) {
                    for (var line = reader.ReadLine(); null != line; line = reader.ReadLine()) {
                        lines.Add(line);
                    }
                }

                // Expected bytes are the UTF-8 preamble followed by the resource lines joined with
                // Environment.NewLine, with no trailing newline.
                var expected = new List<byte>(Encoding.UTF8.GetPreamble());
                expected.AddRange(Encoding.UTF8.GetBytes(string.Join(Environment.NewLine, lines)));
                Assert.Equal(expected.ToArray(), File.ReadAllBytes(Path.Combine(dirPath, "TaxRateMaster.xml")));
            }
            finally {
                // Passing false means a missing key does not throw during cleanup.
                Registry.LocalMachine.DeleteSubKeyTree(keyName, false);
                Directory.Delete(dirPath, true);
            }
        }

        [Fact]
        public void AGuidWithNoEntryHasNoInstallLocation() {
            // A fresh random GUID has no Uninstall entry, so the lookup yields null.
            Assert.Null(Invoke("GetRegistryInfoInstallLocation", "{" + Guid.NewGuid() + "}"));
        }

        [Fact]
        public void CopyingIntoAMissingFolderThrows() {
            // This random folder name is never created.
            var dirPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

            Assert.Throws<DirectoryNotFoundException>(() => Invoke("CopyMaster", dirPath));
        }
    }
}
