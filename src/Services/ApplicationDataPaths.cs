using System.IO;

namespace PhotoAny.Services;

/// <summary>
/// The program's data folder. Root is %LOCALAPPDATA%\PhotoAny, the same folder that
/// LanguageSettingsService and MaterialLibraryStore compute for themselves. Both paths are read
/// again on every access, so a changed environment is picked up without a restart.
/// </summary>
public static class ApplicationDataPaths
{
    private const string AppFolderName = "PhotoAny";
    private const string ConfigFolderName = "Config";

    /// <summary>
    /// Falls back to a Data folder beside the executable when the system reports no local
    /// application data folder, as MaterialLibraryStore does. The folder itself is not created
    /// here; the stores create what they write into.
    /// </summary>
    public static string Root
    {
        get
        {
            var appDataBase = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return string.IsNullOrWhiteSpace(appDataBase)
                ? Path.Combine(AppContext.BaseDirectory, "Data")
                : Path.Combine(appDataBase, AppFolderName);
        }
    }

    /// <summary>
    /// Root\Config, created on access because no caller creates it before writing. A failed
    /// create is logged and the path is still returned, so the caller's own write reports the
    /// failure where it is handled.
    /// </summary>
    public static string Config
    {
        get
        {
            var path = Path.Combine(Root, ConfigFolderName);
            try
            {
                Directory.CreateDirectory(path);
            }
            catch (Exception ex)
            {
                AppLogService.Error("创建配置目录失败。", ex);
            }

            return path;
        }
    }
}
