/*
 * Wraps Revit TaskDialog into the add-in's error, warning, success, question and information
 * popups, with optional Serilog logging. One static dictionary, keyed by a dialog's main text,
 * records each dialog the user ticked "Do not show again" on. ShowWarning, AskUser,
 * AskUser_Cancellable and InformUser check it first and skip the dialog on a hit, returning the
 * stored answer for questions. Entries live as long as the static class, so suppression lasts for
 * the rest of the session. ShowExecutionError and DeTruncateFilePath format command failures for
 * display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.UI;
using Serilog;

namespace ValneZa.AppFunctions;

public static class Hdl_Notifications
{
    /// <summary>
    /// The value is the remembered Yes/No answer as a boxed bool, or null for dialogs that have no
    /// answer. All four checking methods share this one key space, so identical text in two of them
    /// maps to the same entry.
    /// </summary>
    private static Dictionary<string, object> _notToShowAgain = new Dictionary<string, object>();

    /// <summary>
    /// Error dialogs are never suppressed. addlInfo, when non-empty, goes into the collapsible
    /// expanded section. Logging happens only if logError is set, and includes the exception when
    /// ex is given.
    /// </summary>
    public static void ShowError(string message, bool logError = false, string? addlInfo = null, Exception? ex = null)
    {
        var dialog = new TaskDialog("Error");
        dialog.MainIcon = TaskDialogIcon.TaskDialogIconError;
        dialog.MainInstruction = message;
        dialog.TitleAutoPrefix = false;

        if (!string.IsNullOrEmpty(addlInfo))
        {
            dialog.ExpandedContent = addlInfo;
        }

        dialog.Show();

        if (logError && ex != null)
        {
            Log.Error(ex, message);
        }
        else if (logError)
        {
            Log.Error(message);
        }
    }

    public static void ShowWarning(string message, bool logWarning = false)
    {
        // A suppressed warning returns here, so it is neither shown nor logged.
        if (_notToShowAgain.ContainsKey(message))
        {
            return;
        }

        var dialog = new TaskDialog("Warning");
        dialog.MainIcon = TaskDialogIcon.TaskDialogIconWarning;
        dialog.CommonButtons = TaskDialogCommonButtons.Ok;
        dialog.DefaultButton = TaskDialogResult.Ok;
        dialog.MainInstruction = message;
        dialog.VerificationText = "Do not show again.";
        dialog.TitleAutoPrefix = false;

        dialog.Show();

        if (dialog.WasVerificationChecked())
        {
            _notToShowAgain.Add(message, null);
        }

        if (logWarning)
        {
            Log.Warning(message);
        }
    }

    /// <summary>
    /// Warnings from all parameters are merged into a set, so text repeated across parameters is
    /// shown once: three parameters each warning "X" give one dialog. Nothing is logged.
    /// </summary>
    public static void ShowWarnings(List<PHParameter> parameters)
    {
        var allWarnings = new HashSet<string>();

        foreach (var paramWarnings in parameters.Select(p => p.Warnings))
        {
            foreach (var warning in paramWarnings)
            {
                allWarnings.Add(warning);
            }
        }

        foreach (var warning in allWarnings)
        {
            ShowWarning(warning, false);
        }
    }

    public static void ShowSuccess(string message)
    {
        var dialog = new TaskDialog("Success");
        dialog.MainIcon = TaskDialogIcon.TaskDialogIconInformation;
        dialog.MainInstruction = message;
        dialog.TitleAutoPrefix = false;

        dialog.Show();
    }

    /// <summary>
    /// Returns true only for Yes, and returns a stored answer without showing anything. With the
    /// box ticked, Yes is always remembered, but No only when askAgainIfAnswerIsNo is false.
    /// ShowHemisphereWarning passes true, so a ticked No there still asks again.
    /// </summary>
    public static bool AskUser(string question, string explanation, bool askAgainIfAnswerIsNo)
    {
        if (_notToShowAgain.ContainsKey(question))
        {
            return (bool)_notToShowAgain[question];
        }

        var dialog = new TaskDialog("Question");
        dialog.CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No;
        dialog.MainInstruction = question;
        dialog.MainContent = explanation;
        dialog.MainIcon = TaskDialogIcon.TaskDialogIconNone;
        dialog.VerificationText = "Do not show again.";
        dialog.TitleAutoPrefix = false;

        var result = dialog.Show();
        bool isYesResult = false;

        if (result == TaskDialogResult.Yes)
        {
            isYesResult = true;
        }

        if (dialog.WasVerificationChecked())
        {
            if (isYesResult || (!isYesResult && !askAgainIfAnswerIsNo))
            {
                _notToShowAgain.Add(question, isYesResult);
            }
        }

        return isYesResult;
    }

    /// <summary>
    /// Returns true for Yes, false for No and null for any other result. Only a ticked Yes or No is
    /// stored, so a cancelled question is always asked again.
    /// </summary>
    public static bool? AskUser_Cancellable(string question, string explanation)
    {
        if (_notToShowAgain.ContainsKey(question))
        {
            return (bool?)_notToShowAgain[question];
        }

        var dialog = new TaskDialog("Question");
        dialog.CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No | TaskDialogCommonButtons.Cancel;
        dialog.MainInstruction = question;
        dialog.MainContent = explanation;
        dialog.MainIcon = TaskDialogIcon.TaskDialogIconNone;
        dialog.VerificationText = "Do not show again.";
        dialog.TitleAutoPrefix = false;

        var result = dialog.Show();
        bool? isYesResult = null;

        if (result == TaskDialogResult.Yes)
        {
            isYesResult = true;
        }
        if (result == TaskDialogResult.No)
        {
            isYesResult = false;
        }

        if (dialog.WasVerificationChecked() && isYesResult != null)
        {
            _notToShowAgain.Add(question, isYesResult);
        }

        return isYesResult;
    }

    public static void InformUser(string instruction, string explanation)
    {
        if (_notToShowAgain.ContainsKey(instruction))
        {
            return;
        }

        var dialog = new TaskDialog("Instruction");
        dialog.CommonButtons = TaskDialogCommonButtons.Ok;
        dialog.MainInstruction = instruction;
        dialog.MainContent = explanation;
        dialog.MainIcon = TaskDialogIcon.TaskDialogIconNone;
        dialog.VerificationText = "Do not show again.";
        dialog.TitleAutoPrefix = false;

        dialog.Show();

        if (dialog.WasVerificationChecked())
        {
            _notToShowAgain.Add(instruction, null);
        }
    }

    public static bool ShowHemisphereWarning()
    {
        return AskUser(
            "This project is located in the Southern Hemisphere.",
            "The location of the project has been detected as being in the Southern Hemisphere, therefore all 'Deviation from North' values will be adjusted automatically for correct entry into the PHPP.\r\n\r\n" +
            "The formula applied is: 180° - Deviation from North.\r\n\r\n" +
            "Note: Any negative values that are calculated will be accepted by the PHPP\r\n\r\n" +
            "Do you want to proceed?",
            true);
    }

    // Consistent Button-Execution exception handling, used on more classes.
    public static void ShowExecutionError(string buttonName, Exception exception)
    {
        string errMessage = $"Failed to run '{buttonName}'";

        // Only an ApplicationException whose message is exactly "Cell in edit mode" gets the plain
        // instruction, and it is not logged. Every other exception is logged with the button name
        // and shown with the log folder path, wrapped by DeTruncateFilePath, in the expanded
        // section.
        if (exception is ApplicationException applicationException && applicationException.Message == "Cell in edit mode")
        {
            ShowError(
                $"A cell in the PHPP file is currently being edited.\r\nPlease finish your edit, then try again."
                , false);
        }
        else
        {
            Log.Error(exception, "Failed to run '{ButtonName}'", buttonName);

            ShowError(
            $"{errMessage}.\r\nPlease check the log file."
            , false, DeTruncateFilePath(Hdl_FilesIO.LogFolder));
        }
    }

    public static void ShowParameterMismatchError()
    {
        ShowError("There are PHPP parameters missing from this document.\r\n" +
            "Please press the ‘Initial Project Setup’ button to automatically create the required PHPP parameters within this project, then try again.", true);
    }

    /// <summary>
    /// Splits the path on backslashes and starts a new line whenever the current line plus the next
    /// segment would pass 80 characters, keeping each separator at the end of its segment. For
    /// "C:\Logs", sbLine becomes "C:\" and then "C:\Logs\", and the final trim returns "C:\Logs".
    /// </summary>
    public static string DeTruncateFilePath(string filePath)
    {
        var fileArray = filePath.Split('\\');
        var sb = "";
        var sbLine = "";
        foreach (string f in fileArray)
        {
            if (sbLine.Length + f.Length > 80)
            {
                sb = sb + sbLine + "\r\n";
                sbLine = f + @"\";
            }
            else
            {
                sbLine = sbLine + f + @"\";
            }
        }

        // Drops the separator appended after the last segment, and also any left by a path that
        // ends in a backslash.
        sb = sb + sbLine.TrimEnd('\\');
        return sb;
    }
}
