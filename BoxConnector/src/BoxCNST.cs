namespace BoxConnector
{
    /// <summary>
    /// The Box tables that have a column list; SELS keys its TableToSelector map by these names.
    /// </summary>
    internal static class BoxCNST
    {
        internal enum Methods
        {
            ListFilesAndFolders,
            FolderInfo,
            Collaborations,
            FileInfo,
            FileVersions,
            FileComments,
            FileTasks,
            UserEvents,
            EnterpriseEvents,
            Search,
            Users,
            Groups,
            Trash
        }
    }

    /// <summary>
    /// The table names under which SELS.cs's field initializers key its map; SELS.StaticConstructor.cs's static
    /// constructor then builds the current map under the same names.
    /// </summary>
    internal static class Globals
    {
        internal const string TBL_BOX_FOLDERITEMS = nameof(BoxCNST.Methods.ListFilesAndFolders);
        internal const string TBL_BOX_FOLDERINFO = nameof(BoxCNST.Methods.FolderInfo);
        internal const string TBL_BOX_FOLDERCOLLABORATIONS = nameof(BoxCNST.Methods.Collaborations);
        internal const string TBL_BOX_FILEINFO = nameof(BoxCNST.Methods.FileInfo);
        internal const string TBL_BOX_FILEVERSIONS = nameof(BoxCNST.Methods.FileVersions);
        internal const string TBL_BOX_FILECOMMENTS = nameof(BoxCNST.Methods.FileComments);
        internal const string TBL_BOX_FILETASKS = nameof(BoxCNST.Methods.FileTasks);
        internal const string TBL_BOX_user_Events = nameof(BoxCNST.Methods.UserEvents);
        internal const string TBL_BOX_enterprise_Events = nameof(BoxCNST.Methods.EnterpriseEvents);
        internal const string TBL_BOX_SEARCHRESULTS = nameof(BoxCNST.Methods.Search);
        internal const string TBL_BOX_USERS = nameof(BoxCNST.Methods.Users);
        internal const string TBL_BOX_GROUPS = nameof(BoxCNST.Methods.Groups);
        internal const string TBL_BOX_TRASHITEMS = nameof(BoxCNST.Methods.Trash);
    }
}
