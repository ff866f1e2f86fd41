using System;
using System.IO;
using System.Reflection;
using Serilog;

namespace ValneZa
{
    /// <summary>The files that ship with the add-in, its log folder, and the PHPP backups.</summary>
    public static class Hdl_FilesIO
    {
        private static string addinFolder => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        public static string ParameterDataFile => Path.Combine(addinFolder, "Resources", "PHLS_Parameter_Data.xlsx");
        public static string ThermalBridgeFamilyFile => Path.Combine(addinFolder, "Resources", "PHLS_Linear_Thermal_Bridge.json");
        public static string ThermalBridgeFamilyName => "PHLS Linear Thermal Bridge";
        public static string ScheduleTemplateFile => Path.Combine(addinFolder, "Resources", "PHLS_Schedule_Template.json");
        public static string LogFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PH Live Sync", "Logs");

        /// <summary>Copies the file to the same path + ".bak", which Undo Last Push restores.</summary>
        public static bool BackupFile(string filePath)
        {
            try
            {
                File.Copy(filePath, filePath + ".bak", true);
                return true;
            }
            catch (Exception e)
            {
                Log.Error(e, "Could not back up {FilePath}", filePath);
                return false;
            }
        }

        /// <summary>Puts the backup (path ending in ".bak") back in place of the file it was made from.</summary>
        public static bool RestoreBackup(string backupFilePath)
        {
            try
            {
                File.Copy(backupFilePath, backupFilePath.Substring(0, backupFilePath.Length - ".bak".Length), true);
                return true;
            }
            catch (Exception e)
            {
                Log.Error(e, "Could not restore {BackupFilePath}", backupFilePath);
                return false;
            }
        }

        public static (string Name, string Location, string Version) GetValneZaVersion()
        {
            var assembly = Assembly.GetExecutingAssembly();
            return (assembly.GetName().Name, assembly.Location, assembly.GetName().Version.ToString(3));
        }

        public static string GenerateTemporarySharedParamFile(string content)
        {
            string path = Path.Combine(Path.GetTempPath(), "PHLS_SharedParameters_" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(path, content);
            return path;
        }
    }
}
