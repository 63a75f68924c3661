/*
 * Copies an XML tax-rate master embedded in this executable into an installed application's
 * folder. Main first insists on a local drive, then finds the folder from the 64-bit or 32-bit
 * uninstall registry entry, or else lets the user pick a folder that contains the expected
 * executable. CopyMaster then writes the resource into that folder, and any exception it raises
 * becomes an error box. A hidden topmost form owns every dialog.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Hand.Fendevio.Hojin.CopyTaxRateMaster {
    static class Program {
        [STAThread]
        static void Main() {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            const string productName = "法人税・地方税 令和７年度版";
            const string exeName = "Hojin37.exe";
            const string guid = "{43C3A187-E33D-4A49-8900-335B72EC852C}";
            // The form is never shown; it only serves as the topmost owner so message boxes and
            // the folder dialog open above other windows.
            using (Form form = new Form()) {
                form.TopMost = true;

                // The check runs first, so a run from a network location stops before the registry
                // is read or anything is written.
                if (false == IsRunLocally()) {
                    MessageBox.Show(form, "ローカルで実行してください。", "起動エラー",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                var dirPath = GetRegistryInfoInstallLocation(guid);

                // A null or empty InstallLocation, a missing key or a failed read all lead to the
                // manual choice, and declining it ends the program.
                if (string.IsNullOrEmpty(dirPath)) {
                    var result = MessageBox.Show(form,
                        string.Format("{0}のインストール情報が見つかりませんでした。\r\nインストール先フォルダを手動で指定しますか？\r\n※指定しない場合、プログラムは終了します。", productName), "情報なし",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

                    if (DialogResult.Yes != result) {
                        return;
                    }

                    dirPath = SelectInstallLocation(productName, exeName, form);

                    if (string.IsNullOrEmpty(dirPath)) {
                        return;
                    }
                }

                // Exceptions here include a missing resource, which makes StreamReader throw on a
                // null stream, and write or access failures; only their message is shown.
                try {
                    CopyMaster(dirPath);
                }
                catch (Exception ex) {
                    MessageBox.Show(form, ex.Message, "更新エラー",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                MessageBox.Show(form,
                    string.Format("{0}の税率マスタのファイルを更新しました。", productName), "完了",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// For example, a start path of \\server\share\app gives IsUnc true, while C:\tools gives
        /// drive "C" and its type is then checked.
        /// </summary>
        private static bool IsRunLocally() {
            var uri = new Uri(Application.StartupPath);

            if (true == uri.IsUnc) {
                return false;
            }

            var drive = new DriveInfo(Application.StartupPath[0].ToString());
            var driveType = drive.DriveType;

            // The comparison rejects Unknown (0) and NoRootDirectory (1) as well as network
            // drives; fixed, removable, CD-ROM and RAM drives pass.
            if (DriveType.NoRootDirectory >= driveType || DriveType.Network == driveType) {
                return false;
            }

            return true;
        }

        private static string GetRegistryInfoInstallLocation(string guid) {
            // On a 64-bit system the key is read under WOW6432Node, where 32-bit installers
            // register themselves.
            var keyName = true == Environment.Is64BitOperatingSystem
                ? @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\" + guid
                : @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + guid;

            var valueName = @"InstallLocation";

            try {
                using (var key = Registry.LocalMachine.OpenSubKey(keyName)) {
                    // A missing key gives null through ?.; a non-string value throws on the cast,
                    // and the catch below returns null for it.
                    return (string)key?.GetValue(valueName);
                }
            }
            catch {
                return null;
            }
        }

        private static string SelectInstallLocation(string productName, string exeName, Form owner) {
            using (var dialog = new FolderBrowserDialog()) {
                dialog.Description = "インストール先フォルダを選択してください。\r\n※キャンセルされた場合、プログラムは終了します。";
                dialog.RootFolder = Environment.SpecialFolder.MyComputer;
                dialog.SelectedPath =
                    Environment.GetFolderPath(true == Environment.Is64BitOperatingSystem
                        //C:\Program Files (x86)
                        ? Environment.SpecialFolder.ProgramFilesX86
                        //C:\Program Files
                        : Environment.SpecialFolder.ProgramFiles);
                dialog.ShowNewFolderButton = false;

                // The dialog repeats until the chosen folder holds the executable, and Cancel
                // returns null.
                while (true) {
                    if (dialog.ShowDialog(owner) != DialogResult.OK) {
                        return null;
                    }

                    if (File.Exists(Path.Combine(dialog.SelectedPath, exeName))) {
                        return dialog.SelectedPath;
                    }

                    MessageBox.Show(owner, productName + "のインストール先フォルダではありません。\r\n選択し直してください。", "選択不正",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        private static void CopyMaster(string dirPath) {
            using (var resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(
                "Hand.Fendevio.Hojin.CopyTaxRateMaster.TaxRateMaster.xml")) {
                using (var reader = new StreamReader(resourceStream, Encoding.UTF8)) {
                    using (var writestream =
                           new FileStream(Path.Combine(dirPath, "TaxRateMaster.xml"), FileMode.Create)) {
                        using (var writer = new StreamWriter(writestream, Encoding.UTF8)) {
                            // Each line is written with a newline except the final one, so a
                            // trailing newline in the resource is dropped. For example, "a\nb\n"
                            // reads "a" and writes "a\n", then reads "b", sees end of stream and
                            // writes "b". An empty resource gives just one newline.
                            var readline = reader.ReadLine();

                            for (;;) {
                                writer.WriteLine(readline);
                                readline = reader.ReadLine();

                                if (reader.EndOfStream) {
                                    writer.Write(readline);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
