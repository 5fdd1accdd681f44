using System;
using System.Collections;
using Microsoft.Win32;
using pwintegrator.Interop;

namespace PWOfficeAddInImpl
{
   /// <summary>
   /// Most-recently-used list for one Office application, mirrored to the HKCU key REG_NAME_ROOT
   /// plus the application name. Index 0 is the newest entry, and at most MAX_MRULIST_CNT entries
   /// are kept.
   /// </summary>
   public class ProjectWiseMRUList
   {
      #region Constructors
      public ProjectWiseMRUList(MRUApplication applicationId)
      {
         m_applicationId = applicationId;
         m_regName = REG_NAME_ROOT;

         // An application value not listed here leaves m_regName as the bare root key.
         switch(m_applicationId)
         {
            case MRUApplication.Word:
               m_regName += REG_NAME_WORD;
               break;
            case MRUApplication.Excel:
               m_regName += REG_NAME_EXCEL;
               break;
            case MRUApplication.PowerPoint:
               m_regName += REG_NAME_POWERPOINT;
               break;
            case MRUApplication.Visio:
               m_regName += REG_NAME_VISIO;
               break;
            case MRUApplication.MSProject:
               m_regName += REG_NAME_PROJECT;
               break;
         }

         // CreateSubKey creates a missing key, so the first list for an application starts with
         // Count 0.
         ReadMRUFromChache();
      }
      #endregion Constructors

      #region Members
      public static readonly string REG_NAME_ROOT    = @"Software\Bentley\PWOfficeMRU\";
      public static readonly string REG_NAME_WORD    = "Word";
      public static readonly string REG_NAME_EXCEL   = "Excel";
      public static readonly string REG_NAME_POWERPOINT = "PowerPoint";
      public static readonly string REG_NAME_VISIO   = "Visio";
      public static readonly string REG_NAME_PROJECT = "Project";

      public static readonly string REG_VAL_NAME     = "Item";
      public static readonly char REG_VAL_SEPARATOR  = '|';

      public static readonly int MAX_MRULIST_CNT     = 20;

      private MRUApplication m_applicationId = MRUApplication.Word;
      private string m_regName      = REG_NAME_ROOT + REG_NAME_WORD;

      /// <summary>
      /// Keys are sort numbers, not positions. The smallest key sorts first and is the newest item.
      /// </summary>
      private SortedList m_mruList  = new SortedList();

      public int Count { get { return m_mruList.Count; } }
      #endregion Members

      #region Methods
      /// <summary>
      /// Returns null instead of throwing for an index outside 0..Count-1.
      /// </summary>
      public MRUItem GetAt(int index)
      {
         if (index < 0 || index >= m_mruList.Count)
            return null;

         return (MRUItem)m_mruList.GetByIndex(index);
      }

      public void Add(MRUItem value)
      {
         using (ScopesLogger logger = new ScopesLogger())
         {
            // Define new key number.
            int key = 0;

            // A match is any item with the same path, ignoring case, so re-adding a path moves it
            // to the top and replaces its name, description and flag.
            int valueIndex = m_mruList.IndexOfValue(value);

            // One below the current smallest key sorts the new item to index 0. Keys 1, 2, 3 give
            // key 0, and an empty list also gives 0. Keys may go negative until the next read
            // renumbers them.
            if (0 < m_mruList.Count)
               key = (int)m_mruList.GetKey(0) - 1;

            // remove item with the same name if there is one.
            if (0 <= valueIndex)
               m_mruList.RemoveAt(valueIndex);

            // Insert doc at the top of MRU list.
            m_mruList.Add(key, value);

            // Remove last item in case of MRU list longer then MAX_MRULIST_CNT.
            if (MAX_MRULIST_CNT < m_mruList.Count)
               m_mruList.RemoveAt(m_mruList.Count - 1);

            // Synchronize changes above with MRU cache in RegEdit.
            SynchronizeMRUChache();
         }
      }

      public void Add(string path, string name, string description, bool readOnly)
      {
         using (ScopesLogger logger = new ScopesLogger())
         {
            // Store new item of MRU.
            MRUItem item = new MRUItem(path, name, description, readOnly);

            // Insert doc at the top of MRU list.
            Add(item);
         }
      }

      /// <summary>
      /// The registry is rewritten even when the item was not in the list.
      /// </summary>
      public void Remove(MRUItem value)
      {
         using (ScopesLogger logger = new ScopesLogger())
         {
            int valueIndex = m_mruList.IndexOfValue(value);

            if (0 <= valueIndex)
               m_mruList.RemoveAt(valueIndex);

            // Synchronize changes above with MRU cache in RegEdit.
            SynchronizeMRUChache();
         }
      }

      public bool Contains(MRUItem value)
      {
         return m_mruList.ContainsValue(value);
      }
      #endregion Methods

