/*
 * Loads, saves, resets and exports the freelancer profile as indented JSON in the user's
 * application data folder. Every default comes from a JSON resource embedded in the assembly, read
 * through CreateDefaultProfile. When the profile file is missing, the default is written to disk.
 * When the file cannot be read or parsed, the default is returned but the bad file is left in
 * place. ExportDefaultProfileAsync writes any profile to a path the caller chooses.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;

namespace CodeurProjectWatcher.Core.Configuration;

public static class FreelanceProfileService
{
    /// <summary>
    /// PendingProjectStore and ProfileService build this same folder path, so all three stores
    /// write to one directory.
    /// </summary>
    private static readonly string ProfileDirectory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"GalsaVik","CodeurProjectWatcher");
    private static readonly string ProfilePath=Path.Combine(ProfileDirectory,"freelance-profile.json");

    /// <summary>
    /// Overwrites whatever profile is saved with the embedded default and returns that same
    /// instance.
    /// </summary>
    public static async Task<FreelanceProfile> ResetToDefaultAsync()
    {
        FreelanceProfile profile=CreateDefaultProfile();
        await SaveAsync(profile);
        return profile;
    }

    public static async Task<FreelanceProfile> LoadAsync()
    {
        // First run: the default is written to disk so that later loads read a real file.
        if(!File.Exists(ProfilePath))
        {
            FreelanceProfile defaultProfile=CreateDefaultProfile();
            await SaveAsync(defaultProfile);
            return defaultProfile;
        }

        // A JSON literal null also falls back to the default. The catch does not save, so the next
        // load tries the bad file again. The default itself can still throw if the resource is
        // missing.
        try { return JsonSerializer.Deserialize<FreelanceProfile>(await File.ReadAllTextAsync(ProfilePath)) ?? CreateDefaultProfile(); }
        catch { return CreateDefaultProfile(); }
    }

    public static async Task SaveAsync(FreelanceProfile profile)
    {
        // CreateDirectory does nothing if the folder already exists, so saving works on first run.
        Directory.CreateDirectory(ProfileDirectory);
        string json=JsonSerializer.Serialize(profile,new JsonSerializerOptions { WriteIndented=true });
        await File.WriteAllTextAsync(ProfilePath,json);
    }

    private static FreelanceProfile LoadEmbeddedDefaultProfile()
    {
        Assembly assembly=typeof(FreelanceProfileService).Assembly;
        // Resource names carry a namespace prefix, so the lookup matches on the file-name suffix,
        // ignores case, and takes the first match.
        string? resourceName=assembly.GetManifestResourceNames().FirstOrDefault(name=>name.EndsWith("freelance-profile.default.json",StringComparison.OrdinalIgnoreCase));
        if(string.IsNullOrWhiteSpace(resourceName))
            throw new InvalidOperationException("Le profil par défaut embarqué freelance-profile.default.json est introuvable.");

        using Stream stream=assembly.GetManifestResourceStream(resourceName)??throw new InvalidOperationException("Impossible d'ouvrir la ressource embarquée freelance-profile.default.json.");
        using var reader=new StreamReader(stream);
        return JsonSerializer.Deserialize<FreelanceProfile>(reader.ReadToEnd())??throw new InvalidOperationException("Le profil par défaut embarqué est invalide.");
    }

    public static async Task ExportDefaultProfileAsync(FreelanceProfile profile,string filePath)
    {
        // Rejects null, empty and whitespace-only paths before touching the file system.
        if(string.IsNullOrWhiteSpace(filePath))
            throw new ArgumentException("Le chemin du profil par défaut est vide.",nameof(filePath));

        // A bare file name gives an empty directory, so nothing is created and the file is written
        // relative to the current working directory.
        string? directory=Path.GetDirectoryName(filePath);
        if(!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        string json=JsonSerializer.Serialize(profile,new JsonSerializerOptions { WriteIndented=true });
        await File.WriteAllTextAsync(filePath,json);
    }

    /// <summary>
    /// Each call reads and deserializes the resource again and returns a fresh instance, so a
    /// caller can change it without affecting later defaults.
    /// </summary>
    private static FreelanceProfile CreateDefaultProfile()=>LoadEmbeddedDefaultProfile();
}
