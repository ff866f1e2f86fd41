using System;
using System.IO;
using Autodesk.Revit.UI;
using Serilog;
using ValneZa.Commands;

namespace ValneZa
{
    /// <summary>The add-in's start (named in ValneZa.addin): sets up the log file and loads the ribbon buttons.</summary>
    public class App : IExternalApplication
    {
        public Result OnStartup(UIControlledApplication application)
        {
            // With RollingInterval.Day, Serilog puts the date before the extension, which gives
            // one log file per day.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.File(Path.Combine(Hdl_FilesIO.LogFolder, "PHLiveSync_.log"), rollingInterval: RollingInterval.Day)
                .CreateLogger();
            Log.Information("PH Live Sync {Version} starting", Hdl_FilesIO.GetValneZaVersion().Version);

            var buttons = new IButtonData[]
            {
                new Btn_InitialProjectSetup(), new Btn_SettingsFile(), new Btn_PushToPHPP(), new Btn_PullFromPHPP(),
                new Btn_UndoLastPush(), new Btn_AddSubtractFace(), new Btn_DirectShadingAnalysis(),
                new Btn_DiffuseShadingAnalysis(), new Btn_PerezSplit(), new Btn_LinkFamilyObj(), new Btn_LinkHelp(),
                new Btn_LicenseDialog()
            };
            // Each button is loaded on its own, so one that fails is only logged and the rest
            // still load; startup reports Succeeded either way.
            foreach (var button in buttons)
            {
                try
                {
                    AbstractButton.LoadButton(application, button);
                }
                catch (Exception e)
                {
                    Log.Error(e, "Could not load the '{ButtonName}' button.", button.ButtonName);
                }
            }
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            // Flushes log events still buffered before Revit closes.
            Log.CloseAndFlush();
            return Result.Succeeded;
        }
    }
}
