using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace Encore;

/// <summary>
/// Copies Encore somewhere permanent, registers it so it appears in the Start menu and in
/// Settings › Apps, and can take it off again. All of it is per-user: no administrator rights,
/// nothing written to Program Files, and the uninstall entry disappears with the app.
/// </summary>
public static class Installer
{
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Encore";
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static string Folder => Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Programs", "Encore");
    public static string InstalledExe => Path.Combine(Folder, "Encore.exe");
    static string Shortcut => Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.Programs), "Encore.lnk");

    public static bool IsInstalledCopy =>
        Environment.ProcessPath is { } path
        && string.Equals(Path.GetFullPath(path), Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase);

    /// <summary>Return true when the process should exit because it has re-launched the installed copy.</summary>
    public static bool OfferInstall()
    {
        // Only a real .exe launched from somewhere other than the install folder is offered an
        // install; the installed copy and a dll-hosted run (the process is dotnet.exe) skip straight
        // to normal startup.
        if (IsInstalledCopy || Environment.ProcessPath is not { } path || !path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            || Path.GetFileName(path).Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase)) return false;

        var already = File.Exists(InstalledExe);
        var ask = MessageBox.Show(
            already
                ? $"Encore is already installed on this PC. Replace it with this copy (version {AppController.Version})?\n\nYour settings, widgets and notes stay as they are."
                : $"Install Encore for {Environment.UserName}?\n\nEncore is copied to your user folder and added to the Start menu. No administrator rights are needed, and you can remove it in Settings › Apps.\n\nChoose No to run it once without installing.",
            already ? "Update Encore" : "Install Encore", MessageBoxButton.YesNo, MessageBoxImage.Information);
        if (ask != MessageBoxResult.Yes) return false;

        try
        {
            // Other running copies are killed first, since the copy below overwrites Encore.exe
            // and would fail while the old process holds the file open.
            StopOthers();
            Directory.CreateDirectory(Folder);
            File.Copy(path, InstalledExe, overwrite: true);
            Register();
            // Returning true tells the caller to exit, leaving the freshly started installed copy
            // as the only instance.
            Process.Start(new ProcessStartInfo(InstalledExe) { UseShellExecute = false, WorkingDirectory = Folder });
            return true;
        }
        catch (Exception ex)
        {
            Log.Write("install", ex);
            MessageBox.Show($"Encore could not be installed: {ex.Message}\n\nIt will run from where it is instead.",
                "Encore", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>Shortcut plus the uninstall entry. Cheap enough to run on every launch, and it self-heals a moved app.</summary>
    public static void Register()
    {
        try
        {
            // The Start-menu shortcut is best effort: a missing WScript.Shell or a COM failure is
            // logged, and registration still goes on to the uninstall key.
            var type = Type.GetTypeFromProgID("WScript.Shell");
            if (type != null)
            {
                // Late binding avoids adding a COM type-library reference for one shortcut.
                dynamic shell = Activator.CreateInstance(type)!;
                dynamic link = shell.CreateShortcut(Shortcut);
                link.TargetPath = InstalledExe;
                link.WorkingDirectory = Folder;
                link.IconLocation = InstalledExe + ",0";
                link.Description = "Encore";
                link.Save();
            }
        }
        catch (Exception ex) { Log.Write("shortcut", ex); }

        // CreateSubKey opens the key if it exists, so repeated calls just rewrite the same values.
        using var uninstall = Registry.CurrentUser.CreateSubKey(UninstallKey)!;
        uninstall.SetValue("DisplayName", "Encore");
        uninstall.SetValue("DisplayVersion", AppController.Version);
        uninstall.SetValue("Publisher", "Encore");
        uninstall.SetValue("DisplayIcon", InstalledExe + ",0");
        uninstall.SetValue("InstallLocation", Folder);
        uninstall.SetValue("UninstallString", $"\"{InstalledExe}\" --uninstall");
        uninstall.SetValue("URLInfoAbout", "https://widgets-app.example");
        uninstall.SetValue("NoModify", 1, RegistryValueKind.DWord);
        uninstall.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        // EstimatedSize is in kilobytes, floored at 1 so a tiny file still shows a size; a
        // 3,500,000-byte exe gives 3417.
        uninstall.SetValue("EstimatedSize", (int)Math.Max(1, new FileInfo(InstalledExe).Length / 1024), RegistryValueKind.DWord);

        // If the user turned "Open at sign-in" on before installing, move that Run entry over.
        using var run = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        // The Run value is rewritten only when one already exists, so registering never turns on
        // start at sign-in by itself.
        if (run?.GetValue("Encore") is not null) run.SetValue("Encore", $"\"{InstalledExe}\"");
    }

    public static void Uninstall()
    {
        if (MessageBox.Show("Remove Encore from this PC?", "Uninstall Encore",
                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;

        // The flag is true when the user chose Yes to delete data; No is the default button, and
        // with no settings folder the question is skipped.
        var deleteData = Directory.Exists(Settings.Folder) && MessageBox.Show(
            "Also delete your Encore settings, widgets, notes and reminders?\n\nChoose No to keep them, for example if you plan to install Encore again.\n\n" + Settings.Folder,
            "Uninstall Encore", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes;

        // Other copies are stopped before their registry entries and files go, so none keeps
        // running or rewrites them.
        StopOthers();

        // Each removal step catches and logs on its own, so one failure does not stop the rest.
        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            run?.DeleteValue("Encore", throwOnMissingValue: false);
        }
        catch (Exception ex) { Log.Write("uninstall run", ex); }

        try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false); }
        catch (Exception ex) { Log.Write("uninstall key", ex); }

        try { if (File.Exists(Shortcut)) File.Delete(Shortcut); }
        catch (Exception ex) { Log.Write("uninstall shortcut", ex); }

        if (deleteData)
        {
            try { Directory.Delete(Settings.Folder, recursive: true); }
            catch (Exception ex) { Log.Write("uninstall data", ex); }
        }

        // The running exe is in the folder, so a detached process removes it a moment after we exit.
        if (Directory.Exists(Folder))
        {
            try
            {
                // The ping gives roughly two seconds for this process to exit and release
                // Encore.exe before rmdir runs.
                Process.Start(new ProcessStartInfo("cmd.exe", $"/c ping -n 3 127.0.0.1 >nul & rmdir /s /q \"{Folder}\"")
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                });
            }
            catch (Exception ex) { Log.Write("uninstall folder", ex); }
        }

        MessageBox.Show(deleteData ? "Encore has been removed, with your settings."
            : $"Encore has been removed. Your settings are kept in {Settings.Folder}.", "Encore",
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    static void StopOthers()
    {
        var me = Environment.ProcessId;
        // The current process is excluded by id, so the installer or uninstaller never kills
        // itself.
        foreach (var p in Process.GetProcessesByName("Encore").Where(p => p.Id != me))
        {
            // Waiting up to four seconds lets the killed process release its files before they are
            // copied over or deleted.
            try { p.Kill(); p.WaitForExit(4000); }
            catch (Exception ex) { Log.Write("stop other", ex); }
            finally { p.Dispose(); }
        }
    }
}
