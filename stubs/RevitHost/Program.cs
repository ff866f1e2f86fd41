// The host stands in for Revit running the add-in: it loads the add-in from its .addin manifest, opens a model file,
// runs commands, prints every dialog as text and answers it from the command line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.StandIn;
using Autodesk.Revit.UI;
using WinForms = System.Windows.Forms;

namespace RevitHost
{
    public static class Program
    {
        private const string Usage = "usage: mono RevitHost.exe MODEL.json [--answer A]... [--pick ID[:FACE]]... "
            + "[--select ID]... [--open PATH]... [--dump] COMMAND...";
        private static readonly Dictionary<WinForms.Form, int> defaultsTaken = new Dictionary<WinForms.Form, int>();
        private static WinForms.Form clicking;

        [STAThread]
        public static int Main(string[] args)
        {
            try
            {
                Run(args, Console.Out);
                return 0;
            }
            catch (ArgumentException e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(Usage);
                return 1;
            }
        }

        public static Document Run(string[] args, TextWriter output)
        {
            Interaction.Reset();
            Interaction.Output = output;
            defaultsTaken.Clear();
            clicking = null;
            string model = null;
            bool dump = false;
            var selection = new List<ElementId>();
            var commands = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if (a == "--dump") dump = true;
                else if (!a.StartsWith("--"))
                {
                    if (model == null) model = a;
                    else commands.Add(a);
                }
                else if (i + 1 == args.Length) throw new ArgumentException(a + " needs a value");
                else if (a == "--answer") Interaction.Answers.Enqueue(args[++i]);
                else if (a == "--pick") Interaction.Picks.Enqueue(args[++i]);
                else if (a == "--open") Interaction.OpenPaths.Enqueue(args[++i]);
                else if (a == "--select" && long.TryParse(args[++i], out long id)) selection.Add(new ElementId(id));
                else throw new ArgumentException("bad option or value: " + a);
            }
            if (model == null || !File.Exists(model))
                throw new ArgumentException(model == null ? "no model file given" : "no such model file: " + model);

            // The add-ins named by the manifests beside the host, and the commands asked for
            string dir = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            var addIns = new List<(Assembly Assembly, string ClassName)>();
            // Only entries with Type "Application" are read, so Command entries in a manifest are
            // ignored. Commands are found instead by scanning the loaded assemblies.
            foreach (string manifest in Directory.GetFiles(dir, "*.addin").OrderBy(f => f))
                foreach (XElement addIn in XDocument.Load(manifest).Root.Elements("AddIn").Where(e => (string)e.Attribute("Type") == "Application"))
                    addIns.Add((Assembly.LoadFrom(Path.Combine(dir, (string)addIn.Element("Assembly"))), (string)addIn.Element("FullClassName")));
            // Unlike Revit, which runs only the commands its manifests register, any concrete
            // IExternalCommand type in a loaded add-in assembly can be run. It is matched by its
            // full or short name, and the first match wins.
            var commandTypes = addIns.Select(a => a.Assembly).Distinct().SelectMany(loadableTypes)
                .Where(t => !t.IsAbstract && typeof(IExternalCommand).IsAssignableFrom(t)).ToList();
            var toRun = commands.Select(c => commandTypes.FirstOrDefault(t => t.FullName == c || t.Name == c)
                ?? throw new ArgumentException("no such command: " + c)).ToList();

            var timer = new WinForms.Timer { Interval = 200 };
            timer.Tick += (s, e) => answerModalForm(output);
            try { timer.Start(); }
            catch (Exception e)
            {
                GC.SuppressFinalize(timer);
                timer = null;
                output.WriteLine("(no display: WinForms dialogs can't be shown) " + e.GetBaseException().Message.Split('\n')[0]);
            }
            try
            {
                var ctrlApp = new UIControlledApplication();
                var apps = new List<IExternalApplication>();
                foreach (var (assembly, className) in addIns)
                    output.WriteLine(className + ".OnStartup: " + tryRun(() =>
                    {
                        var app = (IExternalApplication)Activator.CreateInstance(assembly.GetType(className, true));
                        Result started = app.OnStartup(ctrlApp);
                        apps.Add(app);
                        return started;
                    }));

                UIDocument uiDoc;
                try { uiDoc = new UIApplication(new Autodesk.Revit.ApplicationServices.Application()).OpenAndActivateDocument(model); }
                catch (Exception e) when (!(e is ArgumentException))
                { throw new ArgumentException("can't open " + model + ": " + e.Message, e); }
                output.WriteLine("Opened " + model);
                if (selection.Count > 0) uiDoc.Selection.SetElementIds(selection);

                // Only Application is filled in here; Revit also supplies the active View and
                // JournalData. Each command also gets an empty ElementSet. No
                // IExternalCommandAvailability class is consulted before a command runs.
                var data = new ExternalCommandData { Application = uiDoc.Application };
                foreach (Type type in toRun)
                {
                    string message = "";
                    string result = tryRun(() => ((IExternalCommand)Activator.CreateInstance(type)).Execute(data, ref message, new ElementSet()));
                    output.WriteLine(type.Name + ": " + result + (string.IsNullOrEmpty(message) ? "" : " - " + message));
                }

                if (dump) dumpParameters(uiDoc.Document, output);
                foreach (IExternalApplication app in apps)
                    output.WriteLine(app.GetType().FullName + ".OnShutdown: " + tryRun(() => app.OnShutdown(ctrlApp)));
                return uiDoc.Document;
            }
            finally
            {
                timer?.Dispose();
            }
        }

