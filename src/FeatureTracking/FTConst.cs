/*
 * Holds a flat set of string labels, one per tracked action or version, that other code refers to
 * by constant name. Each value is a compile-time constant, so C# copies it into every assembly
 * that uses it, and a changed value only reaches those callers once they are rebuilt. The values
 * use two styles: lowercase phrases with spaces, and single words without spaces. Spelling and
 * case therefore have to be kept exactly as written.
 */
namespace FeatureTracking
{
    /// <summary>
    /// Contains only public const strings, and every value is distinct, so no two constant names
    /// share a label.
    /// </summary>
    public class FTConst
    {
        /// <summary>
        /// The first three values are single lowercase words. Later values such as 'attach DWG' and
        /// 'insert image' add a target after 'attach' or 'insert', so the short values are also
        /// prefixes of the longer ones.
        /// </summary>
        public const string FEATURE_TRACKING_CMD_OPEN = "open";
        public const string FEATURE_TRACKING_CMD_REFATTACH = "attach";
        public const string FEATURE_TRACKING_CMD_REFINSERT = "insert";
        public const string FEATURE_TRACKING_CMD_EXPORT = "export";
        public const string FEATURE_TRACKING_CMD_ATTRLOAD = "load attributes";
        public const string FEATURE_TRACKING_CMD_ATTRSAVE = "save attributes";
        public const string FEATURE_TRACKING_CMD_SAVEAS = "save as";
        public const string FEATURE_TRACKING_CMD_REFATTACHDLINK = "attach data link";
        public const string FEATURE_TRACKING_CMD_REFATTACHDWF = "attach DWF";
        public const string FEATURE_TRACKING_CMD_REFATTACHDWG = "attach DWG";
        public const string FEATURE_TRACKING_CMD_REFATTACHDGN = "attach DGN";
        public const string FEATURE_TRACKING_CMD_REFATTACHIMG = "attach image";
        public const string FEATURE_TRACKING_CMD_REFATTACHPDF = "attach PDF";
        public const string FEATURE_TRACKING_CMD_REFATTACHPCLOUD = "attach point cloud";
        public const string FEATURE_TRACKING_CMD_REFINSERTIMG = "insert image";
        public const string FEATURE_TRACKING_CMD_REFPLACEONSHEET = "place on sheet";
        public const string FEATURE_TRACKING_CMD_SHEETIMPORTLAYOUT = "sheet import as layout";
        /// <summary>
        /// Ten values in five ask/delete pairs, one pair each for DWG, data link, image, underlay
        /// and point cloud; the two values in a pair differ only in their last word.
        /// </summary>
        public const string FEATURE_TRACKING_CMD_REFMISSING_ASKDWG = "missing DWG ask";
        public const string FEATURE_TRACKING_CMD_REFMISSING_DELDWG= "missing DWG delete";
        public const string FEATURE_TRACKING_CMD_REFMISSING_ASKDLINK = "missing data link ask";
        public const string FEATURE_TRACKING_CMD_REFMISSING_DELDLINK = "missing data link delete";
        public const string FEATURE_TRACKING_CMD_REFMISSING_ASKIMAGE = "missing image ask";
        public const string FEATURE_TRACKING_CMD_REFMISSING_DELIMAGE = "missing image delete";
        public const string FEATURE_TRACKING_CMD_REFMISSING_ASKUNDERLAY = "missing underlay ask";
        public const string FEATURE_TRACKING_CMD_REFMISSING_DELUNDERLAY = "missing underlay delete";
        public const string FEATURE_TRACKING_CMD_REFMISSING_ASKPCLOUD = "missing point cloud ask";
        public const string FEATURE_TRACKING_CMD_REFMISSING_DELPCLOUD = "missing point cloud delete";
        public const string FEATURE_TRACKING_CMD_XCOMPARE = "reference compare";
        /// <summary>
        /// The three profile values share the suffix ' profile' and differ only in the leading
        /// verb.
        /// </summary>
        public const string FEATURE_TRACKING_CMD_EXPORT_PROFILE = "export profile";
        public const string FEATURE_TRACKING_CMD_IMPORT_PROFILE = "import profile";
        public const string FEATURE_TRACKING_CMD_SWITCH_PROFILE = "switch profile";
        /// <summary>
        /// These three values are single words without spaces, while the data shortcut values below
        /// return to lowercase phrases.
        /// </summary>
        public const string FEATURE_TRACKING_CMD_ACADIMPORT = "AcadImport";
        public const string FEATURE_TRACKING_CMD_ACADIMPORTDGN = "AcadImportDGN";
        public const string FEATURE_TRACKING_CMD_ACADIMPORTPDF = "AcadImportPDF";
        /// <summary>
        /// Eight data shortcut values. Create and synchronize each have a plain form and a form
        /// ending in 'reference' or 'references', remove has only the plain form, and the project
        /// values are refresh, import and export.
        /// </summary>
        public const string FEATURE_TRACKING_CMD_REFCREATEDSHCUT = "create data shortcut";
        public const string FEATURE_TRACKING_CMD_REFCREATEDSHCUTREF = "create data shortcut reference";
        public const string FEATURE_TRACKING_CMD_REFREMOVEDSHCUT = "remove data shortcut";
        public const string FEATURE_TRACKING_CMD_REFSYNCDSHCUT = "synchronize data shortcut";
        public const string FEATURE_TRACKING_CMD_REFSYNCDSHCUTREFS = "synchronize data shortcut references";
        public const string FEATURE_TRACKING_CMD_REFRESHDSHCUTPRJ = "refresh data shortcut project";
        public const string FEATURE_TRACKING_CMD_IMPORTDSHCUTPRJ = "import data shortcut project";
        public const string FEATURE_TRACKING_CMD_EXPORTDSHCUTPRJ = "export data shortcut project";
        /// <summary>
        /// The two pipe network catalog values are the last lowercase phrases before the group
        /// below. From eTransmit through CreateMapping, every value is a single word without
        /// spaces.
        /// </summary>
        public const string FEATURE_TRACKING_CMD_IMPORTPIPES = "import pipe network catalog";
        public const string FEATURE_TRACKING_CMD_SAVEPIPES = "save pipe network catalog";
        
