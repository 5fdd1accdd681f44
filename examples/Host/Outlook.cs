// Host actions of Outlook: items shown in inspectors or selected in an explorer, attachments, the ribbon of the
// active window (the ribbon control's context), and the user's choice in the add-in's attachments dialog.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using PWOfficeAddInImpl;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Host
{
    public partial class OfficeHost
    {
        /// <summary>The user's next choices in the add-in's attachments dialog: the names to save, separated by '|'
        /// ("" for all), or "cancel"; without one, Cancel.</summary>
        public static readonly Queue<string> AttachmentChoices = new Queue<string>();
        static readonly Timer s_attachmentsDialog = AnswerAttachmentsDialog();

        /// <summary>A new item ("MailItem|subject|body") in an inspector with the compose ribbon.</summary>
        public void Compose(string item) { ShowItem(item, "Microsoft.Outlook.Mail.Compose"); }

        /// <summary>A received item ("MailItem|subject|body") in an inspector with the read ribbon.</summary>
        public void Receive(string item) { ShowItem(item, "Microsoft.Outlook.Mail.Read"); }

        void ShowItem(string item, string ribbonId)
        {
            LoadRibbon(ribbonId);
            App<Outlook.Application>().Inspectors.Add(NewItem(item));
        }

        /// <summary>The user selects items ("MailItem|subject|body;...", none when empty) in the explorer, which is
        /// opened first if none is.</summary>
        public void Folder(string items)
        {
            Outlook.Explorers explorers = App<Outlook.Application>().Explorers;
            Outlook.ExplorerClass explorer = explorers.Count > 0 ? explorers[1] : explorers.Add();
            explorer.Activate();
            explorer.Select((items ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(NewItem).ToArray());
        }

        static object NewItem(string item)
        {
            string[] parts = item.Split('|');
            var outlookItem = (Outlook.OutlookItem)Activator.CreateInstance(typeof(Outlook.OutlookItem).Assembly.GetType("Microsoft.Office.Interop.Outlook." + parts[0], true));
            outlookItem.Subject = parts.Length > 1 ? parts[1] : "";
            outlookItem.Body = parts.Length > 2 ? parts[2] : "";
            return outlookItem;
        }

        /// <summary>Attaches a file ("path", or "path|display name") to the item of the active window.</summary>
        public void AttachFile(string file)
        {
            string[] parts = file.Split('|');
            object window = App<Outlook.Application>().ActiveWindow();
            object item = window is Outlook.InspectorClass inspector ? inspector.CurrentItem : ((Outlook.Explorer)window).Selection[1];
            ((Outlook.AttachableItem)item).Attachments.Add(parts[0], null, null, parts.Length > 1 ? parts[1] : null);
        }

        /// <summary>The user clicks a control of the active window's ribbon; what the callback throws is passed on.</summary>
        public object Press(string id)
        {
            try
            {
                return Click(id, App<Outlook.Application>().ActiveWindow());
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        /// <summary>Whether the active window's ribbon shows the control enabled.</summary>
        public object State(string id) { return Get(id, "getEnabled", App<Outlook.Application>().ActiveWindow()); }

        /// <summary>The user closes the active window.</summary>
        public void CloseWindow(string unused) { ((Outlook.OutlookWindow)App<Outlook.Application>().ActiveWindow()).Close(); }

        /// <summary>The user's next choice in the add-in's attachments dialog (see AttachmentChoices).</summary>
        public void Pick(string choice) { AttachmentChoices.Enqueue(choice ?? ""); }

        static Timer AnswerAttachmentsDialog()
        {
            var timer = new Timer { Interval = 50 };
            timer.Tick += (sender, e) =>
            {
                foreach (SaveAsMailItems dialog in System.Windows.Forms.Application.OpenForms.OfType<SaveAsMailItems>().ToList())
                {
                    if (!dialog.Modal || dialog.DialogResult != DialogResult.None)
                        continue;
                    string choice = AttachmentChoices.Count > 0 ? AttachmentChoices.Dequeue() : "cancel";
                    ListBox list = dialog.lbxAttachments;
                    for (int i = 0; i < list.Items.Count; i++)
                        list.SetSelected(i, choice == "" || choice.Split('|').Contains(list.Items[i].ToString()));
                    dialog.DialogResult = choice == "cancel" ? DialogResult.Cancel : DialogResult.OK;
                    Console.WriteLine("attachments dialog: " + string.Join(", ", list.Items.Cast<object>()) + " -> " + dialog.DialogResult);
                }
            };
            timer.Start();
            return timer;
        }
    }
}
