namespace Encore;

using System.IO;
using System.Windows.Media;

/// <summary>
/// Fonts come from one place on the PC rather than being carried in the settings file, so a
/// font installed or removed elsewhere is there or not there without naming breaking. The
/// selected name is the only thing that is written down.
/// </summary>
public static class Fonts
{
    public const string Default = "Segoe UI Variable Text, Segoe UI";

    public static string Folder => System.IO.Path.Combine(Settings.Folder, "Fonts");

    /// <summary>Typefaces the user has supplied, one per family name found in the folder.</summary>
    public static List<string> Imported()
    {
        var found = new List<string>();
        try
        {
            if (!Directory.Exists(Folder))
            {
                return found;
            }

            // The trailing separator makes the URI name a folder, so every font file inside it is
            // enumerated rather than one file.
            foreach (var face in System.Windows.Media.Fonts.GetFontFamilies(new Uri(Folder + System.IO.Path.DirectorySeparatorChar)))
            {
                var name = face.FamilyNames.Values.FirstOrDefault() ?? "";
                // Several files can share one family name, as with separate bold and italic files,
                // and only the first is listed.
                if (name.Length > 0 && !found.Contains(name))
                {
                    found.Add(name);
                }
            }
        }
        catch (Exception caught)
        {
            Log.Write("fonts list", caught);
        }
        return found;
    }

    /// <summary>Everything Windows has installed system wide.</summary>
    public static List<string> Installed()
        => System.Windows.Media.Fonts.SystemFontFamilies.Select(f => f.Source).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().OrderBy(n => n).ToList();

    /// <summary>
    /// Resolve a stored font name to a usable family. An imported name resolves against this
    /// session's own folder, a system name resolves normally, and an empty name or anything that
    /// does not exist falls back to the platform default so a deleted font cannot lose UI text.
    /// </summary>
    public static FontFamily Resolve(string name)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return new FontFamily(Default);
            }

            // This scans the folder again on every call, so a font imported or deleted during the
            // session is picked up without a restart.
            if (Imported().Contains(name))
            {
                // The "./#" form names a family inside the folder the base URI points at, not a
                // file.
                return new FontFamily(new Uri(Folder + Path.DirectorySeparatorChar), "./#" + name);
            }

            // Appending the default gives WPF a fallback chain, so an uninstalled system name
            // still draws text in the default face.
            return new FontFamily(name + ", " + Default);
        }
        catch
        {
            return new FontFamily(Default);
        }
    }

    private static readonly string[] Kinds = [".ttf", ".otf", ".ttc"];

    /// <summary>
    /// Copy a font the user chose into the folder and record its file name in the settings. Returns
    /// the face names found, which may be empty when the file is not one Windows will take as a font.
    /// </summary>
    public static List<string> Import(string path, Settings settings, out string problem)
    {
        problem = "";
        try
        {
            var extension = System.IO.Path.GetExtension(path).ToLowerInvariant();
            if (!Kinds.Contains(extension))
            {
                problem = "Encore takes .ttf, .otf and .ttc files.";
                return [];
            }

            // Files over 40 MiB, that is 41,943,040 bytes, are refused before anything is copied.
            if (new FileInfo(path).Length > 40 * 1024 * 1024)
            {
                problem = "That file is too large to be a font.";
                return [];
            }

            // Taking the family list before the copy lets the difference show which faces this
            // file added.
            var before = Imported();
            Directory.CreateDirectory(Folder);
            var name = System.IO.Path.GetFileName(path);
            // A file with the same name is replaced, so importing it again updates rather than
            // duplicates it.
            File.Copy(path, System.IO.Path.Combine(Folder, name), overwrite: true);

            var added = Imported().Except(before).ToList();
            // The file is deleted when it yields no named family of its own (a URI with no trailing
            // separator names the one file); re-importing a family already present gives an empty
            // list but keeps the file.
            if (added.Count == 0 && !System.Windows.Media.Fonts.GetFontFamilies(new Uri(System.IO.Path.Combine(Folder, name)))
                    .Any(face => face.FamilyNames.Values.Any(n => n.Length > 0)))
            {
                File.Delete(System.IO.Path.Combine(Folder, name));
                problem = "Windows could not read that file as a font.";
                return [];
            }

            // The file name, not the family name, is recorded, and at most once.
            if (!settings.Type.Imported.Contains(name))
            {
                settings.Type.Imported.Add(name);
            }
            return added;
        }
        catch (Exception caught)
        {
            Log.Write("font import", caught);
            problem = "The font could not be copied.";
            return [];
        }
    }
}
