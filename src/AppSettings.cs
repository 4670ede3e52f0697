/*
 * Loads and saves the user's preview and hotkey preferences as indented JSON in the roaming
 * application-data folder. It also reads and writes the per-user Run registry value that starts
 * the program at sign-in. Load always returns an instance, falling back to defaults when the file
 * is missing or cannot be read, and Save writes every public property back to the same file.
 * Neither the file nor the registry path throws to callers; failures are only logged.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace TaskPreview;

/// <summary>
/// Everything that is remembered between runs, and nothing else.
/// Stored as JSON under %APPDATA%\TaskPreview\settings.json.
/// </summary>
internal sealed class AppSettings
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "TaskPreview";

    [JsonIgnore]
    public static string StoreDirectory { get; } = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TaskPreview");

    /// <summary>
    /// JsonIgnore keeps the location out of the file, so Load sets Path after deserializing.
    /// </summary>
    [JsonIgnore]
    public string Path { get; private set; } = string.Empty;

    /// <summary>
    /// Enum values are written by name rather than by number.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Both default to 255, fully opaque; they are separate so thumbnail opacity and whole-window
    /// alpha can be set independently.
    /// </summary>
    public byte Opacity { get; set; } = 255;        // DWM thumbnail opacity
    public byte WindowAlpha { get; set; } = 255;    // whole-window layered alpha

    public bool AlwaysOnTop { get; set; } = true;
    public bool ClientAreaOnly { get; set; } = false;
    public bool LockAspect { get; set; } = true;
    public bool ShowCaption { get; set; } = true;
    public bool KeepSourcePainting { get; set; } = false;
    public double InitialScale { get; set; } = 0.35;

    /// <summary>
    /// System-wide keys. On by default; the tray and the control plane work either way.
    /// </summary>
    public bool GlobalHotkeys { get; set; } = true;

    /// <summary>
    /// Keeps each preview a layered host window so it can be made click-through
    /// and given a whole-window alpha.
    /// </summary>
    public bool LayeredForPassthrough { get; set; } = true;

    public static AppSettings Load()
    {
        try
        {
            Directory.CreateDirectory(StoreDirectory);
            if (File.Exists(StorePath))
            {
                // A file that parses to null falls through to defaults, and so does any read or
                // parse exception. Properties missing from the file keep their initializer values.
                var loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(StorePath), Options);
                if (loaded is not null) { loaded.Path = StorePath; return loaded; }
            }
        }
        catch (Exception ex)
        {
            Log.Error("settings load failed: " + ex.Message);
        }
        // Defaults still get Path, so a later Save creates the file.
        return new AppSettings { Path = StorePath };
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(StoreDirectory);
            // The whole object is rewritten each time, with no merge against what is on disk.
            File.WriteAllText(StorePath, JsonSerializer.Serialize(this, Options));
        }
        catch (Exception ex)
        {
            Log.Error("settings save failed: " + ex.Message);
        }
    }

    public static string StorePath => System.IO.Path.Combine(StoreDirectory, "settings.json");

    // ------------------------------------------------------------ autostart
    //
    // Per-user only. A machine-wide HKLM run entry would pin TaskPreview into every
    // account and is both harder to undo and needs elevation to remove.

    public static bool StartWithWindows
    {
        get
        {
            try
            {
                using var k = Registry.CurrentUser.OpenSubKey(RunKey);
                var value = k?.GetValue(RunValueName) as string;
                // Any non-blank string counts as enabled. A missing key, a missing value, a
                // non-string value or any registry error reads as off.
                return value is not null && !string.IsNullOrWhiteSpace(value);
            }
            catch { return false; }
        }
        set
        {
            try
            {
                // OpenSubKey returns null when the Run key is absent, so the key is created.
                using var k = Registry.CurrentUser.OpenSubKey(RunKey, writable: true)
                              ?? Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
                if (value)
                {
                    var exe = Environment.ProcessPath ?? Application.ExecutablePath;
                    // The path is quoted so that a path containing spaces runs as one command.
                    k.SetValue(RunValueName, $"\"{exe}\"");
                }
                else
                {
                    // Removing a value that is already absent is not treated as an error.
                    k.DeleteValue(RunValueName, throwOnMissingValue: false);
                }
            }
            catch (Exception ex)
            {
                Log.Error("autostart toggle failed: " + ex.Message);
            }
        }
    }
}
