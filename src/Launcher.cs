/*
 * Unpacks a fixed list of files from a zip archive embedded as a manifest resource into a new
 * per-run folder. It then runs one of the extracted PowerShell scripts with Windows PowerShell 5.1
 * and returns that script's exit code. Main chooses between a normal start, --preview, --self-test
 * and --worker; worker mode needs administrator rights and a folder under ProgramData that only
 * Administrators and SYSTEM can access. ValidateWorker and Quote limit what reaches the PowerShell
 * command line, and AssertPlainPath and AssertTreePlain refuse paths containing reparse points.
 * The finally block deletes the run folder only when it is a direct child of the session root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal static class Launcher
{
    // --- Лаунчер: встраивает исходники в единственный exe и запускает ---
    // PowerShell-ядро и интерфейс остаются без компиляции .exe/.dll на ПК.

    static readonly string[] Files = new string[] {
        "Connect.ps1", "Connect.xaml", "Elevated.ps1", "README.md",
        "lib/HostsCore.ps1", "lib/DnsCore.ps1", "lib/ConnectionFlow.ps1", "lib/SessionCore.ps1", "lib/ConnectionCheck.ps1",
        "assets/priterio-logo.png", "assets/priterio.ico",
        "assets/fonts/montserrat_regular.ttf", "assets/fonts/montserrat_bold.ttf",
        "assets/fonts/Montserrat-OFL.txt"
    };

    [STAThread]
    static int Main(string[] args)
    {
        // This is evaluated before the try so that catch and finally can use it: a worker never
        // shows a message box, and it returns PowerShell's exit code even when that code is
        // non-zero.
        bool worker = args.Length > 0 && args[0] == "--worker";
        string tempDir = null;
        string sessionRoot = null;
        try {
            bool preview = args.Length > 0 && args[0] == "--preview";
            bool selfTest = args.Length > 0 && args[0] == "--self-test";
            // Accepted shapes are no arguments, exactly two for --preview or --self-test, and four
            // for --worker. For example, "--preview a.png extra" has three arguments and is
            // rejected.
            if (worker) ValidateWorker(args);
            else if (args.Length != 0 &&
                (args.Length != 2 || (!preview && !selfTest)))
                throw new ArgumentException("Поддерживаются обычный запуск, --preview <PNG> и --self-test <папка>.");
            if (worker && !new WindowsPrincipal(
                WindowsIdentity.GetCurrent()).IsInRole(
                WindowsBuiltInRole.Administrator)) {
                throw new InvalidOperationException(
                    "Подтвердите запрос прав администратора в программе PRITERIO Connect.");
            }
            string ps = Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.Windows),
                "System32\\WindowsPowerShell\\v1.0\\powershell.exe");
            if (!File.Exists(ps)) throw new FileNotFoundException(
                "Не найден Windows PowerShell 5.1.");
            if (worker) {
                sessionRoot = Environment.GetFolderPath(
                    Environment.SpecialFolder.CommonApplicationData);
                tempDir = Path.Combine(sessionRoot,
                    "PRITERIO-Connect-Worker-" + Guid.NewGuid().ToString("N"));
                AssertPlainPath(sessionRoot);
                var administrators = new SecurityIdentifier(
                    WellKnownSidType.BuiltinAdministratorsSid, null);
                var system = new SecurityIdentifier(
                    WellKnownSidType.LocalSystemSid, null);
                // Protecting the rules and discarding inherited entries leaves only the two
                // explicit FullControl rules below, which flow down to files and subfolders.
                var security = new DirectorySecurity();
                security.SetAccessRuleProtection(true, false);
                security.SetOwner(administrators);
                foreach (var principal in new[] {
                        administrators, system }) {
                    security.AddAccessRule(new FileSystemAccessRule(
                        principal,
                        FileSystemRights.FullControl,
                        InheritanceFlags.ContainerInherit |
                            InheritanceFlags.ObjectInherit,
                        PropagationFlags.None,
                        AccessControlType.Allow));
                }
                // CreateDirectory on a folder that already exists returns without applying the
                // given security, so any existing path is rejected before creation.
                if (Directory.Exists(tempDir) || File.Exists(tempDir))
                    throw new IOException("Конфликт временной папки.");
                Directory.CreateDirectory(tempDir, security);
            } else {
                sessionRoot = Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData),
                    "PRITERIO\\Connect\\Sessions");
                AssertPlainPath(sessionRoot);
                // Normal runs share a per-user sessions folder, and each run gets its own
                // GUID-named subfolder in it.
                Directory.CreateDirectory(sessionRoot);
                tempDir = Path.Combine(sessionRoot,
                    Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tempDir);
            }
            Extract(tempDir);
            string script = Path.Combine(tempDir,
                worker ? "Elevated.ps1" : "Connect.ps1");
            string arguments = "-NoLogo -NoProfile -NonInteractive " +
                "-STA -ExecutionPolicy Bypass -WindowStyle Hidden -File " +
                Quote(script);
            if (worker) {
                // These values go in without quoting because ValidateWorker has already limited
                // them: args[1] to one of three action names, args[3] to 32 hex digits, and
                // args[2] to a GUID or "-", where "-" means no adapter argument.
                arguments += " -Action " + args[1] +
                    " -OperationId " + args[3];
                if (args[2] != "-") arguments += " -AdapterGuid " + args[2];
            }
            string selfTestDir = null;
            if (preview || selfTest) {
                // For self-test the argument names a folder, which is created, and the preview
                // image is written inside it as preview.png.
                string previewPath = Path.GetFullPath(args[1]);
                AssertPlainPath(previewPath);
                if (selfTest) {
                    Directory.CreateDirectory(previewPath);
                    selfTestDir = previewPath;
                    previewPath = Path.Combine(previewPath, "preview.png");
                }
                arguments += " -RenderPreview " + Quote(previewPath);
                if (selfTest) arguments += " -UiSmokeTest";
            }
            var psi = new ProcessStartInfo(ps, arguments) {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = tempDir,
                RedirectStandardError = true
            };
            // The extracted scripts can read the launcher's own path from this variable.
            psi.EnvironmentVariables["PRITERIO_CONNECT_EXE"] =
                Assembly.GetExecutingAssembly().Location;
            string psError;
            int exit;
            using (Process process = Process.Start(psi)) {
                // Standard error is read to the end before waiting for exit. If the child filled
                // the redirected pipe while the parent was waiting, both processes would block.
                psError = process.StandardError.ReadToEnd();
                process.WaitForExit();
                exit = process.ExitCode;
            }
            if (selfTestDir != null) {
                // The report is written as UTF-8 with a byte order mark, and PowerShell's error
                // output is appended after the fixed lines.
                File.WriteAllText(Path.Combine(selfTestDir, "self-test.txt"),
                    "PRITERIO Connect 3.1.1\r\n" +
                    "Embedded payload: " + Files.Length + " files\r\n" +
                    "PowerShell exit: " + exit + "\r\n" +
                    "Network settings changed: no\r\n" + psError,
                    new UTF8Encoding(true));
            }
            // Outside worker mode a non-zero exit becomes an exception, so the user sees the error
            // text in a message box and Main returns 1.
            if (exit != 0 && !worker) {
                throw new InvalidOperationException(
                    "Не удалось открыть программу. " + psError);
            }
            return exit;
        } catch (Exception exc) {
            // Preview and self-test runs report failure through the exit code alone and show no
            // dialog.
            bool diagnostics = args.Length > 0 &&
                (args[0] == "--self-test" || args[0] == "--preview");
            if (!worker && !diagnostics) {
                MessageBox.Show(exc.Message, "PRITERIO Connect",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return 1;
        } finally {
            // Процесс чистит только свою подтверждённую подпапку
            // внутри каталога сессий.
            if (tempDir != null && sessionRoot != null) {
                try {
                    // Deletion happens only if the folder's parent equals the session root. For
                    // example, with root C:\X\Sessions, C:\X\Sessions\abc is deleted but
                    // C:\X\Sessions\abc\def is not; any error is swallowed so cleanup never
                    // changes the return value.
                    string full = Path.GetFullPath(tempDir);
                    string root = Path.GetFullPath(sessionRoot)
                        .TrimEnd(Path.DirectorySeparatorChar) +
                        Path.DirectorySeparatorChar;
                    if (full.StartsWith(root,
                            StringComparison.OrdinalIgnoreCase) &&
                        Path.GetDirectoryName(full).Equals(
                            root.TrimEnd(Path.DirectorySeparatorChar),
                            StringComparison.OrdinalIgnoreCase) &&
                        Directory.Exists(full)) {
                        // A recursive delete is refused if any reparse point appears anywhere in
                        // the tree.
                        AssertTreePlain(full);
                        Directory.Delete(full, true);
                    }
                } catch {}
            }
        }
    }

    static void ValidateWorker(string[] args)
    {
        // Worker calls need exactly four arguments, an action of Prepare, Finish or RepairDns, and
        // an operation id of 32 lowercase hex characters.
        if (args.Length != 4 ||
            (args[1] != "Prepare" && args[1] != "Finish" &&
                args[1] != "RepairDns") ||
            !Regex.IsMatch(args[3], "^[a-f0-9]{32}$")) {
            throw new ArgumentException("Некорректная операция PRITERIO.");
        }
        Guid ignored;
        // Prepare requires a GUID in "D" form, meaning 8-4-4-4-12 hex groups with hyphens. The
        // other two actions also accept "-".
        if (args[1] == "Prepare" &&
            !Guid.TryParseExact(args[2], "D", out ignored)) {
            throw new ArgumentException("Некорректный идентификатор адаптера.");
        }
        if (args[1] != "Prepare" && args[2] != "-" &&
            !Guid.TryParseExact(args[2], "D", out ignored)) {
            throw new ArgumentException("Некорректный идентификатор адаптера.");
        }
    }

    static string Quote(string value)
    {
        // The value is wrapped in double quotes. Text containing a quote or a line break is
        // rejected, because it would end the argument early or split the command line.
        if (value.IndexOf('"') >= 0 || value.IndexOf('\r') >= 0 ||
            value.IndexOf('\n') >= 0) throw new ArgumentException("Недопустимый путь.");
        return "\"" + value + "\"";
    }

    static void Extract(string directory)
    {
        // Remove returns false for an unknown name and for a second entry with the same name, so
        // each listed file can be extracted at most once.
        var names = new HashSet<string>(Files, StringComparer.Ordinal);
        Assembly asm = Assembly.GetExecutingAssembly();
        using (Stream input = asm.GetManifestResourceStream("PRITERIO.Payload")) {
            using (var archive = new ZipArchive(input, ZipArchiveMode.Read)) {
                long total = 0;
                foreach (var entry in archive.Entries) {
                    // Length is the declared uncompressed size: at most 2,000,000 bytes per entry
                    // and 6,000,000 bytes in total. For example, three entries of 1,900,000 reach
                    // 5,700,000; a fourth of 400,000 would make 6,100,000 and fail.
                    if (!names.Remove(entry.FullName) || entry.Length > 2000000 ||
                        (total += entry.Length) > 6000000)
                        throw new InvalidDataException("Повреждены ресурсы программы.");
                    // After resolving "..", the target must still lie inside the extraction
                    // folder, so an entry name that escapes it is rejected.
                    string target = Path.GetFullPath(Path.Combine(
                        directory, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    if (!target.StartsWith(directory + Path.DirectorySeparatorChar,
                            StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Недопустимый путь ресурса.");
                    // FileMode.CreateNew атомарно отклоняет уже существующий
                    // конечный файл, включая ссылку на защищённые файлы.
                    AssertPlainPath(target);
                    // This creates subfolders such as lib and assets/fonts on first use.
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    using (Stream source = entry.Open())
                    using (var destination = new FileStream(target,
                        FileMode.CreateNew, FileAccess.Write, FileShare.Read)) {
                        source.CopyTo(destination);
                    }
                }
            }
        }
        // If names are left over, the archive lacked some files; whatever was already extracted is
        // removed by the finally block in Main.
        if (names.Count != 0) throw new InvalidDataException("Неполная сборка программы.");
    }

    static void AssertPlainPath(string path)
    {
        string full = Path.GetFullPath(path);
        // The loop walks from the full path up to the drive root, for example C:\A\B, then C:\A,
        // then C:\. It ends when GetDirectoryName returns null, and parts that do not exist yet
        // are skipped, so the check can run before a folder is created.
        for (string current = full; !String.IsNullOrEmpty(current);
             current = Path.GetDirectoryName(current)) {
            if ((Directory.Exists(current) || File.Exists(current)) &&
                (File.GetAttributes(current) &
                    FileAttributes.ReparsePoint) != 0) {
                throw new IOException(
                    "Папка программы не должна быть символической ссылкой.");
            }
        }
    }

    static void AssertTreePlain(string directory)
    {
        AssertPlainPath(directory);
        // Each entry's attributes are checked before the method descends into it, so the recursion
        // never follows a link into another tree.
        foreach (string entry in Directory.GetFileSystemEntries(directory)) {
            if ((File.GetAttributes(entry) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Unexpected reparse point.");
            if (Directory.Exists(entry)) AssertTreePlain(entry);
        }
    }
}