        private static IEnumerable<Type> loadableTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        /// <summary>
        /// Revit would report an unhandled exception from an add-in in a dialog. Here it becomes
        /// part of the printed result line instead, and the exception inside a
        /// TargetInvocationException is shown when there is one.
        /// </summary>
        private static string tryRun(Func<Result> action)
        {
            try { return action().ToString(); }
            catch (Exception e)
            {
                e = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                return "exception " + e.GetType().FullName + ": " + e.Message;
            }
        }

        // Each element with the parameters that have a value (those without one are only counted)
        private static void dumpParameters(Document doc, TextWriter output)
        {
            foreach (Element element in new FilteredElementCollector(doc).ToElements())
            {
                List<Parameter> parameters = element.Parameters.Cast<Parameter>().ToList();
                int unset = parameters.Count(p => !p.HasValue);
                output.WriteLine(element.Id + " " + (element.Category?.Name ?? element.GetType().Name) + " \"" + element.Name + "\""
                    + (unset > 0 ? " (" + unset + " unset)" : ""));
                foreach (string line in parameters.Where(p => p.HasValue)
                    .Select(p => "  " + p.Definition.Name + " = " + (p.StorageType == StorageType.String ? p.AsString() : p.AsValueString()))
                    .OrderBy(l => l, StringComparer.Ordinal))
                    output.WriteLine(line);
            }
        }

        // Ticks inside the modal loop of a form the add-in shows: prints the form, then answers it
        private static void answerModalForm(TextWriter output)
        {
            WinForms.Form form = WinForms.Application.OpenForms.Cast<WinForms.Form>().LastOrDefault(f => f.Modal && f.Visible);
            if (form == null || form == clicking) return;
            List<WinForms.Control> controls = controlsOf(form).ToList();
            output.WriteLine("[" + form.Text + "]");
            foreach (WinForms.Label label in controls.OfType<WinForms.Label>().Where(l => !string.IsNullOrWhiteSpace(l.Text)))
                foreach (string line in label.Text.Replace("\r\n", "\n").Split('\n'))
                    output.WriteLine("  " + line);
            List<WinForms.Button> buttons = controls.OfType<WinForms.Button>().ToList();
            output.WriteLine("  " + string.Join(" ", buttons.Select(b => "[" + b.Text.Replace("&", "") + "]")));

            // The next queued answer if it names a button (else it stays for the next dialog), as TaskDialog takes them
            string answer = Interaction.Answers.Count > 0 ? Interaction.Answers.Peek().Replace("&", "") : null;
            WinForms.IButtonControl button = answer == null ? null
                : buttons.FirstOrDefault(b => string.Equals(b.Text.Replace("&", ""), answer, StringComparison.OrdinalIgnoreCase));
            if (button != null) Interaction.Answers.Dequeue();
            else
            {
                // No fitting answer: the accept button, then (if the form stays open) the cancel button, then close it
                var fallbacks = new[] { form.AcceptButton, form.CancelButton }.Where(b => b != null).ToList();
                defaultsTaken.TryGetValue(form, out int taken);
                defaultsTaken[form] = taken + 1;
                button = taken < fallbacks.Count ? fallbacks[taken] : null;
            }
            output.WriteLine("  -> " + (button is WinForms.Control c ? c.Text.Replace("&", "") : "(closed)"));
            // Clicked after this tick returns: Mono's timer does not tick inside its own Tick, so a dialog the click opens would block
            clicking = form;
            form.BeginInvoke(new Action(() =>
            {
                clicking = null;
                if (button != null) button.PerformClick();
                else form.Close();
            }));
        }

        private static IEnumerable<WinForms.Control> controlsOf(WinForms.Control parent)
        {
            foreach (WinForms.Control c in parent.Controls.Cast<WinForms.Control>().OrderBy(c => c.Top).ThenBy(c => c.Left))
            {
                yield return c;
                foreach (WinForms.Control child in controlsOf(c)) yield return child;
            }
        }
    }
}
