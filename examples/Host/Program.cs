/*
 * Runs an Office add-in from the command line against the application named by the first argument,
 * and reports what the add-in does. Main loads the add-in through OfficeHost.Connect and prints
 * each ribbon it serves. It then hands every non-option argument to Run in command-line order,
 * prints the open documents and the DMS store listing, and unloads the add-in with Disconnect. Run
 * either acts on the host, queues a choice for a later dialog or message box, or falls back to a
 * one-string-argument method of OfficeHost found by name. The answer and reply actions only queue,
 * so they must come before the action that brings up the dialog they answer.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using pwintegrator.Interop;

namespace Host
{
    static class Program
    {
        /// <summary>
        /// Printed when the first argument is missing or not a key of OfficeHost.Applications; keep
        /// it in step with the cases of Run and with the public one-string methods of OfficeHost
        /// that the default case reaches.
        /// </summary>
        const string Usage = @"Host.exe <word|excel|powerpoint|visio|project|outlook> [--version=16.0] [action ...]
Loads the add-in into the stand-in application as Office does, prints the ribbon it serves, runs the
user's actions in order, prints where the documents are, and unloads the add-in. Actions:
  click:<id>          click a control of the add-in's ribbon, a command it repurposes (FileOpen, FileSave,
                      FileSaveAs, FileClose, FileNew) or an item of a menu opened before (MRUItem_0)
  show:<id>           what the ribbon shows for a control (label, enabled, visible, tips)
  answer:<choice>     the user's next choice in a DMS dialog: a document's place in the store
                      (folder/name.ext, '|ro' for read-only; folder/ for the proposed name), 'local', KEY=VALUE
  dialog:<path>       the user's next choice in the application's own Open or Save As dialog
  reply:<Yes|No|OK>   the user's answer to the next message box (without one: OK, or No)
  dde:<store path>    the DMS asks the add-in to open a document ('|ro' for read-only)
  command:<id>        the application's own command with this command bar id (3 Save, 748 Save As, 106 Close)
  edit:<text>         the user types text into the active document
  shortcut:<keys>     the user presses Ctrl+O, Ctrl+S, F12 or Ctrl+F4 (the keys the add-in's keyboard hook takes)
  wait[:<ms>]         the host idles so that the add-in's timers run (default 1000 ms)
The DMS store is the folder DMS_STORE (default: dms-store in the temp folder).";

        static int Main(string[] args)
        {
            // Exit codes: 2 for bad arguments, 1 when the add-in fails to load, 0 otherwise;
            // failed actions and a failed unload are only printed and leave the code at 0.
            if (args.Length == 0 || !OfficeHost.Applications.ContainsKey(args[0]))
            {
                Console.WriteLine(Usage);
                return 2;
            }
            // Only the first --version= argument counts; Substring(10) drops the ten characters of
            // "--version=", so "--version=16.0" gives "16.0", and without one version stays null
            // for OfficeHost to handle.
            string version = args.Skip(1).Where(a => a.StartsWith("--version=")).Select(a => a.Substring(10)).FirstOrDefault();
            var host = new OfficeHost(args[0], version);
            try
            {
                host.Connect();
            }
            catch (Exception e)
            {
                Console.WriteLine("The add-in was not loaded: " + e.Message);
                return 1;
            }
            Console.WriteLine("Ribbon served for " + args[0] + ":");
            foreach (var ribbon in host.Ribbons)
                Console.WriteLine(ribbon.Value);

            // Arguments starting with "--" are options and are skipped here; a failing action is
            // reported and the following ones still run.
            foreach (string action in args.Skip(1).Where(a => !a.StartsWith("--")))
            {
                try
                {
                    Run(host, action);
                }
                catch (Exception e)
                {
                    // Actions reached by reflection in Run's default case come wrapped in
                    // TargetInvocationException, so the inner exception's message is the one
                    // shown.
                    Console.WriteLine(action + " failed: " + (e is TargetInvocationException ? e.InnerException : e).Message);
                }
            }

            Console.WriteLine("Documents open in " + args[0] + ": " + string.Join(", ", host.Documents()));
            Console.WriteLine("DMS store " + PWIntegratorClass.StoreFolder + ":");
            foreach (string line in Store())
                Console.WriteLine("  " + line);
            // Unloading comes after the store listing so the listing shows check-out locks still
            // held while the add-in is loaded; an exception here is printed with its type name.
            try
            {
                host.Disconnect();
                Console.WriteLine("The add-in was unloaded.");
            }
            catch (Exception e)
            {
                Console.WriteLine("Unloading stopped: " + e.GetType().Name + ": " + e.Message);
            }
            return 0;
        }

        static void Run(OfficeHost host, string action)
        {
            // Splitting at the first colon only keeps colons in the argument, so
            // "dialog:C:\docs\a.docx" gives "dialog" and "C:\docs\a.docx"; with no colon the
            // argument is null, which wait reads as 1000 ms.
            string[] parts = action.Split(new[] { ':' }, 2);
            string argument = parts.Length > 1 ? parts[1] : null;
            switch (parts[0])
            {
                case "click":
                    object result = host.Click(argument);
                    Console.WriteLine("click " + argument + (result == null ? "" : " -> " + result));
                    break;
                case "show":
                    // Attributes for which host.Get returns null are skipped, and Substring(3)
                    // drops "get", so getLabel prints as "Label".
                    foreach (string attribute in new[] { "getLabel", "getEnabled", "getVisible", "getScreentip", "getSupertip" })
                    {
                        object value = host.Get(argument, attribute);
                        if (value != null)
                            Console.WriteLine(argument + " " + attribute.Substring(3) + ": " + value);
                    }
                    break;
                case "answer":
                    // Answers is a FIFO queue, so several answer actions are used by the next DMS
                    // dialogs in the order given.
                    host.Integrator.Answers.Enqueue(argument);
                    break;
                case "dialog":
                    host.DialogAnswer(argument);
                    break;
                case "reply":
                    // Parsing ignores case, so "yes" works; a name that is not a DialogResult
                    // throws ArgumentException and is reported as a failed action.
                    host.Replies.Enqueue((DialogResult)Enum.Parse(typeof(DialogResult), argument, true));
                    break;
                case "dde":
                    // "|ro" is three characters long, so "folder/a.docx|ro" yields the id of
                    // "folder/a.docx" with readOnly true; a missing argument throws here because
                    // argument is null.
                    bool readOnly = argument.EndsWith("|ro");
                    host.Integrator.RequestOpen(PWIntegratorClass.IdOf(readOnly ? argument.Substring(0, argument.Length - 3) : argument), readOnly);
                    break;
                case "command":
                    // A non-numeric id throws FormatException, and a missing one
                    // ArgumentNullException; both are reported as a failed action.
                    host.RunCommand(int.Parse(argument));
                    break;
                case "edit":
                    host.Edit(argument);
                    break;
                case "wait":
                    host.Pump(argument == null ? 1000 : int.Parse(argument));
                    break;
                default:
                    // Actions of one application only are methods of OfficeHost (examples/Host/<application>.cs).
                    MethodInfo method = typeof(OfficeHost).GetMethods().FirstOrDefault(m => string.Equals(m.Name, parts[0], StringComparison.OrdinalIgnoreCase)
                        && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(string));
                    if (method == null)
                        throw new ArgumentException("unknown action");
                    object answer = method.Invoke(host, new object[] { argument });
                    if (answer != null)
                        Console.WriteLine(action + " -> " + answer);
                    break;
            }
            // Every action that returns normally is followed by a 50 ms pump so the add-in can
            // react before the next action; an action that throws skips it.
            host.Pump(50);
        }

        /// <summary>The documents of the store, with their check-out state and content.</summary>
        static string[] Store()
        {
            string store = PWIntegratorClass.StoreFolder;
            if (!Directory.Exists(store))
                return new string[0];
            // Paths become relative by cutting the store folder and one separator, and use forward
            // slashes. Any path starting with "." is dropped, which removes the whole .work and
            // .locks trees and the .usage.log and .dmsoff files. A document counts as checked out
            // when a file of the same relative path exists under .locks. Content is read as text
            // with line breaks removed, so "a\r\nb" prints as "a b".
            return Directory.GetFiles(store, "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(store.Length + 1).Replace('\\', '/'))
                .Where(f => !f.StartsWith("."))
                .OrderBy(f => f)
                .Select(f => f + (File.Exists(Path.Combine(store, ".locks", f)) ? " (checked out)" : "") + ": "
                    + File.ReadAllText(Path.Combine(store, f)).Replace("\n", " ").Replace("\r", "").Trim())
                .ToArray();
        }
    }
}