      #region Helpers Methods
      /// <summary>
      /// Only values named "Item &lt;number&gt;" are read, and the number becomes the sort key. The
      /// data is path|name|description with an optional fourth read-only field. Entries with null
      /// data, fewer than three fields, or a flag or number that is missing or does not parse, are
      /// skipped. Reading stops at
      /// MAX_MRULIST_CNT entries.
      /// </summary>
      private void ReadMRUFromChache()
      {
         using (ScopesLogger logger = new ScopesLogger())
         {
            // Open Registry points to MRU cash for the application.
            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(m_regName);

            // Enumerate registry cash and find MRU values in registry.
            foreach (string valueName in key.GetValueNames())
            {
               // Check and read MRU item.
               try
               {
                  // Check value count.
                  if (MAX_MRULIST_CNT <= m_mruList.Count)
                     break;

                  // Check value name parameters.
                  string[] values = valueName.Split(' ');

                  // Names compare case-insensitively, so "item 3" is accepted too.
                  if (REG_VAL_NAME.ToLower() != values[0].ToLower())
                     continue;

                  // Read MRU item.
                  string regItemString = key.GetValue(valueName).ToString();

                  // Split the stored item into its parts.
                  string[] regItem    = regItemString.Split(REG_VAL_SEPARATOR);

                  // Three-part entries carry no flag and load as writable.
                  bool regReadOnly = false;

                  // pre 23.06 MRU items do not have the readOnly flag
                  if (regItem.Length == 4)
                    regReadOnly = Boolean.Parse(regItem[3]);

                  MRUItem item        = new MRUItem(regItem[0], regItem[1], regItem[2], regReadOnly);

                  m_mruList.Add(Convert.ToInt32(values[1]), item);
               }
               catch (NullReferenceException)
               { /* the registry data is not in the required format*/ }
               catch (FormatException)
               { /* the registry data is not in the required format*/ }
               catch (IndexOutOfRangeException)
               { /* the registry data is not in the required format*/ }
               catch (OverflowException)
               { /* the registry data is not in the required format*/ }
            }

            key.Close();
         }
      }

      /// <summary>
      /// Every value under the key is deleted first, so nothing beyond the current list survives.
      /// Values are renumbered from "Item 1" in list order, which is the order ReadMRUFromChache
      /// restores.
      /// </summary>
      private void SynchronizeMRUChache()
      {
         using (ScopesLogger logger = new ScopesLogger())
         {
            // Open Registry points to MRU cash for the opened/active view.
            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(m_regName);

            foreach (string valueName in key.GetValueNames())
            {
               key.DeleteValue(valueName);
            };

            for (int i = 0; i < m_mruList.Count; i++)
            {
               string valueName = REG_VAL_NAME + " " + Convert.ToString(i + 1);

               MRUItem item = (MRUItem)m_mruList.GetByIndex(i);

               string regItemString = item.GetFormatedItemString();

               key.SetValue(valueName, regItemString);
            }

            key.Close();
         }
      }
      #endregion Helpers Methods

      #region Helpers Classes

      public enum MRUApplication
      {
         Word,
         Excel,
         PowerPoint,
         Visio,
         MSProject
      };

      /// <summary>
      /// Equality uses only the path, ignoring case. Name, description and flag take no part in it.
      /// </summary>
      public class MRUItem
      {
         public MRUItem(string path, string name, string description, bool readOnly)
         {
            m_path         = path;
            m_name         = name;
            m_description  = description;
            m_readOnly     = readOnly;
         }

         public string       m_path = "";
         public string       m_name = "";
         public string       m_description = "";
         public bool         m_readOnly = false;

         /// <summary>
         /// Writes the flag as "True" or "False", which Boolean.Parse reads back. For example,
         /// C:\a.docx, a, d, writable gives "C:\a.docx|a|d|False". A separator inside any field
         /// changes the part count on reading, so no field may contain it.
         /// </summary>
         public string GetFormatedItemString()
         {
            return m_path + REG_VAL_SEPARATOR + m_name + REG_VAL_SEPARATOR + m_description + REG_VAL_SEPARATOR + m_readOnly;
         }

         public static bool operator == (MRUItem x, MRUItem y)
         {
            // If both are null, or both are same instance, return true.
            if ((object)x == (object)y)
                return true;

            // If one is null, but not both, return false.
            if (((object)x == null) ||
                ((object)y == null))
                return false;

            return x.m_path.ToLower() == y.m_path.ToLower();
        }

        public static bool operator != (MRUItem x, MRUItem y)
        {
            return !(x == y);
        }

        public override int GetHashCode()
        {
            return (this.m_path.ToLower().GetHashCode());
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            else
            {
                MRUItem objItem = (MRUItem)obj;

                if ((MRUItem)null == objItem)
                    return false;

                return (this.m_path.ToLower() == objItem.m_path.ToLower());
            }
        }
     }
      #endregion Helper Classes
   }
}
