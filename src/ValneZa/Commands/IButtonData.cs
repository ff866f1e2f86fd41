/*
 * Describes a ribbon button: the command class to load by assembly and class name, its labels, tab
 * and panel placement, images, tooltip and license flag.
 */
namespace ValneZa.Commands
{
    public interface IButtonData
    {
        AbstractButton.ToolTipData ToolTip { get; }
        string AssemblyName { get; }
        string ClassName { get; }
        string ButtonName { get; }
        string ButtonLabel { get; }
        string PanelLabel { get; }
        bool RequiresLicense { get; }
        string TabLabel { get; }
        System.Drawing.Bitmap ImageSmall { get; }
        System.Drawing.Bitmap ImageLarge { get; }
        /// <summary>
        /// The only settable member, so code running the command can record a cancellation.
        /// </summary>
        bool CommandCancelled { get; set; }
    }
}
