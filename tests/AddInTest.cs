using System;
using System.IO;
using Host;
using Microsoft.Win32;
using pwintegrator.Interop;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PWOfficeAddIn.Tests
{
    /// <summary>Each test gets its own DMS store and an empty recent list.</summary>
    public abstract class AddInTest : IDisposable
    {
        protected readonly string Store = Path.Combine(Path.GetTempPath(), "dms-test-" + Guid.NewGuid().ToString("N"));

        /// <summary>The tests keep their recent lists in a registry of their own (Mono's file registry).</summary>
        static AddInTest()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "dms-test-registry-" + System.Diagnostics.Process.GetCurrentProcess().Id));
        }

        protected AddInTest()
        {
            Environment.SetEnvironmentVariable("DMS_STORE", Store);
            Environment.SetEnvironmentVariable("DMS_GENERAL_OFF", null);
            Environment.SetEnvironmentVariable("DMS_CULTURE", null);
            // Every recent list is emptied; its key stays, as Mono writes a changed key back to disk a few
            // seconds later, which races a removal of the keys.
            using (RegistryKey lists = Registry.CurrentUser.CreateSubKey(PWOfficeAddInImpl.ProjectWiseMRUList.REG_NAME_ROOT))
                foreach (string name in lists.GetSubKeyNames())
                    using (RegistryKey list = lists.OpenSubKey(name, true))
                        foreach (string value in list.GetValueNames())
                            list.DeleteValue(value);
            Directory.CreateDirectory(Store);
        }

        /// <summary>Office loads the add-in into the stand-in application.</summary>
        protected static OfficeHost Load(string application, string version = null)
        {
            var host = new OfficeHost(application, version);
            host.Connect();
            return host;
        }

        /// <summary>Puts a document into the store and returns its place there.</summary>
        protected string AddDocument(string relative, string content)
        {
            string path = Path.Combine(Store, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return relative;
        }

        /// <summary>Lets the add-in's timers run until the condition holds or the time is up.</summary>
        protected static bool Until(OfficeHost host, Func<bool> condition, int milliseconds = 5000)
        {
            for (DateTime end = DateTime.Now.AddMilliseconds(milliseconds); !condition(); host.Pump(50))
                if (DateTime.Now > end)
                    return false;
            return true;
        }

        /// <summary>Runs the action with the user's setting that skips Office's Save As place (so that Save of a new
        /// or read-only document is the add-in's Save As); the setting is put back afterwards.</summary>
        protected static void WithoutBackstage(Action action)
        {
            using (RegistryKey general = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Office\16.0\Common\General"))
            {
                object before = general.GetValue("SkipOpenAndSaveAsPlace");
                general.SetValue("SkipOpenAndSaveAsPlace", 1);
                try { action(); }
                finally
                {
                    if (before == null)
                        general.DeleteValue("SkipOpenAndSaveAsPlace", false);
                    else
                        general.SetValue("SkipOpenAndSaveAsPlace", before);
                }
            }
        }

        /// <summary>Runs Host.exe as users run it, in a process of its own (an unload in this process would break the
        /// later loads); the store is this test's. Returns what it printed.</summary>
        protected static string RunHost(string arguments, params string[] settings)
        {
            var start = new System.Diagnostics.ProcessStartInfo("mono", "\"" + typeof(OfficeHost).Assembly.Location + "\" " + arguments)
                { UseShellExecute = false, RedirectStandardOutput = true };
            foreach (string setting in settings)
                start.EnvironmentVariables[setting.Split('=')[0]] = setting.Substring(setting.IndexOf('=') + 1);
            using (var host = System.Diagnostics.Process.Start(start))
            {
                string output = host.StandardOutput.ReadToEnd();
                host.WaitForExit();
                return output;
            }
        }

        /// <summary>A fresh load with a stored document open (Ctrl+O opens it) and the text typed gets a shortcut. Under
        /// Mono a keyboard hook handles only its first message: for the next one it releases the menu buttons it found,
        /// which Mono refuses.</summary>
        protected OfficeHost Shortcut(string application, string keys, string open, string typed = null, string dmsAnswer = null)
        {
            OfficeHost host = Load(application);
            AddDocument(open, "Tasks");
            host.Integrator.Answers.Enqueue(open);
            if (keys != "Ctrl+O")
                host.Click("FileOpen");
            if (typed != null)
                host.Edit(typed);
            if (dmsAnswer != null)
                host.Integrator.Answers.Enqueue(dmsAnswer);
            host.Shortcut(keys);
            host.Pump(400);
            Assert.Throws<ArgumentException>(() => host.Shortcut(keys));
            return host;
        }

        /// <summary>The value of a document's custom property, as the DMS keeps it.</summary>
        protected static string Property(OfficeHost host, string relative, string name)
        {
            string value = name;
            host.Integrator.GetDocumentInfo(PWIntegratorClass.IdOf(relative), OdmaDocumentInfoTypes.ODM_CUSTOM_PROPERTIES, ref value);
            return value;
        }

        protected string Stored(string relative) { return File.ReadAllText(Path.Combine(Store, relative)); }
        protected string WorkingCopy(string relative) { return Path.Combine(Store, ".work", relative); }
        protected bool CheckedOut(string relative) { return File.Exists(Path.Combine(Store, ".locks", relative)); }
        protected string[] Usage() { return File.Exists(PWIntegratorClass.UsageFile) ? File.ReadAllLines(PWIntegratorClass.UsageFile) : new string[0]; }

        public void Dispose()
        {
            try { Directory.Delete(Store, true); } catch (IOException) { }
        }
    }
}