        /// <summary>
        /// Most publish values are 'Publish' followed by a format or target; UsingVersionOnPublish
        /// does not start with that prefix.
        /// </summary>
        public const string FEATURE_TRACKING_CMD_ETRANSMIT = "eTransmit";
        public const string FEATURE_TRACKING_CMD_DETACH = "DetachFromCentral";
        public const string FEATURE_TRACKING_CMD_PUBLISHPDF = "PublishPDF";
        public const string FEATURE_TRACKING_CMD_PUBLISHDWG = "PublishDWG";
        public const string FEATURE_TRACKING_CMD_PUBLISHRFA = "PublishRFA";
        public const string FEATURE_TRACKING_CMD_PUBLISHIMPR = "PublishIMPR";
        public const string FEATURE_TRACKING_CMD_PUBLISHREPORT = "PublishReport";
        public const string FEATURE_TRACKING_CMD_VERSIONPUBLISH = "UsingVersionOnPublish";

        public const string FEATURE_TRACKING_CMD_LINKFROMPW = "LinkFromProjectWise";
        public const string FEATURE_TRACKING_CMD_LOADRFA = "LoadRFA";
        public const string FEATURE_TRACKING_CMD_IMPORT = "Import";

        public const string FEATURE_TRACKING_CMD_OPENITEM = "OpenItem";
        public const string FEATURE_TRACKING_CMD_LINKFROMSHARE = "LinkFromShare";

        /// <summary>
        /// In this create/load pair and the one below, the values end in 'PW' or 'Share', which
        /// differs from the _PWDI and _PS suffixes on the constant names.
        /// </summary>
        public const string FEATURE_TRACKING_CMD_CREATEPRJ_PWDI = "CreateProjectPW";
        public const string FEATURE_TRACKING_CMD_LOADPRJ_PWDI = "LoadProjectPW";

        public const string FEATURE_TRACKING_CMD_CREATEPRJ_PS = "CreateProjectShare";
        public const string FEATURE_TRACKING_CMD_LOADPRJ_PS = "LoadProjectShare";

        public const string FEATURE_TRACKING_CMD_CREATELOC = "CreateLocation";
        public const string FEATURE_TRACKING_CMD_CREATEITEM = "CreateItem";
        public const string FEATURE_TRACKING_CMD_CREATEMAPPING = "CreateMapping";

        public const string FEATURE_TRACKING_CMD_INSERTURL = "insert URL";
        public const string FEATURE_TRACKING_CMD_EXPORTATTACHMENT = "export attachment";

        /// <summary>
        /// Eight version labels: each of 2016, 2019, 2021 and 365 appears once as 64-bit and once
        /// as 32-bit, with the version placed between 'version ' and the bitness.
        /// </summary>
        public const string FEATURE_TRACKING_CMD_OFFICE2016_64 = "version 2016 64-bit";
        public const string FEATURE_TRACKING_CMD_OFFICE2016_32 = "version 2016 32-bit";
        public const string FEATURE_TRACKING_CMD_OFFICE2019_64 = "version 2019 64-bit";
        public const string FEATURE_TRACKING_CMD_OFFICE2019_32 = "version 2019 32-bit";
        public const string FEATURE_TRACKING_CMD_OFFICE2021_64 = "version 2021 64-bit";
        public const string FEATURE_TRACKING_CMD_OFFICE2021_32 = "version 2021 32-bit";
        public const string FEATURE_TRACKING_CMD_OFFICE365_64 = "version 365 64-bit";
        public const string FEATURE_TRACKING_CMD_OFFICE365_32 = "version 365 32-bit";
    }

}
