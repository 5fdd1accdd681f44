// Stand-in for the DMS integrator's COM client (pwintegrator.Interop): a small working replacement
// written from the add-in's calls. Documents are the files of a store folder (setting DMS_STORE,
// default "dms-store" under the temp folder); a document's ODMA id is made from its place in the
// store. Opening checks a document out into the working folder <store>/.work, locks live in
// <store>/.locks, feature usage is appended to <store>/.usage.log and the user's integration switch
// is kept per ApplicationKey in <store>/.dmsoff. The administrator's switch (DMS_GENERAL_OFF=1)
// and the culture (DMS_CULTURE) are settings. Its dialogs take the user's choice from Answers,
// which the host fills, and answer Cancel when it is empty.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace pwintegrator.Interop
{
    public enum OdmaDocumentInfoTypes
    {
        ODM_FILENAME,
        ODM_DESCRIPTION,
        ODM_PATH,
        ODM_CUSTOM_PROPERTIES,
        odInfo_Hist_Data
    }

    public interface IwpsWOdm_DDEServerEvents2
    {
        void OnDDEOpenDocument(string odmaId);
        void OnDDEOpenDocument2(string odmaId, int isReadOnly);
    }

    public interface IPWIntegrator2
    {
        string ApplicationKey { get; set; }
        string CurrentWinCultureCode { get; }
        bool GeneralDMSOFF { get; }
        bool DMSOFF { get; set; }
        void Initialize(string applicationId, object eventSink);
        void Uninitialize();
        void EnableCurrThreadWindows(bool enable);
        bool IsProjectWiseDocument(string path);
        bool IsDocumentWriteable(string odmaId);
        string GetDocumentODMAId(string path);
        string GetDocumentPathByODMAId(string odmaId);
        void OpenDocument(string odmaId, out string path, ref bool readOnly);
        void DocumentOpened(string path, bool readOnly, out string title);
        void SaveDocument(string path);
        void UpdateServerCopy(string path, bool keepCheckedOut);
        void DocumentSavedAs(string path);
        void CloseDocument(string path, int mode);
        void CloseDocumentAndFree(string path);
        void SilentCheckin(string path, string comment);
        void DeleteDocument(string path);
        string NewDocument(uint flags, string format, string name);
        string OdmaSaveAs(string odmaId, int silent);
        void SetDocumentInfo(string odmaId, OdmaDocumentInfoTypes type, string value);
        void GetDocumentInfo(string odmaId, OdmaDocumentInfoTypes type, ref string value);
        void OpenDocumentDlg(ref string path, ref bool readOnly, ref bool cancelDefault);
        void OpenDocumentDlgEx(out string path, ref bool readOnly, out bool cancelDefault, object parent, string filter);
        void InsertFileDlgEx(ref string path, ref bool cancelDefault, string title, uint flags);
        void SelectDocumentDlg(ref string odmaId, string title, uint flags);
        void PropertiesDlg(string path, out bool cancelDefault);
        void SaveDocumentAsDlg2(string docName, ref uint formatIndex, ref string[] extensions, ref string[] descriptions, ref string path, out bool cancelDefault);
        void RecordFeatureCommandUsage(string feature);
        void RecordFeatureCommandUsageByDocPath(string feature, string path);
    }

    public class PWIntegratorClass : IPWIntegrator2
    {
        public const string ID_PREFIX = @"::ODMA\DMS\";
        /// <summary>The dialogs' answer for "use the file system instead".</summary>
        public const string LOCAL = "local";
        const int ODM_E_FAIL = 1, ODM_E_CANCEL = 2;
        const int MAX_PATH = 260;

        static int s_holders;
        readonly string m_holder = "holder" + System.Threading.Interlocked.Increment(ref s_holders) + "." + System.Diagnostics.Process.GetCurrentProcess().Id;
        readonly Dictionary<string, Dictionary<string, string>> m_info = new Dictionary<string, Dictionary<string, string>>();
        readonly Dictionary<string, string> m_nextDialogOptions = new Dictionary<string, string>();
        int m_newDocuments;

        /// <summary>What the user picks in the next dialogs, in order: a document's place in the
        /// store ("folder/name.ext", "folder/" for the proposed name), with "|ro" for read-only, or
        /// LOCAL; for the properties dialog "KEY=VALUE".</summary>
        public readonly Queue<string> Answers = new Queue<string>();
        public IwpsWOdm_DDEServerEvents2 EventSink { get; private set; }
        public bool ThreadWindowsEnabled { get; private set; } = true;

        public static string StoreFolder
        {
            get { return Path.GetFullPath(Environment.GetEnvironmentVariable("DMS_STORE") ?? Path.Combine(Path.GetTempPath(), "dms-store")); }
        }
        static string WorkFolder { get { return Path.Combine(StoreFolder, ".work"); } }
        static string LockFolder { get { return Path.Combine(StoreFolder, ".locks"); } }
        static string SwitchFile { get { return Path.Combine(StoreFolder, ".dmsoff"); } }
        public static string UsageFile { get { return Path.Combine(StoreFolder, ".usage.log"); } }

        public string ApplicationKey { get; set; } = "";

        public string CurrentWinCultureCode
        {
            get { return Environment.GetEnvironmentVariable("DMS_CULTURE") ?? "en"; }
        }

        public bool GeneralDMSOFF
        {
            get { return Environment.GetEnvironmentVariable("DMS_GENERAL_OFF") == "1"; }
        }

        public bool DMSOFF
        {
            get { return File.Exists(SwitchFile) && File.ReadAllLines(SwitchFile).Contains(ApplicationKey); }
            set
            {
                var keys = File.Exists(SwitchFile) ? File.ReadAllLines(SwitchFile).Where(k => k != ApplicationKey).ToList() : new List<string>();
                if (value)
                    keys.Add(ApplicationKey);
                Directory.CreateDirectory(StoreFolder);
                File.WriteAllLines(SwitchFile, keys);
            }
        }

        public void Initialize(string applicationId, object eventSink)
        {
            ApplicationKey = applicationId;
            EventSink = (IwpsWOdm_DDEServerEvents2)eventSink;
            Directory.CreateDirectory(StoreFolder);
        }

        public void Uninitialize()
        {
            EventSink = null;
        }

        /// <summary>The DMS side asks the add-in to open a document.</summary>
        public void RequestOpen(string odmaId, bool readOnly)
        {
            EventSink.OnDDEOpenDocument2(odmaId, readOnly ? 1 : 0);
        }

        public void EnableCurrThreadWindows(bool enable)
        {
            ThreadWindowsEnabled = enable;
        }

        #region Store

        static COMException Error(string message, int code = ODM_E_FAIL)
        {
            return new COMException(message, unchecked((int)0x80040000) | code);
        }

        static string Normalize(string relative)
        {
            return relative.Replace('\\', '/').Trim('/');
        }

        public static string IdOf(string relative) { return ID_PREFIX + Normalize(relative); }

        static string RelativeOfId(string odmaId)
        {
            if (odmaId == null || !odmaId.StartsWith(ID_PREFIX, StringComparison.OrdinalIgnoreCase))
                throw Error("Not a document id: " + odmaId);
            return Normalize(odmaId.Substring(ID_PREFIX.Length));
        }

        /// <summary>The document a working copy belongs to, or null for any other path.</summary>
        static string RelativeOfPath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;
            string work = WorkFolder + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            return full.StartsWith(work, StringComparison.OrdinalIgnoreCase) ? Normalize(full.Substring(work.Length)) : null;
        }

        static string StorePath(string relative) { return Path.Combine(StoreFolder, relative); }
        static string WorkPath(string relative) { return Path.Combine(WorkFolder, relative); }
        static string LockPath(string relative) { return Path.Combine(LockFolder, relative); }

        static string Holder(string relative)
        {
            return File.Exists(LockPath(relative)) ? File.ReadAllText(LockPath(relative)) : null;
        }

        bool HeldByOther(string relative)
        {
            string holder = Holder(relative);
            return holder != null && holder != m_holder;
        }

        void Lock(string relative)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LockPath(relative)));
            File.WriteAllText(LockPath(relative), m_holder);
        }

        void Free(string relative)
        {
            if (Holder(relative) == m_holder)
                File.Delete(LockPath(relative));
        }

        string Document(string path)
        {
            string relative = RelativeOfPath(path);
            if (relative == null || !File.Exists(StorePath(relative)))
                throw Error("Not a document of the store: " + path);
            return relative;
        }

        /// <summary>Copies the working copy back into the store; only its holder may.</summary>
        void Upload(string relative)
        {
            if (Holder(relative) != m_holder)
                throw Error("Document is not checked out: " + relative);
            File.Copy(WorkPath(relative), StorePath(relative), true);
        }

        string CheckOut(string relative, ref bool readOnly)
        {
            if (!File.Exists(StorePath(relative)))
                throw Error("No such document: " + relative);
            readOnly = readOnly || HeldByOther(relative);
            bool mine = Holder(relative) == m_holder;
            if (!readOnly)
                Lock(relative);
            string work = WorkPath(relative);
            // A copy this holder has checked out keeps its local changes.
            if (!mine || !File.Exists(work))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(work));
                if (File.Exists(work))
                    File.SetAttributes(work, FileAttributes.Normal);
                File.Copy(StorePath(relative), work, true);
            }
            return work;
        }

        /// <summary>Makes a new, empty document checked out to this holder.</summary>
        /// <summary>It takes the info kept for the id it was made from, and is the last saved document.</summary>
        string Create(string relative, string fromId)
        {
            if (File.Exists(StorePath(relative)))
                throw Error("A document with this name exists: " + relative);
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath(relative)));
            File.WriteAllBytes(StorePath(relative), new byte[0]);
            Lock(relative);
            Directory.CreateDirectory(Path.GetDirectoryName(WorkPath(relative)));
            if (fromId != null && m_info.TryGetValue(fromId, out var info))
                m_info[IdOf(relative)] = new Dictionary<string, string>(info);
            m_info[ID_PREFIX] = new Dictionary<string, string> { { "ODM_PW_LAST_SAVED_DOCID", IdOf(relative) } };
            return WorkPath(relative);
        }

        Dictionary<string, string> Info(string odmaId)
        {
            if (!m_info.TryGetValue(odmaId, out var info))
                m_info[odmaId] = info = new Dictionary<string, string>();
            return info;
        }

        string NextAnswer()
        {
            return Answers.Count > 0 ? Answers.Dequeue() : null;
        }

        static string AnswerDocument(string answer, out bool readOnly)
        {
            readOnly = answer.EndsWith("|ro");
            return Normalize(readOnly ? answer.Substring(0, answer.Length - 3) : answer);
        }

        #endregion

        public bool IsProjectWiseDocument(string path)
        {
            string relative = RelativeOfPath(path);
            return relative != null && File.Exists(StorePath(relative));
        }

        public bool IsDocumentWriteable(string odmaId)
        {
            return File.Exists(StorePath(RelativeOfId(odmaId))) && !HeldByOther(RelativeOfId(odmaId));
        }

        public string GetDocumentODMAId(string path)
        {
            return IsProjectWiseDocument(path) ? IdOf(RelativeOfPath(path)) : "";
        }

        public string GetDocumentPathByODMAId(string odmaId)
        {
            string relative = RelativeOfId(odmaId);
            if (!File.Exists(StorePath(relative)))
                throw Error("No such document: " + odmaId);
            return WorkPath(relative);
        }

        public void OpenDocument(string odmaId, out string path, ref bool readOnly)
        {
            path = CheckOut(RelativeOfId(odmaId), ref readOnly);
        }

        public void DocumentOpened(string path, bool readOnly, out string title)
        {
            title = Path.GetFileName(StorePath(Document(path)));
        }

        public void SaveDocument(string path)
        {
            Upload(Document(path));
        }

        public void UpdateServerCopy(string path, bool keepCheckedOut)
        {
            Upload(Document(path));
        }

        public void DocumentSavedAs(string path)
        {
            Upload(Document(path));
        }

        public void CloseDocument(string path, int mode)
        {
            string relative = Document(path);
            if (Holder(relative) == m_holder)
                Upload(relative);
            Free(relative);
        }

        public void CloseDocumentAndFree(string path)
        {
            Free(Document(path));
        }

        public void SilentCheckin(string path, string comment)
        {
            string relative = Document(path);
            Upload(relative);
            Free(relative);
        }

        public void DeleteDocument(string path)
        {
            string relative = Document(path);
            if (HeldByOther(relative))
                throw Error("Document is checked out by another user: " + relative);
            File.Delete(StorePath(relative));
            File.Delete(WorkPath(relative));
            Free(relative);
        }

        public string NewDocument(uint flags, string format, string name)
        {
            string odmaId = ID_PREFIX + "?new" + (++m_newDocuments);
            Info(odmaId)["ODM_FILENAME"] = name;
            return odmaId;
        }

        /// <summary>Gives a document made by NewDocument its place: silently in its ODM_PATH
        /// folder under its ODM_FILENAME, or where the user's answer says.</summary>
        public string OdmaSaveAs(string odmaId, int silent)
        {
            var info = Info(odmaId);
            info.TryGetValue("ODM_FILENAME", out string name);
            string relative;
            if (silent != 0)
            {
                if (!info.TryGetValue("ODM_PATH", out string folder) || string.IsNullOrEmpty(name))
                    throw Error("No folder for a silent save");
                relative = Normalize(folder + "/" + name);
            }
            else
            {
                string answer = NextAnswer();
                if (answer == null || answer == LOCAL)
                    throw Error("Cancelled", ODM_E_CANCEL);
                relative = Normalize(answer.EndsWith("/") ? answer + name : answer);
            }
            Create(relative, odmaId);
            return IdOf(relative);
        }

        /// <summary>Custom properties are "KEY=VALUE"; the empty id sets the next dialog's options.</summary>
        public void SetDocumentInfo(string odmaId, OdmaDocumentInfoTypes type, string value)
        {
            if (string.IsNullOrEmpty(odmaId))
            {
                string[] option = value.Split(new[] { '=' }, 2);
                m_nextDialogOptions[option[0]] = option.Length > 1 ? option[1] : "";
                return;
            }
            if (type == OdmaDocumentInfoTypes.ODM_CUSTOM_PROPERTIES || type == OdmaDocumentInfoTypes.odInfo_Hist_Data)
            {
                string[] property = value.Split(new[] { '=' }, 2);
                Info(odmaId)[property[0]] = property.Length > 1 ? property[1] : "";
            }
            else
                Info(odmaId)[type.ToString()] = value;
        }

        /// <summary>For custom properties the value names the property ("KEY" or "KEY=") and is
        /// replaced by its value, "" when there is none.</summary>
        public void GetDocumentInfo(string odmaId, OdmaDocumentInfoTypes type, ref string value)
        {
            bool stored = !string.IsNullOrEmpty(odmaId) && !odmaId.Contains("?new") && File.Exists(StorePath(RelativeOfId(odmaId)));
            switch (type)
            {
                case OdmaDocumentInfoTypes.ODM_PATH:
                    value = stored ? Path.GetDirectoryName(RelativeOfId(odmaId)).Replace('\\', '/') : Info(odmaId ?? "").TryGetValue("ODM_PATH", out string folder) ? folder : "";
                    break;
                case OdmaDocumentInfoTypes.ODM_FILENAME:
                    value = stored ? Path.GetFileName(RelativeOfId(odmaId)) : Info(odmaId ?? "").TryGetValue("ODM_FILENAME", out string name) ? name : "";
                    break;
                default:
                    string key = value.TrimEnd('=');
                    if (key == "ODM_PW_MONIKER")
                        value = stored ? "dms://" + RelativeOfId(odmaId) : "";
                    else if (key == "ODM_PW_LAST_SAVED_DOCID")
                        value = Info(ID_PREFIX).TryGetValue(key, out string last) ? last : "";
                    else
                        value = Info(odmaId ?? "").TryGetValue(key, out string property) ? property : "";
                    break;
            }
        }

        string OpenDialog(ref bool readOnly, out bool cancelDefault)
        {
            bool noLocal = m_nextDialogOptions.TryGetValue("DOC_OPEN_DISABLE_OPEN_FROM_DISK_BTN", out string option) && option == "YES";
            m_nextDialogOptions.Clear();
            string answer = NextAnswer();
            cancelDefault = answer != LOCAL || noLocal;
            if (answer == null || answer == LOCAL)
                return null;
            string relative = AnswerDocument(answer, out bool answerReadOnly);
            readOnly = answerReadOnly;
            return CheckOut(relative, ref readOnly);
        }

        public void OpenDocumentDlg(ref string path, ref bool readOnly, ref bool cancelDefault)
        {
            string chosen = OpenDialog(ref readOnly, out cancelDefault);
            if (chosen != null)
                path = chosen;
        }

        public void OpenDocumentDlgEx(out string path, ref bool readOnly, out bool cancelDefault, object parent, string filter)
        {
            path = OpenDialog(ref readOnly, out cancelDefault);
        }

        /// <summary>Hands back a copy of the chosen document in a buffer of MAX_PATH characters,
        /// padded with NULs as the COM client does.</summary>
        public void InsertFileDlgEx(ref string path, ref bool cancelDefault, string title, uint flags)
        {
            string answer = NextAnswer();
            cancelDefault = answer != null && answer != LOCAL;
            if (!cancelDefault)
                return;
            bool readOnly = true;
            path = CheckOut(AnswerDocument(answer, out _), ref readOnly).PadRight(MAX_PATH, '\0');
        }

        public void SelectDocumentDlg(ref string odmaId, string title, uint flags)
        {
            string answer = NextAnswer();
            if (answer == null || answer == LOCAL)
                throw Error("Cancelled", ODM_E_CANCEL);
            string relative = AnswerDocument(answer, out _);
            if (!File.Exists(StorePath(relative)))
                throw Error("No such document: " + relative);
            odmaId = IdOf(relative);
        }

        /// <summary>The properties dialog sets the answered "KEY=VALUE" on the document.</summary>
        public void PropertiesDlg(string path, out bool cancelDefault)
        {
            string relative = Document(path);
            string answer = NextAnswer();
            cancelDefault = true;
            if (answer != null && answer != LOCAL)
                SetDocumentInfo(IdOf(relative), OdmaDocumentInfoTypes.ODM_CUSTOM_PROPERTIES, answer);
        }

        /// <summary>The answer names the new document's place; its extension chooses the format
        /// (without one, the proposed format's extension is added). The document is made in the
        /// store, checked out, and its working path handed back.</summary>
        public void SaveDocumentAsDlg2(string docName, ref uint formatIndex, ref string[] extensions, ref string[] descriptions, ref string path, out bool cancelDefault)
        {
            string answer = NextAnswer();
            string incoming = path;
            path = null;
            if (answer == null || answer == LOCAL)
            {
                cancelDefault = answer != LOCAL;
                return;
            }
            string relative = Normalize(answer.EndsWith("/") ? answer + Path.GetFileNameWithoutExtension(docName) : answer);
            string extension = Path.GetExtension(relative);
            int chosen = Array.FindIndex(extensions, e => string.Equals(e, extension, StringComparison.OrdinalIgnoreCase));
            if (chosen >= 0)
                formatIndex = (uint)chosen;
            else
                relative += extensions[formatIndex];
            path = Create(relative, incoming);
            // Set last: like a COM call, a dialog that fails hands back no cancelDefault.
            cancelDefault = true;
        }

        public void RecordFeatureCommandUsage(string feature)
        {
            Directory.CreateDirectory(StoreFolder);
            File.AppendAllText(UsageFile, ApplicationKey + "\t" + feature + Environment.NewLine);
        }

        public void RecordFeatureCommandUsageByDocPath(string feature, string path)
        {
            Directory.CreateDirectory(StoreFolder);
            File.AppendAllText(UsageFile, ApplicationKey + "\t" + feature + "\t" + path + Environment.NewLine);
        }
    }
}
