/*
 * Gives names to the integer ids of launcher text, through static fields only, with no methods or
 * instance state. A caller reads a field by name, so the numbers themselves matter only where they
 * are matched against the stored text.
 */
namespace Valdemex.Localization
{
     /// <summary>
     /// Ids run from 4554 to 4576 with no gaps but are declared out of order. Being static readonly
     /// rather than const, they are read at run time instead of compiled into callers.
     /// </summary>
     internal sealed class StringId
    {
        public static readonly int LAUNCHER_PATCHING = 4558;
        public static readonly int LAUNCHER_CONNECTINGSERVER = 4559;
        public static readonly int LAUNCHER_DECOMPRESSING = 4557;
        public static readonly int LAUNCHER_DOWNLOADING = 4556;
        public static readonly int LAUNCHER_GAMETITLE = 4555;
        public static readonly int LAUNCHER_LAUNCHER_TITLE = 4554;
        public static readonly int LAUNCHER_PATCHINGFAILED = 4565;
        public static readonly int LAUNCHER_SETUP_DELETEFAILEDRETRYPROMPT = 4561;
        public static readonly int LAUNCHER_SETUP_ERRORPATCHINGRETRYPROMPT = 4564;
        public static readonly int LAUNCHER_SETUP_INSUFFICIENTDISKSPACERETRYPROMPT = 4563;
        public static readonly int LAUNCHER_UCASE_NO = 4566;
        /// <summary>
        /// Yes and no are not neighbours: yes is 4562 and no is 4566, with two retry prompts
        /// between them.
        /// </summary>
        public static readonly int LAUNCHER_UCASE_YES = 4562;
        public static readonly int LAUNCHER_UNABLECONNECTSERVER = 4560;
        /// <summary>
        /// The auto-update ids, 4567 to 4576, are declared in ascending order, unlike the ids above
        /// them.
        /// </summary>
        public static readonly int LAUNCHER_AUTOUPDATE_CHECKING = 4567;
        public static readonly int LAUNCHER_AUTOUPDATE_DOWNLOADING = 4568;
        public static readonly int LAUNCHER_AUTOUPDATE_EXTRACTING = 4569;
        public static readonly int LAUNCHER_AUTOUPDATE_INSTALLING = 4570;
        public static readonly int LAUNCHER_AUTOUPDATE_NEEDRESTART = 4571;
        public static readonly int LAUNCHER_AUTOUPDATE_UPTODATE = 4572;
        public static readonly int LAUNCHER_AUTOUPDATE_UPDATEAVAILABLE = 4573;
        public static readonly int LAUNCHER_AUTOUPDATE_SUCCESSFUL = 4574;
        public static readonly int LAUNCHER_AUTOUPDATE_READYTOINSTALL = 4575;
        public static readonly int LAUNCHER_AUTOUPDATE_INFO = 4576;
    }
}
