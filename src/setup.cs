/*
 * Installs or removes the program for the current user only, so everything is written under the
 * user's local app data folder and the HKCU registry hive. Main picks the mode: it installs when
 * the executable carries an embedded payload.zip, and uninstalls otherwise or when /uninstall is
 * given. Install unpacks the payload and then has Register build the right-click submenus for
 * photo, video and audio extensions from embedded lists. AddPackage then tries to register an MSIX
 * package for the newer menu, which needs its certificate trusted machine-wide. Uninstall undoes
 * the same keys and folder, and re-launches itself from the temp folder first if it is running
 * from inside the install folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Diagnostics;
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;

internal static class Setup
{
    const string Title = "Ranger Converter";
    const string Version = "1.3.0";
    const string Classes = @"Software\Classes";
    const string MenuKey = "RangerConverter.Menu";
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RangerConverter";
    const string ClsidPrefix = "{6B1E2A10-52C4-4F0B-9B7A-7E5C1D3A";
    const string PackageName = "RenveLor.RangerConverter";
    const string VideoMenuKey = "RangerConverter.VideoMenu";
    const string AudioMenuKey = "RangerConverter.AudioMenu";

    /// <summary>
    /// Cached language code, filled on the first call to Language(); every T() call after that
    /// reuses it without touching the registry.
    /// </summary>
    static string language;
    static string Language()
    {
        // The value is read from the registry only once. Anything other than "pt" or "ru", or a
        // missing key, leaves English.
        if (language != null) return language;
        language = "en";
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\RangerConverter"))
        {
            string val = k == null ? null : k.GetValue("Language") as string;
            if (val == "pt" || val == "ru") language = val;
        }
        return language;
    }
    static string T(string en, string pt, string ru)
    {
        string lang = Language();
        return lang == "pt" ? pt : lang == "ru" ? ru : en;
    }
    /// <summary>
    /// Builds the menu caption for a launcher mode. Fixed modes are matched first. An "x" prefix
    /// means audio extraction, so "xflac" becomes "Audio → FLAC". Otherwise the caption is "To"
    /// plus the format.
    /// </summary>
    static string Label(string mode)
    {
        if (mode == "crop") return T("Edit photo…", "Editar foto…", "Редактировать фото…");
        if (mode == "vedit") return T("Edit / cut video…", "Editar / cortar vídeo…", "Редактировать / вырезать…");
        if (mode == "settings") return T("Settings…", "Configurações…", "Настройки…");
        if (mode == "about") return T("About and updates…", "Sobre e atualizações…", "О программе и обновления…");
        if (mode == "vhevc") return T("To MP4 H.265 (smaller)", "Para MP4 H.265 (menor)", "В MP4 H.265 (меньше)");
        if (mode == "normalize") return T("Normalize audio…", "Normalizar áudio…", "Нормализовать звук…");
        if (mode[0] == 'x') return T("Audio → ", "Áudio → ", "Звук → ") + mode.Substring(1).ToUpperInvariant();
        // Video and audio modes carry a one-letter prefix that is dropped here, so "vmp4" and
        // "amp3" give "To MP4" and "To MP3". "normalize", "settings" and "about" are in these
        // arrays too, but they already returned above. Photo modes such as "jpg" are in neither
        // array and give "To JPG".
        if (Array.IndexOf(VideoModes, mode) >= 0 || Array.IndexOf(AudioModes, mode) >= 0) mode = mode.Substring(1);
        return T("To ", "Para ", "В ") + mode.ToUpperInvariant();
    }
    /// <summary>
    /// Photo submenu entries. Index 0 is the mode passed to the launcher and to Label. Index 2 is a
    /// four-digit suffix that completes a CLSID key name that Register and Uninstall delete.
    /// </summary>
    static readonly string[][] Items = new string[][]
    {
        new string[] { "jpg", "", "0001" },
        new string[] { "png", "", "0002" },
        new string[] { "webp", "", "0003" },
        new string[] { "avif", "", "0004" },
        new string[] { "tiff", "", "0005" },
        new string[] { "bmp", "", "0006" },
        new string[] { "gif", "", "0007" },
        new string[] { "ico", "", "0008" },
        new string[] { "pdf", "", "0009" },
        new string[] { "crop", "", "0010" },
        new string[] { "settings", "", "0011" },
        new string[] { "about", "", "0012" }
    };
    /// <summary>
    /// Video submenu order; "x" entries extract the audio track, and the array order becomes the
    /// menu order.
    /// </summary>
    static readonly string[] VideoModes = new string[] { "vmp4", "vhevc", "vwebm", "vmov", "vmkv", "vavi", "vgif", "xmp3", "xm4a", "xwav", "xflac", "xogg", "xopus", "vedit", "normalize", "settings" };
    static readonly string[] AudioModes = new string[] { "amp3", "am4a", "awav", "aflac", "aogg", "aopus", "normalize", "settings", "about" };
    /// <summary>
    /// Per-user install folder under local app data, so installing needs no administrator rights.
    /// </summary>
    static readonly string Target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\RangerConverter");

    [STAThread]
    static int Main(string[] args)
    {
        Application.EnableVisualStyles();
        bool silent = Has(args, "/silent");
        // A copy without the embedded payload, such as the extracted uninstall.exe, always runs as
        // the uninstaller.
        bool uninst = Has(args, "/uninstall") || Assembly.GetExecutingAssembly().GetManifestResourceInfo("payload.zip") == null;
        try
        {
            WaitForParent(args);
            if (uninst)
            {
                // A running executable cannot delete its own folder. So a temp copy is started
                // that waits for this process, and this one exits at once.
                if (RunningFromTarget()) { RestartFromTemp(silent); return 0; }
                if (!silent && !Ask(T("Remove Ranger Converter?\nYour photos are not affected.", "Remover o Ranger Converter?\nSuas fotos não são afetadas.", "Удалить Ranger Converter?\nВаши фото не затрагиваются."))) return 1;
                Uninstall();
                if (!silent) Info(T("Ranger Converter has been removed.", "Ranger Converter foi removido.", "Ranger Converter удалён."));
            }
            else
            {
                // /update skips the confirmation the same way /silent does.
                if (!silent && !Has(args, "/update") && !Ask(T("Install Ranger Converter " + Version + "?\n\nPhoto, video and audio conversion will appear in the file context menu. The program is free.\n\nFolder: ", "Instalar o Ranger Converter " + Version + "?\n\nA conversão de fotos, vídeos e áudio aparecerá no menu de contexto dos arquivos. O programa é gratuito.\n\nPasta: ", "Установить Ranger Converter " + Version + "?\n\nВ контекстном меню появится конвертация фото, видео и звука. Программа бесплатная.\n\nПапка: ") + Target)) return 1;
                Install();
                string note = AddPackage(silent);
                if (!silent) Info(T("Done.\n\nRight-click a file → Ranger Converter.\n\n", "Pronto.\n\nClique direito num arquivo → Ranger Converter.\n\n", "Готово.\n\nПравая кнопка по файлу → Ranger Converter.\n\n") + note);
            }
            // Exit codes: 0 means done or handed off to the temp copy, 1 means the user cancelled,
            // and 2 means an exception was caught below.
            return 0;
        }
        catch (Exception e)
        {
            if (!silent) MessageBox.Show(e.Message + T("\n\nClose the Ranger Converter windows and try again.", "\n\nFeche as janelas do Ranger Converter e tente de novo.", "\n\nЗакройте окна Ranger Converter и повторите."), Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 2;
        }
    }

    [DllImport("shell32.dll")] static extern void SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);

    /// <summary>
    /// Flags match case-insensitively and as whole arguments, so "/SILENT" counts but "/silentx"
    /// does not.
    /// </summary>
    static bool Has(string[] args, string flag) { return Array.Exists(args, delegate (string a) { return string.Equals(a, flag, StringComparison.OrdinalIgnoreCase); }); }

    /// <summary>
    /// Handles "/wait &lt;pid&gt;" by waiting up to 10 seconds for that process to exit.
    /// GetProcessById throws ArgumentException when the process is already gone, which is treated
    /// as done waiting.
    /// </summary>
    static void WaitForParent(string[] args)
    {
        int i = Array.IndexOf(args, "/wait");
        if (i < 0 || i + 1 >= args.Length) return;
        try { Process.GetProcessById(int.Parse(args[i + 1])).WaitForExit(10000); }
        catch (ArgumentException) { }
    }

    static bool Ask(string text) { return MessageBox.Show(text, Title, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK; }
    static void Info(string text) { MessageBox.Show(text, Title, MessageBoxButtons.OK, MessageBoxIcon.Information); }

    /// <summary>
    /// Reads an embedded list and keeps only trimmed lines that start with a dot, so blank lines
    /// and any other text are skipped.
    /// </summary>
    static List<string> Extensions(string resource = "extensions.txt")
    {
        List<string> result = new List<string>();
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
        using (StreamReader r = new StreamReader(s, Encoding.UTF8))
        { string line; while ((line = r.ReadLine()) != null) if (line.Trim().StartsWith(".")) result.Add(line.Trim()); }
        return result;
    }

    /// <summary>
    /// Pairs alternate value name and value. An empty name sets the key's default value, and int
    /// values are stored by RegistryKey.SetValue as DWORDs.
    /// </summary>
    static void SetKey(string path, params object[] pairs)
    {
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(path))
            for (int i = 0; i < pairs.Length; i += 2) k.SetValue((string)pairs[i], pairs[i + 1]);
    }

    /// <summary>
    /// Returns null when PowerShell exits with 0. Otherwise it returns the trimmed error output, or
    /// "code N" when that output is empty. Double quotes in the command are backslash-escaped so
    /// the whole command stays one -Command argument.
    /// </summary>
    static string RunPowerShell(string command)
    {
        ProcessStartInfo si = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" + command.Replace("\"", "\\\"") + "\"");
        si.UseShellExecute = false;
        si.CreateNoWindow = true;
        si.RedirectStandardError = true;
        si.RedirectStandardOutput = true;
        si.StandardErrorEncoding = Encoding.UTF8;
        using (Process p = Process.Start(si))
        {
            p.BeginOutputReadLine();
            string error = p.StandardError.ReadToEnd();
            p.WaitForExit();
            return p.ExitCode == 0 ? null : (error.Trim().Length > 0 ? error.Trim() : "code " + p.ExitCode);
        }
    }

    /// <summary>
    /// Makes a PowerShell single-quoted literal by doubling embedded quotes, so O'Neil becomes
    /// 'O''Neil'.
    /// </summary>
    static string Quote(string path) { return "'" + path.Replace("'", "''") + "'"; }
    static void RemovePackage() { RunPowerShell("Get-AppxPackage -Name " + PackageName + " | Remove-AppxPackage"); }

    /// <summary>
    /// Trust is checked only in the machine-wide TrustedPeople store, by thumbprint.
    /// </summary>
    static bool CertificateTrusted(X509Certificate2 certificate)
    {
        X509Store store = new X509Store(StoreName.TrustedPeople, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);
        try { return store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false).Count > 0; }
        finally { store.Close(); }
    }

    /// <summary>
    /// Returns the note shown after install. Every path that does not end in a successful
    /// Add-AppxPackage returns text that includes the fallback hint about "Show more options".
    /// </summary>
    static string AddPackage(bool silent)
    {
        string msix = Path.Combine(Target, "RangerConverter.msix");
        string certificate = Path.Combine(Target, "RangerConverter.cer");
        string fallback = T("In Windows 11 the item is also under “Show more options”.", "No Windows 11 o item também fica em “Mostrar mais opções”.", "В Windows 11 пункт также есть в «Показать дополнительные параметры».");
        if (!File.Exists(msix)) return fallback;

        X509Certificate2 cert = new X509Certificate2(certificate);
        // In silent mode no elevation prompt is shown, so an untrusted certificate just gives the
        // fallback.
        if (!CertificateTrusted(cert))
        {
            if (silent) return fallback;
            if (!Ask(T("To show Ranger Converter in the new Windows 11 menu, Windows must trust the program signature once. An administrator prompt will appear now.\n\nCancel — the program will work only through “Show more options”.", "Para o Ranger Converter aparecer no novo menu do Windows 11, o Windows precisa confiar na assinatura do programa uma vez. Agora aparecerá um pedido de administrador.\n\nCancelar — o programa funcionará só por “Mostrar mais opções”.", "Чтобы Ranger Converter появился в новом меню Windows 11, Windows должна один раз доверять подписи программы. Сейчас появится запрос разрешения администратора.\n\nОтмена — программа будет работать только через «Показать дополнительные параметры»."))) return fallback;
            ProcessStartInfo si = new ProcessStartInfo("certutil.exe", "-f -addstore TrustedPeople \"" + certificate + "\"");
            // The "runas" verb requires UseShellExecute and asks for elevation. If the user
            // declines, Process.Start throws Win32Exception, which is swallowed here.
            si.Verb = "runas"; si.UseShellExecute = true; si.WindowStyle = ProcessWindowStyle.Hidden;
            try { using (Process p = Process.Start(si)) p.WaitForExit(); }
            catch (Win32Exception) { }
            // Trust is checked again rather than relying on certutil's exit code, so a declined
            // prompt and a failed import are both reported the same way.
            if (!CertificateTrusted(cert)) return T("The new Windows 11 menu was not enabled (no administrator permission).\n", "O novo menu do Windows 11 não foi ativado (sem permissão de administrador).\n", "Новое меню Windows 11 не подключено (нет разрешения администратора).\n") + fallback;
        }

        // The package points at the already extracted install folder as its external location, so
        // this must run after Install().
        string error = RunPowerShell("Add-AppxPackage -Path " + Quote(msix) + " -ExternalLocation " + Quote(Target) + " -ForceApplicationShutdown -ForceUpdateFromAnyVersion");
        if (error != null) return T("Could not enable the new Windows 11 menu:\n", "Não foi possível ativar o novo menu do Windows 11:\n", "Новое меню Windows 11 подключить не удалось:\n") + error + "\n\n" + fallback;
        return T("The item is in the new Windows 11 menu and under “Show more options”.", "O item está no novo menu do Windows 11 e em “Mostrar mais opções”.", "Пункт есть и в новом меню Windows 11, и в «Показать дополнительные параметры».");
    }

    /// <summary>
    /// Clears out leftovers from earlier runs first; those that are still locked stay behind
    /// silently. Then it moves each DLL in the install folder to a uniquely named temp file, so a
    /// DLL still held by another process does not have to be deleted in place. Failed moves are
    /// ignored, and Directory.Delete may then throw, which Main reports.
    /// </summary>
    static void MoveLockedFilesAside()
    {
        string temp = Path.GetTempPath();
        foreach (string f in Directory.GetFiles(temp, "rc_old_*.dll")) { try { File.Delete(f); } catch (Exception) { } }
        if (!Directory.Exists(Target)) return;
        foreach (string f in Directory.GetFiles(Target, "*.dll"))
            try { File.Move(f, Path.Combine(temp, "rc_old_" + Guid.NewGuid().ToString("N") + ".dll")); } catch (Exception) { }
    }

    static void Install()
    {
        Cursor.Current = Cursors.WaitCursor;
        // The package is removed first because it refers to the install folder that is about to be
        // wiped.
        RemovePackage();
        MoveLockedFilesAside();
        if (Directory.Exists(Target)) Directory.Delete(Target, true);
        Directory.CreateDirectory(Target);
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
        using (ZipArchive z = new ZipArchive(s, ZipArchiveMode.Read))
            ZipFileExtensions.ExtractToDirectory(z, Target);
        Register();
    }

    static void Register()
    {
        string launcher = Path.Combine(Target, "launcher.exe");
        string icon = Path.Combine(Target, "icon.ico");
        string uninstaller = Path.Combine(Target, "uninstall.exe");

        // The submenu tree is rebuilt from scratch each time, so entries dropped from Items do not
        // linger.
        Registry.CurrentUser.DeleteSubKeyTree(Classes + "\\" + MenuKey, false);
        for (int i = 0; i < Items.Length; i++)
        {
            string name = Items[i][0];
            Registry.CurrentUser.DeleteSubKeyTree(Classes + "\\CLSID\\" + ClsidPrefix + Items[i][2] + "}", false);
            // A two-digit index prefix keeps key names in array order when they are sorted as
            // text. For example, index 0 gives "01jpg" and index 9 gives "10crop".
            string itemKey = Classes + "\\" + MenuKey + "\\shell\\" + (i + 1).ToString("00") + name;
            SetKey(itemKey, "MUIVerb", Label(name), "MultiSelectModel", "Player");
            // "crop" opens one file at a time, so it overrides the "Player" model written just
            // above.
            if (name == "crop") SetKey(itemKey, "MultiSelectModel", "Single", "CommandFlags", 32);
            if (name == "settings") SetKey(itemKey, "CommandFlags", 32);
            // The launcher gets the mode and the clicked file path, for example "…\launcher.exe"
            // png "C:\a.jpg".
            SetKey(itemKey + "\\command", "", "\"" + launcher + "\" " + name + " \"%1\"");
        }

        // Every listed extension gets the same verb key name. If an extension appears in several
        // lists, the later RegisterMediaMenu call overwrites its ExtendedSubCommandsKey.
        foreach (string ext in Extensions())
            SetKey(Classes + "\\SystemFileAssociations\\" + ext + "\\shell\\RangerConverter",
                "MUIVerb", Title, "Icon", icon, "MultiSelectModel", "Player", "ExtendedSubCommandsKey", MenuKey);

        RegisterMediaMenu(VideoMenuKey, VideoModes, "video-extensions.txt", launcher, icon);
        RegisterMediaMenu(AudioMenuKey, AudioModes, "audio-extensions.txt", launcher, icon);

        long size = 0;
        // The size is summed in bytes and stored in KB, so 5,242,880 bytes gives 5120.
        foreach (FileInfo f in new DirectoryInfo(Target).GetFiles("*", SearchOption.AllDirectories)) size += f.Length;
        SetKey(UninstallKey,
            "DisplayName", Title,
            "DisplayVersion", Version,
            "Publisher", "Ranger 3D",
            "DisplayIcon", icon,
            "InstallLocation", Target,
            "UninstallString", "\"" + uninstaller + "\"",
            "QuietUninstallString", "\"" + uninstaller + "\" /silent",
            "EstimatedSize", (int)(size / 1024),
            "NoModify", 1,
            "NoRepair", 1);
        // The shell is notified after all registry writes, so the updated menus are picked up.
        SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>
    /// Builds one cascading submenu from a mode list, then attaches it to each extension in the
    /// named resource. It works the same way as the photo part of Register, except "vedit" is
    /// single-file.
    /// </summary>
    static void RegisterMediaMenu(string menuKey, string[] modes, string resource, string launcher, string icon)
    {
        Registry.CurrentUser.DeleteSubKeyTree(Classes + "\\" + menuKey, false);
        for (int i = 0; i < modes.Length; i++)
        {
            string mode = modes[i];
            string itemKey = Classes + "\\" + menuKey + "\\shell\\" + (i + 1).ToString("00") + mode;
            SetKey(itemKey, "MUIVerb", Label(mode), "MultiSelectModel", mode == "vedit" ? "Single" : "Player");
            if (mode == "vedit" || mode == "settings") SetKey(itemKey, "CommandFlags", 32);
            SetKey(itemKey + "\\command", "", "\"" + launcher + "\" " + mode + " \"%1\"");
        }
        foreach (string ext in Extensions(resource))
            SetKey(Classes + "\\SystemFileAssociations\\" + ext + "\\shell\\RangerConverter",
                "MUIVerb", Title, "Icon", icon, "MultiSelectModel", "Player", "ExtendedSubCommandsKey", menuKey);
    }

    static void Uninstall()
    {
        RemovePackage();
        MoveLockedFilesAside();
        if (Directory.Exists(Target)) Directory.Delete(Target, true);
        // All three lists are gathered so each per-extension verb key written by Register is
        // deleted.
        List<string> all = Extensions();
        all.AddRange(Extensions("video-extensions.txt"));
        all.AddRange(Extensions("audio-extensions.txt"));
        Registry.CurrentUser.DeleteSubKeyTree(Classes + "\\" + VideoMenuKey, false);
        Registry.CurrentUser.DeleteSubKeyTree(Classes + "\\" + AudioMenuKey, false);
        foreach (string ext in all)
            Registry.CurrentUser.DeleteSubKeyTree(Classes + "\\SystemFileAssociations\\" + ext + "\\shell\\RangerConverter", false);
        Registry.CurrentUser.DeleteSubKeyTree(Classes + "\\" + MenuKey, false);
        foreach (string[] item in Items) Registry.CurrentUser.DeleteSubKeyTree(Classes + "\\CLSID\\" + ClsidPrefix + item[2] + "}", false);
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        // Also removes the settings key that holds the Language value.
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\RangerConverter", false);
        SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>
    /// The trailing backslash stops a sibling folder whose name merely starts with the install path
    /// from matching.
    /// </summary>
    static bool RunningFromTarget() { return Application.ExecutablePath.StartsWith(Target + "\\", StringComparison.OrdinalIgnoreCase); }

    static void RestartFromTemp(bool silent)
    {
        // The fixed temp name is overwritten on each run. The copy gets "/uninstall" explicitly
        // so that it uninstalls even when it carries the payload, and "/wait" with this process
        // id so it deletes the folder only after this process has exited.
        string temp = Path.Combine(Path.GetTempPath(), "rc_uninstall.exe");
        File.Copy(Application.ExecutablePath, temp, true);
        Process.Start(new ProcessStartInfo(temp, "/uninstall /wait " + Process.GetCurrentProcess().Id + (silent ? " /silent" : "")) { UseShellExecute = false, WorkingDirectory = Path.GetTempPath() });
    }
}
