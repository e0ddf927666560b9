namespace Rescources {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class DalvoniaRes {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal DalvoniaRes() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Rescources.DalvoniaRes", typeof(DalvoniaRes).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string ABOUT_TITLE {
            get {
                return ResourceManager.GetString("ABOUT_TITLE", resourceCulture);
            }
        }
        
        internal static string ACCEPT {
            get {
                return ResourceManager.GetString("ACCEPT", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap ACTION_NOW {
            get {
                object obj = ResourceManager.GetObject("ACTION_NOW", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string ACTIVATING {
            get {
                return ResourceManager.GetString("ACTIVATING", resourceCulture);
            }
        }
        
        internal static string ADD_BUTTON {
            get {
                return ResourceManager.GetString("ADD_BUTTON", resourceCulture);
            }
        }
        
        internal static string ADD_COLD_STORAGE {
            get {
                return ResourceManager.GetString("ADD_COLD_STORAGE", resourceCulture);
            }
        }
        
        internal static string ADD_FILE {
            get {
                return ResourceManager.GetString("ADD_FILE", resourceCulture);
            }
        }
        
        internal static string ADD_FILTER {
            get {
                return ResourceManager.GetString("ADD_FILTER", resourceCulture);
            }
        }
        
        internal static string ADD_FOLDER {
            get {
                return ResourceManager.GetString("ADD_FOLDER", resourceCulture);
            }
        }
        
        internal static string ADD_RULE {
            get {
                return ResourceManager.GetString("ADD_RULE", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap ADVANCED_SETTINGS_ICON {
            get {
                object obj = ResourceManager.GetObject("ADVANCED_SETTINGS_ICON", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string AGO {
            get {
                return ResourceManager.GetString("AGO", resourceCulture);
            }
        }
        
        internal static string ALL_SEL {
            get {
                return ResourceManager.GetString("ALL_SEL", resourceCulture);
            }
        }
        
        internal static string ALLOW_HIDDEN {
            get {
                return ResourceManager.GetString("ALLOW_HIDDEN", resourceCulture);
            }
        }
        
        internal static string ALREADY_INCLUDED {
            get {
                return ResourceManager.GetString("ALREADY_INCLUDED", resourceCulture);
            }
        }
        
        internal static string AM {
            get {
                return ResourceManager.GetString("AM", resourceCulture);
            }
        }
        
        internal static string APP_TITLE {
            get {
                return ResourceManager.GetString("APP_TITLE", resourceCulture);
            }
        }
        
        internal static string APP_WINDOW_NAME {
            get {
                return ResourceManager.GetString("APP_WINDOW_NAME", resourceCulture);
            }
        }
        
        internal static string AVAILABLE_INSTANT_STORAGE {
            get {
                return ResourceManager.GetString("AVAILABLE_INSTANT_STORAGE", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap AWS_LOGO {
            get {
                object obj = ResourceManager.GetObject("AWS_LOGO", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string BACKUP_EVERY {
            get {
                return ResourceManager.GetString("BACKUP_EVERY", resourceCulture);
            }
        }
        
        internal static string BACKUP_INTERVAL {
            get {
                return ResourceManager.GetString("BACKUP_INTERVAL", resourceCulture);
            }
        }
        
        internal static string BACKUP_SCHEDULE {
            get {
                return ResourceManager.GetString("BACKUP_SCHEDULE", resourceCulture);
            }
        }
        
        internal static string BACKUP_SCHEDULE_1 {
            get {
                return ResourceManager.GetString("BACKUP_SCHEDULE_1", resourceCulture);
            }
        }
        
        internal static string BACKUP_SCHEDULE_INTERVAL {
            get {
                return ResourceManager.GetString("BACKUP_SCHEDULE_INTERVAL", resourceCulture);
            }
        }
        
        internal static string BACKUP_SCHEDULE_INTERVAL2 {
            get {
                return ResourceManager.GetString("BACKUP_SCHEDULE_INTERVAL2", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap BANDWIDTH {
            get {
                object obj = ResourceManager.GetObject("BANDWIDTH", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string BANDWIDTH_THROTTLING {
            get {
                return ResourceManager.GetString("BANDWIDTH_THROTTLING", resourceCulture);
            }
        }
        
        internal static string BOOKMARKS {
            get {
                return ResourceManager.GetString("BOOKMARKS", resourceCulture);
            }
        }
        
        internal static string BOOKS {
            get {
                return ResourceManager.GetString("BOOKS", resourceCulture);
            }
        }
        
        internal static string BOOKS_CHECKBOX {
            get {
                return ResourceManager.GetString("BOOKS_CHECKBOX", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap BROWSER_BREADCRUMB_NAV {
            get {
                object obj = ResourceManager.GetObject("BROWSER_BREADCRUMB_NAV", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string BROWSER_BREADCRUMB_ROOT {
            get {
                return ResourceManager.GetString("BROWSER_BREADCRUMB_ROOT", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap BROWSER_ROOT_IMG {
            get {
                object obj = ResourceManager.GetObject("BROWSER_ROOT_IMG", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string BTN_BACK {
            get {
                return ResourceManager.GetString("BTN_BACK", resourceCulture);
            }
        }
        
        internal static string BTN_Finish {
            get {
                return ResourceManager.GetString("BTN_Finish", resourceCulture);
            }
        }
        
        internal static string BTN_NEXT {
            get {
                return ResourceManager.GetString("BTN_NEXT", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap BTN_REFRESH {
            get {
                object obj = ResourceManager.GetObject("BTN_REFRESH", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string BUILD_NUMBER {
            get {
                return ResourceManager.GetString("BUILD_NUMBER", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap BUY_CART {
            get {
                object obj = ResourceManager.GetObject("BUY_CART", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string BUY_MORE {
            get {
                return ResourceManager.GetString("BUY_MORE", resourceCulture);
            }
        }
        
        internal static string BYTE {
            get {
                return ResourceManager.GetString("BYTE", resourceCulture);
            }
        }
        
        internal static string CALCULATING {
            get {
                return ResourceManager.GetString("CALCULATING", resourceCulture);
            }
        }
        
        internal static string CANCEL {
            get {
                return ResourceManager.GetString("CANCEL", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap CANCEL_MINI {
            get {
                object obj = ResourceManager.GetObject("CANCEL_MINI", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap CANCEL_UI_BUTTON {
            get {
                object obj = ResourceManager.GetObject("CANCEL_UI_BUTTON", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap CES_STOP_SRV {
            get {
                object obj = ResourceManager.GetObject("CES_STOP_SRV", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string CHECKINGINTERNET {
            get {
                return ResourceManager.GetString("CHECKINGINTERNET", resourceCulture);
            }
        }
        
        internal static string CLEAR_ALL {
            get {
                return ResourceManager.GetString("CLEAR_ALL", resourceCulture);
            }
        }
        
        internal static string CLICK_HERE {
            get {
                return ResourceManager.GetString("CLICK_HERE", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap CLOUD_LOADER {
            get {
                object obj = ResourceManager.GetObject("CLOUD_LOADER", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap CLOUD_LOGO {
            get {
                object obj = ResourceManager.GetObject("CLOUD_LOGO", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap CLOUD_LOGO_SIGNUP {
            get {
                object obj = ResourceManager.GetObject("CLOUD_LOGO_SIGNUP", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Icon CLOUD_MAIN {
            get {
                object obj = ResourceManager.GetObject("CLOUD_MAIN", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap CLOUD_SS_LOADER {
            get {
                object obj = ResourceManager.GetObject("CLOUD_SS_LOADER", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string COLD_STORAGE {
            get {
                return ResourceManager.GetString("COLD_STORAGE", resourceCulture);
            }
        }
        
        internal static string COLD_STORAGE_ADD_FOLDERS_DESC {
            get {
                return ResourceManager.GetString("COLD_STORAGE_ADD_FOLDERS_DESC", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap COLD_STORAGE_ICON_LARGE {
            get {
                object obj = ResourceManager.GetObject("COLD_STORAGE_ICON_LARGE", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap COLD_STORAGE_ICON_MED {
            get {
                object obj = ResourceManager.GetObject("COLD_STORAGE_ICON_MED", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap COLD_STORAGE_ICON_SMALL {
            get {
                object obj = ResourceManager.GetObject("COLD_STORAGE_ICON_SMALL", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string COLD_STORAGE_STATUS {
            get {
                return ResourceManager.GetString("COLD_STORAGE_STATUS", resourceCulture);
            }
        }
        
        internal static string COLD_STORAGE_TEXT {
            get {
                return ResourceManager.GetString("COLD_STORAGE_TEXT", resourceCulture);
            }
        }
        
        internal static string COLD_STORAGE_TEXT_2 {
            get {
                return ResourceManager.GetString("COLD_STORAGE_TEXT_2", resourceCulture);
            }
        }
        
        internal static string COLD_STORAGE_TEXT_3 {
            get {
                return ResourceManager.GetString("COLD_STORAGE_TEXT_3", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap COLDSTORAGE_ICO_LIST {
            get {
                object obj = ResourceManager.GetObject("COLDSTORAGE_ICO_LIST", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap COLLAPSE_CONTROL {
            get {
                object obj = ResourceManager.GetObject("COLLAPSE_CONTROL", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string CONFIRM_OPTIONS {
            get {
                return ResourceManager.GetString("CONFIRM_OPTIONS", resourceCulture);
            }
        }
        
        internal static string CONFIRM_PASSWORD {
            get {
                return ResourceManager.GetString("CONFIRM_PASSWORD", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap CONGRATS {
            get {
                object obj = ResourceManager.GetObject("CONGRATS", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string COPYRIGHTS {
            get {
                return ResourceManager.GetString("COPYRIGHTS", resourceCulture);
            }
        }
        
        internal static string CREATE_ACCOUNT {
            get {
                return ResourceManager.GetString("CREATE_ACCOUNT", resourceCulture);
            }
        }
        
        internal static string CUSTOMIZED_FOR {
            get {
                return ResourceManager.GetString("CUSTOMIZED_FOR", resourceCulture);
            }
        }
        
        internal static string CUTOMIZE_DALVONIA {
            get {
                return ResourceManager.GetString("CUTOMIZE_DALVONIA", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap DASH_LOADER {
            get {
                object obj = ResourceManager.GetObject("DASH_LOADER", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap DASH_LOADER_WHITE {
            get {
                object obj = ResourceManager.GetObject("DASH_LOADER_WHITE", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string DASH_STAT_SMART {
            get {
                return ResourceManager.GetString("DASH_STAT_SMART", resourceCulture);
            }
        }
        
        internal static string DASH_STAT_TURBO {
            get {
                return ResourceManager.GetString("DASH_STAT_TURBO", resourceCulture);
            }
        }
        
        internal static string DATA_SELECTION {
            get {
                return ResourceManager.GetString("DATA_SELECTION", resourceCulture);
            }
        }
        
        internal static string DATA_SELECTION_TEXT {
            get {
                return ResourceManager.GetString("DATA_SELECTION_TEXT", resourceCulture);
            }
        }
        
        internal static string DAYS {
            get {
                return ResourceManager.GetString("DAYS", resourceCulture);
            }
        }
        
        internal static string DELETE_BUTTON {
            get {
                return ResourceManager.GetString("DELETE_BUTTON", resourceCulture);
            }
        }
        
        internal static string DESC {
            get {
                return ResourceManager.GetString("DESC", resourceCulture);
            }
        }
        
        internal static string DESKTOP {
            get {
                return ResourceManager.GetString("DESKTOP", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap DESKTOP_ICO_LIST {
            get {
                object obj = ResourceManager.GetObject("DESKTOP_ICO_LIST", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string DISABLE_LOG {
            get {
                return ResourceManager.GetString("DISABLE_LOG", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap DOCS_ICO_LIST {
            get {
                object obj = ResourceManager.GetObject("DOCS_ICO_LIST", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string DOCUMENTS {
            get {
                return ResourceManager.GetString("DOCUMENTS", resourceCulture);
            }
        }
        
        internal static string DONE {
            get {
                return ResourceManager.GetString("DONE", resourceCulture);
            }
        }
        
        internal static string DONT_HAVE_DALVONIA {
            get {
                return ResourceManager.GetString("DONT_HAVE_DALVONIA", resourceCulture);
            }
        }
        
        internal static string DONT_SHOW_THIS_AGAIN {
            get {
                return ResourceManager.GetString("DONT_SHOW_THIS_AGAIN", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap DS_ICON {
            get {
                object obj = ResourceManager.GetObject("DS_ICON", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string EDIT_BUTTON {
            get {
                return ResourceManager.GetString("EDIT_BUTTON", resourceCulture);
            }
        }
        
        internal static string EDIT_DATA_EXTENSIONS {
            get {
                return ResourceManager.GetString("EDIT_DATA_EXTENSIONS", resourceCulture);
            }
        }
        
        internal static string EDIT_EXT {
            get {
                return ResourceManager.GetString("EDIT_EXT", resourceCulture);
            }
        }
        
        internal static string EDIT_FILTER {
            get {
                return ResourceManager.GetString("EDIT_FILTER", resourceCulture);
            }
        }
        
        internal static string EDIT_SMART_SELECTIONS_EXT {
            get {
                return ResourceManager.GetString("EDIT_SMART_SELECTIONS_EXT", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap EDIT_SS_BUTTON {
            get {
                object obj = ResourceManager.GetObject("EDIT_SS_BUTTON", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string EDIT_SS_DESC {
            get {
                return ResourceManager.GetString("EDIT_SS_DESC", resourceCulture);
            }
        }
        
        internal static string EMAIL {
            get {
                return ResourceManager.GetString("EMAIL", resourceCulture);
            }
        }
        
        internal static string ENABLE_AUTO_EXCLUDE {
            get {
                return ResourceManager.GetString("ENABLE_AUTO_EXCLUDE", resourceCulture);
            }
        }
        
        internal static string ENABLE_BATTERY_DESC {
            get {
                return ResourceManager.GetString("ENABLE_BATTERY_DESC", resourceCulture);
            }
        }
        
        internal static string ENABLE_BATTERY_MODE {
            get {
                return ResourceManager.GetString("ENABLE_BATTERY_MODE", resourceCulture);
            }
        }
        
        internal static string ENABLE_CONTEXT_MENU {
            get {
                return ResourceManager.GetString("ENABLE_CONTEXT_MENU", resourceCulture);
            }
        }
        
        internal static string ENABLE_GAME_DESC {
            get {
                return ResourceManager.GetString("ENABLE_GAME_DESC", resourceCulture);
            }
        }
        
        internal static string ENABLE_GAME_MODE {
            get {
                return ResourceManager.GetString("ENABLE_GAME_MODE", resourceCulture);
            }
        }
        
        internal static string ENABLE_LOG {
            get {
                return ResourceManager.GetString("ENABLE_LOG", resourceCulture);
            }
        }
        
        internal static string ENABLE_RAW_PROCESSING {
            get {
                return ResourceManager.GetString("ENABLE_RAW_PROCESSING", resourceCulture);
            }
        }
        
        internal static string ENABLE_RAW_PROCESSING_TIP {
            get {
                return ResourceManager.GetString("ENABLE_RAW_PROCESSING_TIP", resourceCulture);
            }
        }
        
        internal static string ENABLE_THROTTLING {
            get {
                return ResourceManager.GetString("ENABLE_THROTTLING", resourceCulture);
            }
        }
        
        internal static string ENABLE_THROTTLING_SCHEDULE {
            get {
                return ResourceManager.GetString("ENABLE_THROTTLING_SCHEDULE", resourceCulture);
            }
        }
        
        internal static string END {
            get {
                return ResourceManager.GetString("END", resourceCulture);
            }
        }
        
        internal static string ENTER_PASSWORD {
            get {
                return ResourceManager.GetString("ENTER_PASSWORD", resourceCulture);
            }
        }
        
        internal static string ENTER_PASSWORD_TITLE {
            get {
                return ResourceManager.GetString("ENTER_PASSWORD_TITLE", resourceCulture);
            }
        }
        
        internal static string ERR_INVALID_EMAIL {
            get {
                return ResourceManager.GetString("ERR_INVALID_EMAIL", resourceCulture);
            }
        }
        
        internal static string ERR_INVALID_FULL_NAME {
            get {
                return ResourceManager.GetString("ERR_INVALID_FULL_NAME", resourceCulture);
            }
        }
        
        internal static string ERR_INVALID_PASSWORD {
            get {
                return ResourceManager.GetString("ERR_INVALID_PASSWORD", resourceCulture);
            }
        }
        
        internal static string ERR_INVALID_PASSWORD_EX {
            get {
                return ResourceManager.GetString("ERR_INVALID_PASSWORD_EX", resourceCulture);
            }
        }
        
        internal static string ERR_INVALID_SS_EXT_STRING {
            get {
                return ResourceManager.GetString("ERR_INVALID_SS_EXT_STRING", resourceCulture);
            }
        }
        
        internal static string ERR_NO_ITEMS_IN_VIEW {
            get {
                return ResourceManager.GetString("ERR_NO_ITEMS_IN_VIEW", resourceCulture);
            }
        }
        
        internal static string ERR_NO_MACHINES {
            get {
                return ResourceManager.GetString("ERR_NO_MACHINES", resourceCulture);
            }
        }
        
        internal static string ERR_NO_PASSWORD {
            get {
                return ResourceManager.GetString("ERR_NO_PASSWORD", resourceCulture);
            }
        }
        
        internal static string ERR_ONLINE_ACCOUNT_ARCHIVED {
            get {
                return ResourceManager.GetString("ERR_ONLINE_ACCOUNT_ARCHIVED", resourceCulture);
            }
        }
        
        internal static string ERR_ONLINE_ACCOUNT_DELETED {
            get {
                return ResourceManager.GetString("ERR_ONLINE_ACCOUNT_DELETED", resourceCulture);
            }
        }
        
        internal static string ERR_ONLINE_ACCOUNT_EXPIRED {
            get {
                return ResourceManager.GetString("ERR_ONLINE_ACCOUNT_EXPIRED", resourceCulture);
            }
        }
        
        internal static string ERR_ONLINE_ACCOUNT_SUSPENDED {
            get {
                return ResourceManager.GetString("ERR_ONLINE_ACCOUNT_SUSPENDED", resourceCulture);
            }
        }
        
        internal static string ERR_ONLINE_AUTHENTICATION {
            get {
                return ResourceManager.GetString("ERR_ONLINE_AUTHENTICATION", resourceCulture);
            }
        }
        
        internal static string ERR_ONLINE_SUB_ARCHIVED {
            get {
                return ResourceManager.GetString("ERR_ONLINE_SUB_ARCHIVED", resourceCulture);
            }
        }
        
        internal static string ERR_ONLINE_SUB_DELETED {
            get {
                return ResourceManager.GetString("ERR_ONLINE_SUB_DELETED", resourceCulture);
            }
        }
        
        internal static string ERR_PASS_LENGTH {
            get {
                return ResourceManager.GetString("ERR_PASS_LENGTH", resourceCulture);
            }
        }
        
        internal static string ERR_PASSWORD_MISMATCH {
            get {
                return ResourceManager.GetString("ERR_PASSWORD_MISMATCH", resourceCulture);
            }
        }
        
        internal static string ERR_USER_ALREADY_EXIST {
            get {
                return ResourceManager.GetString("ERR_USER_ALREADY_EXIST", resourceCulture);
            }
        }
        
        internal static string EXA_BYTES {
            get {
                return ResourceManager.GetString("EXA_BYTES", resourceCulture);
            }
        }
        
        internal static string EXA_INFO {
            get {
                return ResourceManager.GetString("EXA_INFO", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap EXPAND_CONTROL {
            get {
                object obj = ResourceManager.GetObject("EXPAND_CONTROL", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string EXT_REQUIRED {
            get {
                return ResourceManager.GetString("EXT_REQUIRED", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap FILE_ICON {
            get {
                object obj = ResourceManager.GetObject("FILE_ICON", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string FILEFILTERS {
            get {
                return ResourceManager.GetString("FILEFILTERS", resourceCulture);
            }
        }
        
        internal static string FILEFILTERS_DES {
            get {
                return ResourceManager.GetString("FILEFILTERS_DES", resourceCulture);
            }
        }
        
        internal static string FILEFILTERS_PATH {
            get {
                return ResourceManager.GetString("FILEFILTERS_PATH", resourceCulture);
            }
        }
        
        internal static string FILTER {
            get {
                return ResourceManager.GetString("FILTER", resourceCulture);
            }
        }
        
        internal static string FILTER_ALL {
            get {
                return ResourceManager.GetString("FILTER_ALL", resourceCulture);
            }
        }
        
        internal static string FILTER_ALL_DESC {
            get {
                return ResourceManager.GetString("FILTER_ALL_DESC", resourceCulture);
            }
        }
        
        internal static string FILTERS_DATE {
            get {
                return ResourceManager.GetString("FILTERS_DATE", resourceCulture);
            }
        }
        
        internal static string FILTERS_EXCLUDE {
            get {
                return ResourceManager.GetString("FILTERS_EXCLUDE", resourceCulture);
            }
        }
        
        internal static string FILTERS_INCLUDE {
            get {
                return ResourceManager.GetString("FILTERS_INCLUDE", resourceCulture);
            }
        }
        
        internal static string FILTERS_INCLUDE_DES {
            get {
                return ResourceManager.GetString("FILTERS_INCLUDE_DES", resourceCulture);
            }
        }
        
        internal static string FILTERS_REG_CHK {
            get {
                return ResourceManager.GetString("FILTERS_REG_CHK", resourceCulture);
            }
        }
        
        internal static string FILTERS_REG_EXP {
            get {
                return ResourceManager.GetString("FILTERS_REG_EXP", resourceCulture);
            }
        }
        
        internal static string FILTERS_SIZE {
            get {
                return ResourceManager.GetString("FILTERS_SIZE", resourceCulture);
            }
        }
        
        internal static string FINANIAL {
            get {
                return ResourceManager.GetString("FINANIAL", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap FOLDER_ICON {
            get {
                object obj = ResourceManager.GetObject("FOLDER_ICON", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string FORGETPASS_DALVONIA {
            get {
                return ResourceManager.GetString("FORGETPASS_DALVONIA", resourceCulture);
            }
        }
        
        internal static string FRI {
            get {
                return ResourceManager.GetString("FRI", resourceCulture);
            }
        }
        
        internal static string FROM {
            get {
                return ResourceManager.GetString("FROM", resourceCulture);
            }
        }
        
        internal static string FULLNAME {
            get {
                return ResourceManager.GetString("FULLNAME", resourceCulture);
            }
        }
        
        internal static string ZENMEVIO {
            get {
                return ResourceManager.GetString("ZENMEVIO", resourceCulture);
            }
        }
        
        internal static string GIGA_BYTE {
            get {
                return ResourceManager.GetString("GIGA_BYTE", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap GREEN_TICK {
            get {
                object obj = ResourceManager.GetObject("GREEN_TICK", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap HELP_DISABLED {
            get {
                object obj = ResourceManager.GetObject("HELP_DISABLED", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap HELP_ICON_SMALL {
            get {
                object obj = ResourceManager.GetObject("HELP_ICON_SMALL", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap HOME_DISABLED {
            get {
                object obj = ResourceManager.GetObject("HOME_DISABLED", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string HOURS {
            get {
                return ResourceManager.GetString("HOURS", resourceCulture);
            }
        }
        
        internal static string HOW_OFTEN {
            get {
                return ResourceManager.GetString("HOW_OFTEN", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap HYBRID_BLACK {
            get {
                object obj = ResourceManager.GetObject("HYBRID_BLACK", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap HYBRID_BLUE {
            get {
                object obj = ResourceManager.GetObject("HYBRID_BLUE", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Icon ICO_CLOUD_NORMAL {
            get {
                object obj = ResourceManager.GetObject("ICO_CLOUD_NORMAL", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon ICO_RESTORE_ANIM1 {
            get {
                object obj = ResourceManager.GetObject("ICO_RESTORE_ANIM1", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon ICO_RESTORE_ANIM10 {
            get {
                object obj = ResourceManager.GetObject("ICO_RESTORE_ANIM10", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon ICO_RESTORE_ANIM11 {
            get {
                object obj = ResourceManager.GetObject("ICO_RESTORE_ANIM11", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon ICO_RESTORE_ANIM12 {
            get {
                object obj = ResourceManager.GetObject("ICO_RESTORE_ANIM12", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon ICO_RESTORE_ANIM2 {
            get {
                object obj = ResourceManager.GetObject("ICO_RESTORE_ANIM2", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon ICO_RESTORE_ANIM3 {
            get {
                object obj = ResourceManager.GetObject("ICO_RESTORE_ANIM3", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon ICO_RESTORE_ANIM4 {
            get {
                object obj = ResourceManager.GetObject("ICO_RESTORE_ANIM4", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon ICO_RESTORE_ANIM5 {
            get {
                object obj = ResourceManager.GetObject("ICO_RESTORE_ANIM5", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon ICO_RESTORE_ANIM6 {
            get {
                object obj = ResourceManager.GetObject("ICO_RESTORE_ANIM6", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon ICO_RESTORE_ANIM7 {
            get {
                object obj = ResourceManager.GetObject("ICO_RESTORE_ANIM7", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon ICO_RESTORE_ANIM8 {
            get {
                object obj = ResourceManager.GetObject("ICO_RESTORE_ANIM8", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon ICO_RESTORE_ANIM9 {
            get {
                object obj = ResourceManager.GetObject("ICO_RESTORE_ANIM9", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon ICO_RESTORE_MAIN {
            get {
                object obj = ResourceManager.GetObject("ICO_RESTORE_MAIN", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon ICO_RESTORE_NORMAL {
            get {
                object obj = ResourceManager.GetObject("ICO_RESTORE_NORMAL", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon ICO_DALVONIA_ANIM1 {
            get {
                object obj = ResourceManager.GetObject("ICO_DALVONIA_ANIM1", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon ICO_DALVONIA_ANIM10 {
            get {
                object obj = ResourceManager.GetObject("ICO_DALVONIA_ANIM10", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon ICO_DALVONIA_ANIM11 {
            get {
                object obj = ResourceManager.GetObject("ICO_DALVONIA_ANIM11", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon ICO_DALVONIA_ANIM12 {
            get {
                object obj = ResourceManager.GetObject("ICO_DALVONIA_ANIM12", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon ICO_DALVONIA_ANIM2 {
            get {
                object obj = ResourceManager.GetObject("ICO_DALVONIA_ANIM2", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon ICO_DALVONIA_ANIM3 {
            get {
                object obj = ResourceManager.GetObject("ICO_DALVONIA_ANIM3", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon ICO_DALVONIA_ANIM4 {
            get {
                object obj = ResourceManager.GetObject("ICO_DALVONIA_ANIM4", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon ICO_DALVONIA_ANIM5 {
            get {
                object obj = ResourceManager.GetObject("ICO_DALVONIA_ANIM5", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon ICO_DALVONIA_ANIM6 {
            get {
                object obj = ResourceManager.GetObject("ICO_DALVONIA_ANIM6", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon ICO_DALVONIA_ANIM7 {
            get {
                object obj = ResourceManager.GetObject("ICO_DALVONIA_ANIM7", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon ICO_DALVONIA_ANIM8 {
            get {
                object obj = ResourceManager.GetObject("ICO_DALVONIA_ANIM8", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon ICO_DALVONIA_ANIM9 {
            get {
                object obj = ResourceManager.GetObject("ICO_DALVONIA_ANIM9", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon ICO_DALVONIA_EXCL {
            get {
                object obj = ResourceManager.GetObject("ICO_DALVONIA_EXCL", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon ICO_DALVONIA_PAUSE {
            get {
                object obj = ResourceManager.GetObject("ICO_DALVONIA_PAUSE", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon ICO_DALVONIA_PROTECTED {
            get {
                object obj = ResourceManager.GetObject("ICO_DALVONIA_PROTECTED", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static string ID_CANCEL {
            get {
                return ResourceManager.GetString("ID_CANCEL", resourceCulture);
            }
        }
        
        internal static string ID_LATER {
            get {
                return ResourceManager.GetString("ID_LATER", resourceCulture);
            }
        }
        
        internal static string ID_OK {
            get {
                return ResourceManager.GetString("ID_OK", resourceCulture);
            }
        }
        
        internal static string IDS_ABORT_JOBS {
            get {
                return ResourceManager.GetString("IDS_ABORT_JOBS", resourceCulture);
            }
        }
        
        internal static string IDS_ABORT_PREV_CS_JOBS_INFO {
            get {
                return ResourceManager.GetString("IDS_ABORT_PREV_CS_JOBS_INFO", resourceCulture);
            }
        }
        
        internal static string IDS_ABORT_VERIFY {
            get {
                return ResourceManager.GetString("IDS_ABORT_VERIFY", resourceCulture);
            }
        }
        
        internal static string IDS_ABORTING {
            get {
                return ResourceManager.GetString("IDS_ABORTING", resourceCulture);
            }
        }
        
        internal static string IDS_ACCEPTLICENSE {
            get {
                return ResourceManager.GetString("IDS_ACCEPTLICENSE", resourceCulture);
            }
        }
        
        internal static string IDS_ACTIVATION_CODE {
            get {
                return ResourceManager.GetString("IDS_ACTIVATION_CODE", resourceCulture);
            }
        }
        
        internal static string IDS_ADD_MANUAL_WIFI {
            get {
                return ResourceManager.GetString("IDS_ADD_MANUAL_WIFI", resourceCulture);
            }
        }
        
        internal static string IDS_ADD_NETWORK {
            get {
                return ResourceManager.GetString("IDS_ADD_NETWORK", resourceCulture);
            }
        }
        
        internal static string IDS_ADD_NETWORK_TITLE {
            get {
                return ResourceManager.GetString("IDS_ADD_NETWORK_TITLE", resourceCulture);
            }
        }
        
        internal static string IDS_ADD_SMARTSELECTION {
            get {
                return ResourceManager.GetString("IDS_ADD_SMARTSELECTION", resourceCulture);
            }
        }
        
        internal static string IDS_ADJUST_QUOAT {
            get {
                return ResourceManager.GetString("IDS_ADJUST_QUOAT", resourceCulture);
            }
        }
        
        internal static string IDS_ADJUST_SPEED {
            get {
                return ResourceManager.GetString("IDS_ADJUST_SPEED", resourceCulture);
            }
        }
        
        internal static string IDS_ADVANCED_OPTIONS {
            get {
                return ResourceManager.GetString("IDS_ADVANCED_OPTIONS", resourceCulture);
            }
        }
        
        internal static string IDS_ADVANCED_SETTINGS {
            get {
                return ResourceManager.GetString("IDS_ADVANCED_SETTINGS", resourceCulture);
            }
        }
        
        internal static string IDS_ALL_WIFI {
            get {
                return ResourceManager.GetString("IDS_ALL_WIFI", resourceCulture);
            }
        }
        
        internal static string IDS_ALLOW_WIFI {
            get {
                return ResourceManager.GetString("IDS_ALLOW_WIFI", resourceCulture);
            }
        }
        
        internal static string IDS_ALREADY_ADJUSTED {
            get {
                return ResourceManager.GetString("IDS_ALREADY_ADJUSTED", resourceCulture);
            }
        }
        
        internal static string IDS_ALREADY_BOUGHT {
            get {
                return ResourceManager.GetString("IDS_ALREADY_BOUGHT", resourceCulture);
            }
        }
        
        internal static string IDS_ALREADY_HAVE_ACCOUNT {
            get {
                return ResourceManager.GetString("IDS_ALREADY_HAVE_ACCOUNT", resourceCulture);
            }
        }
        
        internal static string IDS_ALREADY_UPGRADED {
            get {
                return ResourceManager.GetString("IDS_ALREADY_UPGRADED", resourceCulture);
            }
        }
        
        internal static string IDS_ARCHIVE_COMPUTER_INFO_1 {
            get {
                return ResourceManager.GetString("IDS_ARCHIVE_COMPUTER_INFO_1", resourceCulture);
            }
        }
        
        internal static string IDS_ARCHIVE_COMPUTER_INFO_2 {
            get {
                return ResourceManager.GetString("IDS_ARCHIVE_COMPUTER_INFO_2", resourceCulture);
            }
        }
        
        internal static string IDS_ARCHIVE_HELP {
            get {
                return ResourceManager.GetString("IDS_ARCHIVE_HELP", resourceCulture);
            }
        }
        
        internal static string IDS_ARCHIVE_OLD_COMPUTER {
            get {
                return ResourceManager.GetString("IDS_ARCHIVE_OLD_COMPUTER", resourceCulture);
            }
        }
        
        internal static string IDS_ARCHIVING_MACHINE {
            get {
                return ResourceManager.GetString("IDS_ARCHIVING_MACHINE", resourceCulture);
            }
        }
        
        internal static string IDS_BACKUP_IS_RUNNING {
            get {
                return ResourceManager.GetString("IDS_BACKUP_IS_RUNNING", resourceCulture);
            }
        }
        
        internal static string IDS_BACKUP_NOT_CONFIGURED {
            get {
                return ResourceManager.GetString("IDS_BACKUP_NOT_CONFIGURED", resourceCulture);
            }
        }
        
        internal static string IDS_BACKUP_SCEDULE_TITLE {
            get {
                return ResourceManager.GetString("IDS_BACKUP_SCEDULE_TITLE", resourceCulture);
            }
        }
        
        internal static string IDS_BACKUP_SCHED_TIME_CONFLICT {
            get {
                return ResourceManager.GetString("IDS_BACKUP_SCHED_TIME_CONFLICT", resourceCulture);
            }
        }
        
        internal static string IDS_BACKUP_SETTINGS {
            get {
                return ResourceManager.GetString("IDS_BACKUP_SETTINGS", resourceCulture);
            }
        }
        
        internal static string IDS_BACKUP_SETTINGS_EXTRACT_FAILED {
            get {
                return ResourceManager.GetString("IDS_BACKUP_SETTINGS_EXTRACT_FAILED", resourceCulture);
            }
        }
        
        internal static string IDS_BACKUP_SIZE {
            get {
                return ResourceManager.GetString("IDS_BACKUP_SIZE", resourceCulture);
            }
        }
        
        internal static string IDS_BL_EXTS_TITLE {
            get {
                return ResourceManager.GetString("IDS_BL_EXTS_TITLE", resourceCulture);
            }
        }
        
        internal static string IDS_BUY_COLD_STORAGE_SPACE {
            get {
                return ResourceManager.GetString("IDS_BUY_COLD_STORAGE_SPACE", resourceCulture);
            }
        }
        
        internal static string IDS_BUY_SPACE {
            get {
                return ResourceManager.GetString("IDS_BUY_SPACE", resourceCulture);
            }
        }
        
        internal static string IDS_BUY_UNLIMITED {
            get {
                return ResourceManager.GetString("IDS_BUY_UNLIMITED", resourceCulture);
            }
        }
        
        internal static string IDS_CACHE_DRIVE_INFO {
            get {
                return ResourceManager.GetString("IDS_CACHE_DRIVE_INFO", resourceCulture);
            }
        }
        
        internal static string IDS_CACHE_DRIVE_RECOMMEND {
            get {
                return ResourceManager.GetString("IDS_CACHE_DRIVE_RECOMMEND", resourceCulture);
            }
        }
        
        internal static string IDS_CACHE_DRIVE_SAME {
            get {
                return ResourceManager.GetString("IDS_CACHE_DRIVE_SAME", resourceCulture);
            }
        }
        
        internal static string IDS_CACHE_DRIVE_TITLE {
            get {
                return ResourceManager.GetString("IDS_CACHE_DRIVE_TITLE", resourceCulture);
            }
        }
        
        internal static string IDS_CACHE_INFO {
            get {
                return ResourceManager.GetString("IDS_CACHE_INFO", resourceCulture);
            }
        }
        
        internal static string IDS_CALCULATING {
            get {
                return ResourceManager.GetString("IDS_CALCULATING", resourceCulture);
            }
        }
        
        internal static string IDS_CALCULATING2 {
            get {
                return ResourceManager.GetString("IDS_CALCULATING2", resourceCulture);
            }
        }
        
        internal static string IDS_CES_AVAILABLE_DRIVES_HEADER {
            get {
                return ResourceManager.GetString("IDS_CES_AVAILABLE_DRIVES_HEADER", resourceCulture);
            }
        }
        
        internal static string IDS_CES_BACKUP_NOT_CONFIGURED {
            get {
                return ResourceManager.GetString("IDS_CES_BACKUP_NOT_CONFIGURED", resourceCulture);
            }
        }
        
        internal static string IDS_CES_BTN_CONTINUE_COPY {
            get {
                return ResourceManager.GetString("IDS_CES_BTN_CONTINUE_COPY", resourceCulture);
            }
        }
        
        internal static string IDS_CES_BTN_CONTINUE_NEW_DISK {
            get {
                return ResourceManager.GetString("IDS_CES_BTN_CONTINUE_NEW_DISK", resourceCulture);
            }
        }
        
        internal static string IDS_CES_BTN_PROCEED_TO_SHIP {
            get {
                return ResourceManager.GetString("IDS_CES_BTN_PROCEED_TO_SHIP", resourceCulture);
            }
        }
        
        internal static string IDS_CES_CONFIG_BACKUP_NOW {
            get {
                return ResourceManager.GetString("IDS_CES_CONFIG_BACKUP_NOW", resourceCulture);
            }
        }
        
        internal static string IDS_CES_DISK_FULL_TITLE {
            get {
                return ResourceManager.GetString("IDS_CES_DISK_FULL_TITLE", resourceCulture);
            }
        }
        
        internal static string IDS_CES_DISK_FULL_WARNING {
            get {
                return ResourceManager.GetString("IDS_CES_DISK_FULL_WARNING", resourceCulture);
            }
        }
        
        internal static string IDS_CES_DRIVES_LIST_FILESYS_HEAD {
            get {
                return ResourceManager.GetString("IDS_CES_DRIVES_LIST_FILESYS_HEAD", resourceCulture);
            }
        }
        
        internal static string IDS_CES_DRIVES_LIST_NAME_HEAD {
            get {
                return ResourceManager.GetString("IDS_CES_DRIVES_LIST_NAME_HEAD", resourceCulture);
            }
        }
        
        internal static string IDS_CES_DRIVES_LIST_SPACE_HEAD {
            get {
                return ResourceManager.GetString("IDS_CES_DRIVES_LIST_SPACE_HEAD", resourceCulture);
            }
        }
        
        internal static string IDS_CES_FINISH_INFO {
            get {
                return ResourceManager.GetString("IDS_CES_FINISH_INFO", resourceCulture);
            }
        }
        
        internal static string IDS_CES_FULLY_PROTECTED_TITLE {
            get {
                return ResourceManager.GetString("IDS_CES_FULLY_PROTECTED_TITLE", resourceCulture);
            }
        }
        
        internal static string IDS_CES_IS_RUNNING {
            get {
                return ResourceManager.GetString("IDS_CES_IS_RUNNING", resourceCulture);
            }
        }
        
        internal static string IDS_CES_LEARN_FORMAT_NTFS {
            get {
                return ResourceManager.GetString("IDS_CES_LEARN_FORMAT_NTFS", resourceCulture);
            }
        }
        
        internal static string IDS_CES_LOADER_DETECTING_DRIVES {
            get {
                return ResourceManager.GetString("IDS_CES_LOADER_DETECTING_DRIVES", resourceCulture);
            }
        }
        
        internal static string IDS_CES_PROTECTED_INFO {
            get {
                return ResourceManager.GetString("IDS_CES_PROTECTED_INFO", resourceCulture);
            }
        }
        
        internal static string IDS_CES_READY_TO_SHIP_INFO {
            get {
                return ResourceManager.GetString("IDS_CES_READY_TO_SHIP_INFO", resourceCulture);
            }
        }
        
        internal static string IDS_CES_READY_TO_SHIP_TITLE {
            get {
                return ResourceManager.GetString("IDS_CES_READY_TO_SHIP_TITLE", resourceCulture);
            }
        }
        
        internal static string IDS_CES_RUNNING {
            get {
                return ResourceManager.GetString("IDS_CES_RUNNING", resourceCulture);
            }
        }
        
        internal static string IDS_CES_SELECT_DRIVE_TITLE {
            get {
                return ResourceManager.GetString("IDS_CES_SELECT_DRIVE_TITLE", resourceCulture);
            }
        }
        
        internal static string IDS_CES_SELECT_NTFS {
            get {
                return ResourceManager.GetString("IDS_CES_SELECT_NTFS", resourceCulture);
            }
        }
        
        internal static string IDS_CES_SPACE_WARNING {
            get {
                return ResourceManager.GetString("IDS_CES_SPACE_WARNING", resourceCulture);
            }
        }
        
        internal static string IDS_CES_START_SERVICE {
            get {
                return ResourceManager.GetString("IDS_CES_START_SERVICE", resourceCulture);
            }
        }
        
        internal static string IDS_CES_STARTING {
            get {
                return ResourceManager.GetString("IDS_CES_STARTING", resourceCulture);
            }
        }
        
        internal static string IDS_CES_STOP_SERVICE {
            get {
                return ResourceManager.GetString("IDS_CES_STOP_SERVICE", resourceCulture);
            }
        }
        
        internal static string IDS_CES_STOPPED {
            get {
                return ResourceManager.GetString("IDS_CES_STOPPED", resourceCulture);
            }
        }
        
        internal static string IDS_CES_STOPPING {
            get {
                return ResourceManager.GetString("IDS_CES_STOPPING", resourceCulture);
            }
        }
        
        internal static string IDS_CES_TITLE {
            get {
                return ResourceManager.GetString("IDS_CES_TITLE", resourceCulture);
            }
        }
        
        internal static string IDS_CES_WELCOM_TITLE {
            get {
                return ResourceManager.GetString("IDS_CES_WELCOM_TITLE", resourceCulture);
            }
        }
        
        internal static string IDS_CES_WELCOME_INFO {
            get {
                return ResourceManager.GetString("IDS_CES_WELCOME_INFO", resourceCulture);
            }
        }
        
        internal static string IDS_CHANGE_CACHE_DRIVE {
            get {
                return ResourceManager.GetString("IDS_CHANGE_CACHE_DRIVE", resourceCulture);
            }
        }
        
        internal static string IDS_CHANGE_DS_POLICY_ADMIN {
            get {
                return ResourceManager.GetString("IDS_CHANGE_DS_POLICY_ADMIN", resourceCulture);
            }
        }
        
        internal static string IDS_CHANGE_SETTINGS_POLICY_ADMIN {
            get {
                return ResourceManager.GetString("IDS_CHANGE_SETTINGS_POLICY_ADMIN", resourceCulture);
            }
        }
        
        internal static string IDS_CLICK_TO_CONFIGURE {
            get {
                return ResourceManager.GetString("IDS_CLICK_TO_CONFIGURE", resourceCulture);
            }
        }
        
        internal static string IDS_CLICK_TO_PURCHASE {
            get {
                return ResourceManager.GetString("IDS_CLICK_TO_PURCHASE", resourceCulture);
            }
        }
        
        internal static string IDS_CLIENT_LOCKED_WARNING {
            get {
                return ResourceManager.GetString("IDS_CLIENT_LOCKED_WARNING", resourceCulture);
            }
        }
        
        internal static string IDS_COLD_STORAGE_RESTORE_NOT_SUPPORTED {
            get {
                return ResourceManager.GetString("IDS_COLD_STORAGE_RESTORE_NOT_SUPPORTED", resourceCulture);
            }
        }
        
        internal static string IDS_COMPUTER_ALREADY_PROTECTED {
            get {
                return ResourceManager.GetString("IDS_COMPUTER_ALREADY_PROTECTED", resourceCulture);
            }
        }
        
        internal static string IDS_CONFIRM_CACHE_DRIVE {
            get {
                return ResourceManager.GetString("IDS_CONFIRM_CACHE_DRIVE", resourceCulture);
            }
        }
        
        internal static string IDS_CONGRATS {
            get {
                return ResourceManager.GetString("IDS_CONGRATS", resourceCulture);
            }
        }
        
        internal static string IDS_CONGRATS_DESC {
            get {
                return ResourceManager.GetString("IDS_CONGRATS_DESC", resourceCulture);
            }
        }
        
        internal static string IDS_CONTINUE {
            get {
                return ResourceManager.GetString("IDS_CONTINUE", resourceCulture);
            }
        }
        
        internal static string IDS_CONTINUE_BACKUP {
            get {
                return ResourceManager.GetString("IDS_CONTINUE_BACKUP", resourceCulture);
            }
        }
        
        internal static string IDS_COPY_CACHE_INFO {
            get {
                return ResourceManager.GetString("IDS_COPY_CACHE_INFO", resourceCulture);
            }
        }
        
        internal static string IDS_CREATE_ACCOUNT {
            get {
                return ResourceManager.GetString("IDS_CREATE_ACCOUNT", resourceCulture);
            }
        }
        
        internal static string IDS_CREATE_ACCOUNT_TITLE {
            get {
                return ResourceManager.GetString("IDS_CREATE_ACCOUNT_TITLE", resourceCulture);
            }
        }
        
        internal static string IDS_CREATE_NEW_BACKUP {
            get {
                return ResourceManager.GetString("IDS_CREATE_NEW_BACKUP", resourceCulture);
            }
        }
        
        internal static string IDS_CREATING_BACKUP {
            get {
                return ResourceManager.GetString("IDS_CREATING_BACKUP", resourceCulture);
            }
        }
        
        internal static string IDS_CREATING_VSS {
            get {
                return ResourceManager.GetString("IDS_CREATING_VSS", resourceCulture);
            }
        }
        
        internal static string IDS_CS_BRANDED {
            get {
                return ResourceManager.GetString("IDS_CS_BRANDED", resourceCulture);
            }
        }
        
        internal static string IDS_CS_CONFLICT_CONFIRMATION {
            get {
                return ResourceManager.GetString("IDS_CS_CONFLICT_CONFIRMATION", resourceCulture);
            }
        }
        
        internal static string IDS_CS_CONFLICT_HEADER {
            get {
                return ResourceManager.GetString("IDS_CS_CONFLICT_HEADER", resourceCulture);
            }
        }
        
        internal static string IDS_CS_CONFLICT_TITLE {
            get {
                return ResourceManager.GetString("IDS_CS_CONFLICT_TITLE", resourceCulture);
            }
        }
        
        internal static string IDS_CUSTOM_ENCRYPTION {
            get {
                return ResourceManager.GetString("IDS_CUSTOM_ENCRYPTION", resourceCulture);
            }
        }
        
        internal static string IDS_DATASEL_POLICY_SUB {
            get {
                return ResourceManager.GetString("IDS_DATASEL_POLICY_SUB", resourceCulture);
            }
        }
        
        internal static string IDS_DELAY_INFO {
            get {
                return ResourceManager.GetString("IDS_DELAY_INFO", resourceCulture);
            }
        }
        
        internal static string IDS_DOWNLOAD_MOB_APPS {
            get {
                return ResourceManager.GetString("IDS_DOWNLOAD_MOB_APPS", resourceCulture);
            }
        }
        
        internal static string IDS_DRIVE_NOT_ACCESSIBLE {
            get {
                return ResourceManager.GetString("IDS_DRIVE_NOT_ACCESSIBLE", resourceCulture);
            }
        }
        
        internal static string IDS_DRIVE_NOT_SUPPORTED {
            get {
                return ResourceManager.GetString("IDS_DRIVE_NOT_SUPPORTED", resourceCulture);
            }
        }
        
        internal static string IDS_EMAIL_PASS_CHANGE_DETECTED {
            get {
                return ResourceManager.GetString("IDS_EMAIL_PASS_CHANGE_DETECTED", resourceCulture);
            }
        }
        
        internal static string IDS_ENABLE_HYBRID {
            get {
                return ResourceManager.GetString("IDS_ENABLE_HYBRID", resourceCulture);
            }
        }
        
        internal static string IDS_ENABLE_MULTITHREADS {
            get {
                return ResourceManager.GetString("IDS_ENABLE_MULTITHREADS", resourceCulture);
            }
        }
        
        internal static string IDS_ENABLE_RESTORE_RANGE {
            get {
                return ResourceManager.GetString("IDS_ENABLE_RESTORE_RANGE", resourceCulture);
            }
        }
        
        internal static string IDS_ENABLE_SELECTION_SAVE {
            get {
                return ResourceManager.GetString("IDS_ENABLE_SELECTION_SAVE", resourceCulture);
            }
        }
        
        internal static string IDS_ENABLE_SSL {
            get {
                return ResourceManager.GetString("IDS_ENABLE_SSL", resourceCulture);
            }
        }
        
        internal static string IDS_ENTER_KEY_PROMPT {
            get {
                return ResourceManager.GetString("IDS_ENTER_KEY_PROMPT", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_ACCOUNT_EXPIRED {
            get {
                return ResourceManager.GetString("IDS_ERR_ACCOUNT_EXPIRED", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_ACCOUNT_EXPIRED_CONTACT {
            get {
                return ResourceManager.GetString("IDS_ERR_ACCOUNT_EXPIRED_CONTACT", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_ACCOUNT_EXPIRED_SUB {
            get {
                return ResourceManager.GetString("IDS_ERR_ACCOUNT_EXPIRED_SUB", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_ACCOUNT_QUOT_EXCD {
            get {
                return ResourceManager.GetString("IDS_ERR_ACCOUNT_QUOT_EXCD", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_ACCOUNT_QUOT_EXCD_SUB {
            get {
                return ResourceManager.GetString("IDS_ERR_ACCOUNT_QUOT_EXCD_SUB", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_ACCOUNT_SUSPENDED {
            get {
                return ResourceManager.GetString("IDS_ERR_ACCOUNT_SUSPENDED", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_ACCOUNT_SUSPENDED_SUB {
            get {
                return ResourceManager.GetString("IDS_ERR_ACCOUNT_SUSPENDED_SUB", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_CES_FULL_TT {
            get {
                return ResourceManager.GetString("IDS_ERR_CES_FULL_TT", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_CES_LICENSE_INVALID {
            get {
                return ResourceManager.GetString("IDS_ERR_CES_LICENSE_INVALID", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_COLD_STORAGE_QUOT_EXCD {
            get {
                return ResourceManager.GetString("IDS_ERR_COLD_STORAGE_QUOT_EXCD", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_COLD_STORAGE_QUOT_EXCD_SUB {
            get {
                return ResourceManager.GetString("IDS_ERR_COLD_STORAGE_QUOT_EXCD_SUB", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_DRIVE_NOT_NTFS {
            get {
                return ResourceManager.GetString("IDS_ERR_DRIVE_NOT_NTFS", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_GENERAL {
            get {
                return ResourceManager.GetString("IDS_ERR_GENERAL", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_GENERAL_OFFLINE {
            get {
                return ResourceManager.GetString("IDS_ERR_GENERAL_OFFLINE", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_GENERAL_SUB {
            get {
                return ResourceManager.GetString("IDS_ERR_GENERAL_SUB", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_HYBRID_LIMIT_LOW {
            get {
                return ResourceManager.GetString("IDS_ERR_HYBRID_LIMIT_LOW", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_INVALID_ACTIVATION_CODE {
            get {
                return ResourceManager.GetString("IDS_ERR_INVALID_ACTIVATION_CODE", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_INVALID_NAME {
            get {
                return ResourceManager.GetString("IDS_ERR_INVALID_NAME", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_MACHINE_QUOTA_EXCD {
            get {
                return ResourceManager.GetString("IDS_ERR_MACHINE_QUOTA_EXCD", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_MACHINE_QUOTA_EXCD_SUB {
            get {
                return ResourceManager.GetString("IDS_ERR_MACHINE_QUOTA_EXCD_SUB", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_MACHINE_SUSPENDED {
            get {
                return ResourceManager.GetString("IDS_ERR_MACHINE_SUSPENDED", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_MACHINE_SUSPNEDED_SUB {
            get {
                return ResourceManager.GetString("IDS_ERR_MACHINE_SUSPNEDED_SUB", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_NO_DATA_SELECTED {
            get {
                return ResourceManager.GetString("IDS_ERR_NO_DATA_SELECTED", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_NO_SERVER {
            get {
                return ResourceManager.GetString("IDS_ERR_NO_SERVER", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_ONLINE_CONNECTION {
            get {
                return ResourceManager.GetString("IDS_ERR_ONLINE_CONNECTION", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_ONLINE_CONNECTION_JUST_3G {
            get {
                return ResourceManager.GetString("IDS_ERR_ONLINE_CONNECTION_JUST_3G", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_ONLINE_CONNECTION_JUST_3G_S {
            get {
                return ResourceManager.GetString("IDS_ERR_ONLINE_CONNECTION_JUST_3G_S", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_ONLINE_CONNECTION_JUST_LAN {
            get {
                return ResourceManager.GetString("IDS_ERR_ONLINE_CONNECTION_JUST_LAN", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_ONLINE_CONNECTION_JUST_LAN_3G {
            get {
                return ResourceManager.GetString("IDS_ERR_ONLINE_CONNECTION_JUST_LAN_3G", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_ONLINE_CONNECTION_JUST_LAN_3G_S {
            get {
                return ResourceManager.GetString("IDS_ERR_ONLINE_CONNECTION_JUST_LAN_3G_S", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_ONLINE_CONNECTION_JUST_LAN_S {
            get {
                return ResourceManager.GetString("IDS_ERR_ONLINE_CONNECTION_JUST_LAN_S", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_ONLINE_CONNECTION_JUST_LAN_WIFI {
            get {
                return ResourceManager.GetString("IDS_ERR_ONLINE_CONNECTION_JUST_LAN_WIFI", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_ONLINE_CONNECTION_JUST_LAN_WIFI_S {
            get {
                return ResourceManager.GetString("IDS_ERR_ONLINE_CONNECTION_JUST_LAN_WIFI_S", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_ONLINE_CONNECTION_JUST_WIFI {
            get {
                return ResourceManager.GetString("IDS_ERR_ONLINE_CONNECTION_JUST_WIFI", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_ONLINE_CONNECTION_JUST_WIFI_3G {
            get {
                return ResourceManager.GetString("IDS_ERR_ONLINE_CONNECTION_JUST_WIFI_3G", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_ONLINE_CONNECTION_JUST_WIFI_3G_S {
            get {
                return ResourceManager.GetString("IDS_ERR_ONLINE_CONNECTION_JUST_WIFI_3G_S", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_ONLINE_CONNECTION_JUST_WIFI_S {
            get {
                return ResourceManager.GetString("IDS_ERR_ONLINE_CONNECTION_JUST_WIFI_S", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_ONLINE_CONNECTION_JUST_WIFI_SAFE {
            get {
                return ResourceManager.GetString("IDS_ERR_ONLINE_CONNECTION_JUST_WIFI_SAFE", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_RESTORE_BL_FAIL {
            get {
                return ResourceManager.GetString("IDS_ERR_RESTORE_BL_FAIL", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_RESTORE_COPY_CHK_FAIL {
            get {
                return ResourceManager.GetString("IDS_ERR_RESTORE_COPY_CHK_FAIL", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_RESTORE_COPY_FAIL {
            get {
                return ResourceManager.GetString("IDS_ERR_RESTORE_COPY_FAIL", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_RESTORE_DEST_ACCS {
            get {
                return ResourceManager.GetString("IDS_ERR_RESTORE_DEST_ACCS", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_RESTORE_DEST_TOO_LONG {
            get {
                return ResourceManager.GetString("IDS_ERR_RESTORE_DEST_TOO_LONG", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_RESTORE_DOWNLOAD_FAIL {
            get {
                return ResourceManager.GetString("IDS_ERR_RESTORE_DOWNLOAD_FAIL", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_RESTORE_DRIVE_NOT_FOUND {
            get {
                return ResourceManager.GetString("IDS_ERR_RESTORE_DRIVE_NOT_FOUND", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_RESTORE_FILE_ABORTED {
            get {
                return ResourceManager.GetString("IDS_ERR_RESTORE_FILE_ABORTED", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_RESTORE_FILE_CORRUPTED {
            get {
                return ResourceManager.GetString("IDS_ERR_RESTORE_FILE_CORRUPTED", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_RESTORE_INTEGRITY {
            get {
                return ResourceManager.GetString("IDS_ERR_RESTORE_INTEGRITY", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_RESTORE_MISSING_NFO {
            get {
                return ResourceManager.GetString("IDS_ERR_RESTORE_MISSING_NFO", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_RESTORE_NOT_FOUND {
            get {
                return ResourceManager.GetString("IDS_ERR_RESTORE_NOT_FOUND", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_RESTORE_SKIPPED {
            get {
                return ResourceManager.GetString("IDS_ERR_RESTORE_SKIPPED", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_RESTORE_UNKNOWN {
            get {
                return ResourceManager.GetString("IDS_ERR_RESTORE_UNKNOWN", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_SEATS_EXCD {
            get {
                return ResourceManager.GetString("IDS_ERR_SEATS_EXCD", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_SEATS_EXCD_SUB {
            get {
                return ResourceManager.GetString("IDS_ERR_SEATS_EXCD_SUB", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_SPACE_LOW {
            get {
                return ResourceManager.GetString("IDS_ERR_SPACE_LOW", resourceCulture);
            }
        }
        
        internal static string IDS_ERR_USER_SUSPENDED {
            get {
                return ResourceManager.GetString("IDS_ERR_USER_SUSPENDED", resourceCulture);
            }
        }
        
        internal static string IDS_EXIT_WARNING {
            get {
                return ResourceManager.GetString("IDS_EXIT_WARNING", resourceCulture);
            }
        }
        
        internal static string IDS_EXTENSIONS_EXAMPLE {
            get {
                return ResourceManager.GetString("IDS_EXTENSIONS_EXAMPLE", resourceCulture);
            }
        }
        
        internal static string IDS_FILE_PATH {
            get {
                return ResourceManager.GetString("IDS_FILE_PATH", resourceCulture);
            }
        }
        
        internal static string IDS_FILES_COUNT {
            get {
                return ResourceManager.GetString("IDS_FILES_COUNT", resourceCulture);
            }
        }
        
        internal static string IDS_FILTER_BY {
            get {
                return ResourceManager.GetString("IDS_FILTER_BY", resourceCulture);
            }
        }
        
        internal static string IDS_FORGOT_PASSWORD {
            get {
                return ResourceManager.GetString("IDS_FORGOT_PASSWORD", resourceCulture);
            }
        }
        
        internal static string IDS_FRAMEWROK_CONFIGURATION_ERROR {
            get {
                return ResourceManager.GetString("IDS_FRAMEWROK_CONFIGURATION_ERROR", resourceCulture);
            }
        }
        
        internal static string IDS_FREE_USER_PENDING_SIGNUP {
            get {
                return ResourceManager.GetString("IDS_FREE_USER_PENDING_SIGNUP", resourceCulture);
            }
        }
        
        internal static string IDS_GATHERING_SETTINGS {
            get {
                return ResourceManager.GetString("IDS_GATHERING_SETTINGS", resourceCulture);
            }
        }
        
        internal static string IDS_GO_PREMIUM {
            get {
                return ResourceManager.GetString("IDS_GO_PREMIUM", resourceCulture);
            }
        }
        
        internal static string IDS_GO_PREMIUM_NOTIFICATION {
            get {
                return ResourceManager.GetString("IDS_GO_PREMIUM_NOTIFICATION", resourceCulture);
            }
        }
        
        internal static string IDS_GP_NOPERMISSION_SERVER {
            get {
                return ResourceManager.GetString("IDS_GP_NOPERMISSION_SERVER", resourceCulture);
            }
        }
        
        internal static string IDS_GPOWER {
            get {
                return ResourceManager.GetString("IDS_GPOWER", resourceCulture);
            }
        }
        
        internal static string IDS_HYBRID_BACKUP {
            get {
                return ResourceManager.GetString("IDS_HYBRID_BACKUP", resourceCulture);
            }
        }
        
        internal static string IDS_HYBRID_CUSTOM {
            get {
                return ResourceManager.GetString("IDS_HYBRID_CUSTOM", resourceCulture);
            }
        }
        
        internal static string IDS_HYBRID_DIRECTORY_ALREADY_EXIST {
            get {
                return ResourceManager.GetString("IDS_HYBRID_DIRECTORY_ALREADY_EXIST", resourceCulture);
            }
        }
        
        internal static string IDS_HYBRID_ERR_PATH_NOT_SPECIFIED {
            get {
                return ResourceManager.GetString("IDS_HYBRID_ERR_PATH_NOT_SPECIFIED", resourceCulture);
            }
        }
        
        internal static string IDS_HYBRID_FILTER_ALLOW_ALL {
            get {
                return ResourceManager.GetString("IDS_HYBRID_FILTER_ALLOW_ALL", resourceCulture);
            }
        }
        
        internal static string IDS_HYBRID_FILTER_ALLOW_SPECIFIC {
            get {
                return ResourceManager.GetString("IDS_HYBRID_FILTER_ALLOW_SPECIFIC", resourceCulture);
            }
        }
        
        internal static string IDS_HYBRID_FILTER_INFO {
            get {
                return ResourceManager.GetString("IDS_HYBRID_FILTER_INFO", resourceCulture);
            }
        }
        
        internal static string IDS_HYBRID_FILTERS {
            get {
                return ResourceManager.GetString("IDS_HYBRID_FILTERS", resourceCulture);
            }
        }
        
        internal static string IDS_HYBRID_HELP {
            get {
                return ResourceManager.GetString("IDS_HYBRID_HELP", resourceCulture);
            }
        }
        
        internal static string IDS_HYBRID_INDEX_INF {
            get {
                return ResourceManager.GetString("IDS_HYBRID_INDEX_INF", resourceCulture);
            }
        }
        
        internal static string IDS_HYBRID_INFO {
            get {
                return ResourceManager.GetString("IDS_HYBRID_INFO", resourceCulture);
            }
        }
        
        internal static string IDS_HYBRID_LOCATION {
            get {
                return ResourceManager.GetString("IDS_HYBRID_LOCATION", resourceCulture);
            }
        }
        
        internal static string IDS_HYBRID_LOCATION_CHANGE {
            get {
                return ResourceManager.GetString("IDS_HYBRID_LOCATION_CHANGE", resourceCulture);
            }
        }
        
        internal static string IDS_HYBRID_LOCATION_INFO {
            get {
                return ResourceManager.GetString("IDS_HYBRID_LOCATION_INFO", resourceCulture);
            }
        }
        
        internal static string IDS_HYBRID_REINDEX_INFO {
            get {
                return ResourceManager.GetString("IDS_HYBRID_REINDEX_INFO", resourceCulture);
            }
        }
        
        internal static string IDS_HYBRID_RESTORE_LOCATION_ERROR {
            get {
                return ResourceManager.GetString("IDS_HYBRID_RESTORE_LOCATION_ERROR", resourceCulture);
            }
        }
        
        internal static string IDS_HYBRID_TITLE {
            get {
                return ResourceManager.GetString("IDS_HYBRID_TITLE", resourceCulture);
            }
        }
        
        internal static string IDS_IGNORE {
            get {
                return ResourceManager.GetString("IDS_IGNORE", resourceCulture);
            }
        }
        
        internal static string IDS_IGNORE_FILE {
            get {
                return ResourceManager.GetString("IDS_IGNORE_FILE", resourceCulture);
            }
        }
        
        internal static string IDS_IGNORE_FILE_INFO {
            get {
                return ResourceManager.GetString("IDS_IGNORE_FILE_INFO", resourceCulture);
            }
        }
        
        internal static string IDS_IMPORTING_BACKUP {
            get {
                return ResourceManager.GetString("IDS_IMPORTING_BACKUP", resourceCulture);
            }
        }
        
        internal static string IDS_INFO_WANT_MORE_SPEED {
            get {
                return ResourceManager.GetString("IDS_INFO_WANT_MORE_SPEED", resourceCulture);
            }
        }
        
        internal static string IDS_INT_EXT_BACKUP {
            get {
                return ResourceManager.GetString("IDS_INT_EXT_BACKUP", resourceCulture);
            }
        }
        
        internal static string IDS_INTERVAL_PREMIUM_INFO {
            get {
                return ResourceManager.GetString("IDS_INTERVAL_PREMIUM_INFO", resourceCulture);
            }
        }
        
        internal static string IDS_INVALID_HYBRID_SIZE {
            get {
                return ResourceManager.GetString("IDS_INVALID_HYBRID_SIZE", resourceCulture);
            }
        }
        
        internal static string IDS_INVALID_PASSCODE_WARNING {
            get {
                return ResourceManager.GetString("IDS_INVALID_PASSCODE_WARNING", resourceCulture);
            }
        }
        
        internal static string IDS_LAST_ACTIVITY {
            get {
                return ResourceManager.GetString("IDS_LAST_ACTIVITY", resourceCulture);
            }
        }
        
        internal static string IDS_LATEST {
            get {
                return ResourceManager.GetString("IDS_LATEST", resourceCulture);
            }
        }
        
        internal static string IDS_LBL_RESTORE_PROGRESS {
            get {
                return ResourceManager.GetString("IDS_LBL_RESTORE_PROGRESS", resourceCulture);
            }
        }
        
        internal static string IDS_LIFETIME_STORAGE {
            get {
                return ResourceManager.GetString("IDS_LIFETIME_STORAGE", resourceCulture);
            }
        }
        
        internal static string IDS_LIMIT_HYBRI_SIZE {
            get {
                return ResourceManager.GetString("IDS_LIMIT_HYBRI_SIZE", resourceCulture);
            }
        }
        
        internal static string IDS_LIMIT_HYBRID_SIZE_INFO {
            get {
                return ResourceManager.GetString("IDS_LIMIT_HYBRID_SIZE_INFO", resourceCulture);
            }
        }
        
        internal static string IDS_LINK_CONTACT_SUPPORT {
            get {
                return ResourceManager.GetString("IDS_LINK_CONTACT_SUPPORT", resourceCulture);
            }
        }
        
        internal static string IDS_LINK_SERVER_AUTHENTICATION_CHANGE {
            get {
                return ResourceManager.GetString("IDS_LINK_SERVER_AUTHENTICATION_CHANGE", resourceCulture);
            }
        }
        
        internal static string IDS_LNK_FIND_KEY {
            get {
                return ResourceManager.GetString("IDS_LNK_FIND_KEY", resourceCulture);
            }
        }
        
        internal static string IDS_LNK_MACHEXCD_INFO {
            get {
                return ResourceManager.GetString("IDS_LNK_MACHEXCD_INFO", resourceCulture);
            }
        }
        
        internal static string IDS_LNK_OBTAIN_KEY {
            get {
                return ResourceManager.GetString("IDS_LNK_OBTAIN_KEY", resourceCulture);
            }
        }
        
        internal static string IDS_LNK_TROUBLESHOOT_CONNECTION {
            get {
                return ResourceManager.GetString("IDS_LNK_TROUBLESHOOT_CONNECTION", resourceCulture);
            }
        }
        
        internal static string IDS_MACHINE_ARCHIVED {
            get {
                return ResourceManager.GetString("IDS_MACHINE_ARCHIVED", resourceCulture);
            }
        }
        
        internal static string IDS_MAX_SPEED {
            get {
                return ResourceManager.GetString("IDS_MAX_SPEED", resourceCulture);
            }
        }
        
        internal static string IDS_MIG_INFO_LOWER {
            get {
                return ResourceManager.GetString("IDS_MIG_INFO_LOWER", resourceCulture);
            }
        }
        
        internal static string IDS_MIG_INFO_TITLE {
            get {
                return ResourceManager.GetString("IDS_MIG_INFO_TITLE", resourceCulture);
            }
        }
        
        internal static string IDS_MIG_INFO_UPPER {
            get {
                return ResourceManager.GetString("IDS_MIG_INFO_UPPER", resourceCulture);
            }
        }
        
        internal static string IDS_MIG_INFO_WARNING {
            get {
                return ResourceManager.GetString("IDS_MIG_INFO_WARNING", resourceCulture);
            }
        }
        
        internal static string IDS_MIG_RESTORE_FAIL {
            get {
                return ResourceManager.GetString("IDS_MIG_RESTORE_FAIL", resourceCulture);
            }
        }
        
        internal static string IDS_MINUTES {
            get {
                return ResourceManager.GetString("IDS_MINUTES", resourceCulture);
            }
        }
        
        internal static string IDS_MOB_APPS_INFO {
            get {
                return ResourceManager.GetString("IDS_MOB_APPS_INFO", resourceCulture);
            }
        }
        
        internal static string IDS_MONEY_BACK {
            get {
                return ResourceManager.GetString("IDS_MONEY_BACK", resourceCulture);
            }
        }
        
        internal static string IDS_MSG_DALVONIA_UPTODATE {
            get {
                return ResourceManager.GetString("IDS_MSG_DALVONIA_UPTODATE", resourceCulture);
            }
        }
        
        internal static string IDS_MULTITHREAD_DOWNLOAD {
            get {
                return ResourceManager.GetString("IDS_MULTITHREAD_DOWNLOAD", resourceCulture);
            }
        }
        
        internal static string IDS_NO_FILTERS_SPECIFIED {
            get {
                return ResourceManager.GetString("IDS_NO_FILTERS_SPECIFIED", resourceCulture);
            }
        }
        
        internal static string IDS_NO_LIMIT {
            get {
                return ResourceManager.GetString("IDS_NO_LIMIT", resourceCulture);
            }
        }
        
        internal static string IDS_NON_RESTORABLE_HEADER {
            get {
                return ResourceManager.GetString("IDS_NON_RESTORABLE_HEADER", resourceCulture);
            }
        }
        
        internal static string IDS_NOT_AVAILABLE {
            get {
                return ResourceManager.GetString("IDS_NOT_AVAILABLE", resourceCulture);
            }
        }
        
        internal static string IDS_NOT_AVAILABLE_TRIAL {
            get {
                return ResourceManager.GetString("IDS_NOT_AVAILABLE_TRIAL", resourceCulture);
            }
        }
        
        internal static string IDS_NOT_PROTECTED {
            get {
                return ResourceManager.GetString("IDS_NOT_PROTECTED", resourceCulture);
            }
        }
        
        internal static string IDS_OPEN {
            get {
                return ResourceManager.GetString("IDS_OPEN", resourceCulture);
            }
        }
        
        internal static string IDS_OPEN_CONSOLE {
            get {
                return ResourceManager.GetString("IDS_OPEN_CONSOLE", resourceCulture);
            }
        }
        
        internal static string IDS_OPEN_FILTERS {
            get {
                return ResourceManager.GetString("IDS_OPEN_FILTERS", resourceCulture);
            }
        }
        
        internal static string IDS_OPEN_PROXY {
            get {
                return ResourceManager.GetString("IDS_OPEN_PROXY", resourceCulture);
            }
        }
        
        internal static string IDS_PASSCODE_INFO {
            get {
                return ResourceManager.GetString("IDS_PASSCODE_INFO", resourceCulture);
            }
        }
        
        internal static string IDS_PASSWORD_NOT_MATCH {
            get {
                return ResourceManager.GetString("IDS_PASSWORD_NOT_MATCH", resourceCulture);
            }
        }
        
        internal static string IDS_PAUSING_BACKUP {
            get {
                return ResourceManager.GetString("IDS_PAUSING_BACKUP", resourceCulture);
            }
        }
        
        internal static string IDS_PENDING_REASON {
            get {
                return ResourceManager.GetString("IDS_PENDING_REASON", resourceCulture);
            }
        }
        
        internal static string IDS_POLICY_REMOVED_INFO {
            get {
                return ResourceManager.GetString("IDS_POLICY_REMOVED_INFO", resourceCulture);
            }
        }
        
        internal static string IDS_POP_NOT_CONFIGURED {
            get {
                return ResourceManager.GetString("IDS_POP_NOT_CONFIGURED", resourceCulture);
            }
        }
        
        internal static string IDS_PREF_BL_TIP {
            get {
                return ResourceManager.GetString("IDS_PREF_BL_TIP", resourceCulture);
            }
        }
        
        internal static string IDS_PREF_RUNONSTARTUP {
            get {
                return ResourceManager.GetString("IDS_PREF_RUNONSTARTUP", resourceCulture);
            }
        }
        
        internal static string IDS_PREF_VSS_EXT {
            get {
                return ResourceManager.GetString("IDS_PREF_VSS_EXT", resourceCulture);
            }
        }
        
        internal static string IDS_PREF_VSS_TIP {
            get {
                return ResourceManager.GetString("IDS_PREF_VSS_TIP", resourceCulture);
            }
        }
        
        internal static string IDS_PREMIUM_CONGRATS_TT {
            get {
                return ResourceManager.GetString("IDS_PREMIUM_CONGRATS_TT", resourceCulture);
            }
        }
        
        internal static string IDS_PREMIUM_ONLY {
            get {
                return ResourceManager.GetString("IDS_PREMIUM_ONLY", resourceCulture);
            }
        }
        
        internal static string IDS_PROMPT_ABORT_HYBRID_INDEX {
            get {
                return ResourceManager.GetString("IDS_PROMPT_ABORT_HYBRID_INDEX", resourceCulture);
            }
        }
        
        internal static string IDS_PROTECTED {
            get {
                return ResourceManager.GetString("IDS_PROTECTED", resourceCulture);
            }
        }
        
        internal static string IDS_PROTECTION_LEVEL {
            get {
                return ResourceManager.GetString("IDS_PROTECTION_LEVEL", resourceCulture);
            }
        }
        
        internal static string IDS_README_FILE {
            get {
                return ResourceManager.GetString("IDS_README_FILE", resourceCulture);
            }
        }
        
        internal static string IDS_REMOVING_FILE {
            get {
                return ResourceManager.GetString("IDS_REMOVING_FILE", resourceCulture);
            }
        }
        
        internal static string IDS_RESTORE_ABORT_CS_JOB {
            get {
                return ResourceManager.GetString("IDS_RESTORE_ABORT_CS_JOB", resourceCulture);
            }
        }
        
        internal static string IDS_RESTORE_APP_TITLE {
            get {
                return ResourceManager.GetString("IDS_RESTORE_APP_TITLE", resourceCulture);
            }
        }
        
        internal static string IDS_RESTORE_APPNAME {
            get {
                return ResourceManager.GetString("IDS_RESTORE_APPNAME", resourceCulture);
            }
        }
        
        internal static string IDS_RESTORE_CLOSE_BGRUN {
            get {
                return ResourceManager.GetString("IDS_RESTORE_CLOSE_BGRUN", resourceCulture);
            }
        }
        
        internal static string IDS_RESTORE_CONTINUE_PROMPT {
            get {
                return ResourceManager.GetString("IDS_RESTORE_CONTINUE_PROMPT", resourceCulture);
            }
        }
        
        internal static string IDS_RESTORE_CS_WAIT {
            get {
                return ResourceManager.GetString("IDS_RESTORE_CS_WAIT", resourceCulture);
            }
        }
        
        internal static string IDS_RESTORE_DESTINATION_ERR {
            get {
                return ResourceManager.GetString("IDS_RESTORE_DESTINATION_ERR", resourceCulture);
            }
        }
        
        internal static string IDS_RESTORE_RANGE {
            get {
                return ResourceManager.GetString("IDS_RESTORE_RANGE", resourceCulture);
            }
        }
        
        internal static string IDS_RESTORE_VERSION {
            get {
                return ResourceManager.GetString("IDS_RESTORE_VERSION", resourceCulture);
            }
        }
        
        internal static string IDS_RESTORE_VERSION_INFO {
            get {
                return ResourceManager.GetString("IDS_RESTORE_VERSION_INFO", resourceCulture);
            }
        }
        
        internal static string IDS_RESUMING_BACKUP {
            get {
                return ResourceManager.GetString("IDS_RESUMING_BACKUP", resourceCulture);
            }
        }
        
        internal static string IDS_RETRY {
            get {
                return ResourceManager.GetString("IDS_RETRY", resourceCulture);
            }
        }
        
        internal static string IDS_RETRY_RESTORE {
            get {
                return ResourceManager.GetString("IDS_RETRY_RESTORE", resourceCulture);
            }
        }
        
        internal static string IDS_RUNNING {
            get {
                return ResourceManager.GetString("IDS_RUNNING", resourceCulture);
            }
        }
        
        internal static string IDS_SAVING {
            get {
                return ResourceManager.GetString("IDS_SAVING", resourceCulture);
            }
        }
        
        internal static string IDS_SCANNING {
            get {
                return ResourceManager.GetString("IDS_SCANNING", resourceCulture);
            }
        }
        
        internal static string IDS_SCHEDULE {
            get {
                return ResourceManager.GetString("IDS_SCHEDULE", resourceCulture);
            }
        }
        
        internal static string IDS_SEARCH_PENDING_FILES {
            get {
                return ResourceManager.GetString("IDS_SEARCH_PENDING_FILES", resourceCulture);
            }
        }
        
        internal static string IDS_SECONDS {
            get {
                return ResourceManager.GetString("IDS_SECONDS", resourceCulture);
            }
        }
        
        internal static string IDS_SELECT_AVAILABLE_WIFI {
            get {
                return ResourceManager.GetString("IDS_SELECT_AVAILABLE_WIFI", resourceCulture);
            }
        }
        
        internal static string IDS_SELECT_DATA {
            get {
                return ResourceManager.GetString("IDS_SELECT_DATA", resourceCulture);
            }
        }
        
        internal static string IDS_SEMI_PROTECTED {
            get {
                return ResourceManager.GetString("IDS_SEMI_PROTECTED", resourceCulture);
            }
        }
        
        internal static string IDS_SERVER_AUTH_TITLE {
            get {
                return ResourceManager.GetString("IDS_SERVER_AUTH_TITLE", resourceCulture);
            }
        }
        
        internal static string IDS_SETTINGS_POLICY_SUB {
            get {
                return ResourceManager.GetString("IDS_SETTINGS_POLICY_SUB", resourceCulture);
            }
        }
        
        internal static string IDS_SETUP_HYBRID {
            get {
                return ResourceManager.GetString("IDS_SETUP_HYBRID", resourceCulture);
            }
        }
        
        internal static string IDS_SHOW_DELETED_RESTORE {
            get {
                return ResourceManager.GetString("IDS_SHOW_DELETED_RESTORE", resourceCulture);
            }
        }
        
        internal static string IDS_SHOW_VERSIONS {
            get {
                return ResourceManager.GetString("IDS_SHOW_VERSIONS", resourceCulture);
            }
        }
        
        internal static string IDS_SHUTODWN_NOTIFICATION {
            get {
                return ResourceManager.GetString("IDS_SHUTODWN_NOTIFICATION", resourceCulture);
            }
        }
        
        internal static string IDS_SIGNIN_TO_DALVONIA {
            get {
                return ResourceManager.GetString("IDS_SIGNIN_TO_DALVONIA", resourceCulture);
            }
        }
        
        internal static string IDS_SKIP_ALL {
            get {
                return ResourceManager.GetString("IDS_SKIP_ALL", resourceCulture);
            }
        }
        
        internal static string IDS_SKIP_SELECTION {
            get {
                return ResourceManager.GetString("IDS_SKIP_SELECTION", resourceCulture);
            }
        }
        
        internal static string IDS_SKIPPING_FILE {
            get {
                return ResourceManager.GetString("IDS_SKIPPING_FILE", resourceCulture);
            }
        }
        
        internal static string IDS_SPECIFIC_WIFI {
            get {
                return ResourceManager.GetString("IDS_SPECIFIC_WIFI", resourceCulture);
            }
        }
        
        internal static string IDS_SPEED {
            get {
                return ResourceManager.GetString("IDS_SPEED", resourceCulture);
            }
        }
        
        internal static string IDS_SSID {
            get {
                return ResourceManager.GetString("IDS_SSID", resourceCulture);
            }
        }
        
        internal static string IDS_SSID_EXAMPLE {
            get {
                return ResourceManager.GetString("IDS_SSID_EXAMPLE", resourceCulture);
            }
        }
        
        internal static string IDS_START_FROM_2 {
            get {
                return ResourceManager.GetString("IDS_START_FROM_2", resourceCulture);
            }
        }
        
        internal static string IDS_START_FROM_3 {
            get {
                return ResourceManager.GetString("IDS_START_FROM_3", resourceCulture);
            }
        }
        
        internal static string IDS_STATUS_ACCOUNT_EXPIRED {
            get {
                return ResourceManager.GetString("IDS_STATUS_ACCOUNT_EXPIRED", resourceCulture);
            }
        }
        
        internal static string IDS_STATUS_ACCOUNT_QUOTA_EXCEEDED {
            get {
                return ResourceManager.GetString("IDS_STATUS_ACCOUNT_QUOTA_EXCEEDED", resourceCulture);
            }
        }
        
        internal static string IDS_STATUS_ACCOUNT_SUSPENDED {
            get {
                return ResourceManager.GetString("IDS_STATUS_ACCOUNT_SUSPENDED", resourceCulture);
            }
        }
        
        internal static string IDS_STATUS_COPYING {
            get {
                return ResourceManager.GetString("IDS_STATUS_COPYING", resourceCulture);
            }
        }
        
        internal static string IDS_STATUS_HYBRID {
            get {
                return ResourceManager.GetString("IDS_STATUS_HYBRID", resourceCulture);
            }
        }
        
        internal static string IDS_STATUS_INVALID_CRED {
            get {
                return ResourceManager.GetString("IDS_STATUS_INVALID_CRED", resourceCulture);
            }
        }
        
        internal static string IDS_STATUS_PREPARING {
            get {
                return ResourceManager.GetString("IDS_STATUS_PREPARING", resourceCulture);
            }
        }
        
        internal static string IDS_STATUS_UPLOADING {
            get {
                return ResourceManager.GetString("IDS_STATUS_UPLOADING", resourceCulture);
            }
        }
        
        internal static string IDS_STATUS_USER_SUSPENDED {
            get {
                return ResourceManager.GetString("IDS_STATUS_USER_SUSPENDED", resourceCulture);
            }
        }
        
        internal static string IDS_STATUS_VERIFY {
            get {
                return ResourceManager.GetString("IDS_STATUS_VERIFY", resourceCulture);
            }
        }
        
        internal static string IDS_STATUS_WAITING_NEXT_RUN {
            get {
                return ResourceManager.GetString("IDS_STATUS_WAITING_NEXT_RUN", resourceCulture);
            }
        }
        
        internal static string IDS_STOP_CES {
            get {
                return ResourceManager.GetString("IDS_STOP_CES", resourceCulture);
            }
        }
        
        internal static string IDS_SUBSCRIBE_WARNING_INFO {
            get {
                return ResourceManager.GetString("IDS_SUBSCRIBE_WARNING_INFO", resourceCulture);
            }
        }
        
        internal static string IDS_SURE_REMOVE {
            get {
                return ResourceManager.GetString("IDS_SURE_REMOVE", resourceCulture);
            }
        }
        
        internal static string IDS_SURE_SAVE {
            get {
                return ResourceManager.GetString("IDS_SURE_SAVE", resourceCulture);
            }
        }
        
        internal static string IDS_SYNC_FAILED {
            get {
                return ResourceManager.GetString("IDS_SYNC_FAILED", resourceCulture);
            }
        }
        
        internal static string IDS_SYNC_SUCCESS {
            get {
                return ResourceManager.GetString("IDS_SYNC_SUCCESS", resourceCulture);
            }
        }
        
        internal static string IDS_SYSTRAY_TOOLS {
            get {
                return ResourceManager.GetString("IDS_SYSTRAY_TOOLS", resourceCulture);
            }
        }
        
        internal static string IDS_TEXT_DISKFULL {
            get {
                return ResourceManager.GetString("IDS_TEXT_DISKFULL", resourceCulture);
            }
        }
        
        internal static string IDS_TEXT_PROTECTING {
            get {
                return ResourceManager.GetString("IDS_TEXT_PROTECTING", resourceCulture);
            }
        }
        
        internal static string IDS_THROTTLE_LIMIT_FREE_INFO {
            get {
                return ResourceManager.GetString("IDS_THROTTLE_LIMIT_FREE_INFO", resourceCulture);
            }
        }
        
        internal static string IDS_THROTTLE_TIME_CONFLICT {
            get {
                return ResourceManager.GetString("IDS_THROTTLE_TIME_CONFLICT", resourceCulture);
            }
        }
        
        internal static string IDS_THUMBS_RULE_INFO {
            get {
                return ResourceManager.GetString("IDS_THUMBS_RULE_INFO", resourceCulture);
            }
        }
        
        internal static string IDS_TITLE_DISKFULL {
            get {
                return ResourceManager.GetString("IDS_TITLE_DISKFULL", resourceCulture);
            }
        }
        
        internal static string IDS_TRAY_BUYSPACE {
            get {
                return ResourceManager.GetString("IDS_TRAY_BUYSPACE", resourceCulture);
            }
        }
        
        internal static string IDS_TRAY_CHECK_UPDATE {
            get {
                return ResourceManager.GetString("IDS_TRAY_CHECK_UPDATE", resourceCulture);
            }
        }
        
        internal static string IDS_TRAY_MENU_USED_SPACE {
            get {
                return ResourceManager.GetString("IDS_TRAY_MENU_USED_SPACE", resourceCulture);
            }
        }
        
        internal static string IDS_TRAY_PENDING_COUNT {
            get {
                return ResourceManager.GetString("IDS_TRAY_PENDING_COUNT", resourceCulture);
            }
        }
        
        internal static string IDS_TRAY_PENDING_NA {
            get {
                return ResourceManager.GetString("IDS_TRAY_PENDING_NA", resourceCulture);
            }
        }
        
        internal static string IDS_TRAY_UPDATE_AVAILABLE {
            get {
                return ResourceManager.GetString("IDS_TRAY_UPDATE_AVAILABLE", resourceCulture);
            }
        }
        
        internal static string IDS_TRIAL_EXPIRED {
            get {
                return ResourceManager.GetString("IDS_TRIAL_EXPIRED", resourceCulture);
            }
        }
        
        internal static string IDS_TRIAL_STORAGE_FULL {
            get {
                return ResourceManager.GetString("IDS_TRIAL_STORAGE_FULL", resourceCulture);
            }
        }
        
        internal static string IDS_TRIAL_WILL_EXPIRE {
            get {
                return ResourceManager.GetString("IDS_TRIAL_WILL_EXPIRE", resourceCulture);
            }
        }
        
        internal static string IDS_TT_AWAITING_ACTIVATE {
            get {
                return ResourceManager.GetString("IDS_TT_AWAITING_ACTIVATE", resourceCulture);
            }
        }
        
        internal static string IDS_TT_PAUSED {
            get {
                return ResourceManager.GetString("IDS_TT_PAUSED", resourceCulture);
            }
        }
        
        internal static string IDS_UNBEATABLE {
            get {
                return ResourceManager.GetString("IDS_UNBEATABLE", resourceCulture);
            }
        }
        
        internal static string IDS_UNLIMITED_STORAGE {
            get {
                return ResourceManager.GetString("IDS_UNLIMITED_STORAGE", resourceCulture);
            }
        }
        
        internal static string IDS_UPDATE_WARNING {
            get {
                return ResourceManager.GetString("IDS_UPDATE_WARNING", resourceCulture);
            }
        }
        
        internal static string IDS_UPGRADE_ACCOUNT {
            get {
                return ResourceManager.GetString("IDS_UPGRADE_ACCOUNT", resourceCulture);
            }
        }
        
        internal static string IDS_UPGRADE_NOW {
            get {
                return ResourceManager.GetString("IDS_UPGRADE_NOW", resourceCulture);
            }
        }
        
        internal static string IDS_UPLOAD_MULTI_THREADS_INFO {
            get {
                return ResourceManager.GetString("IDS_UPLOAD_MULTI_THREADS_INFO", resourceCulture);
            }
        }
        
        internal static string IDS_USED_SPACE {
            get {
                return ResourceManager.GetString("IDS_USED_SPACE", resourceCulture);
            }
        }
        
        internal static string IDS_VERIFY {
            get {
                return ResourceManager.GetString("IDS_VERIFY", resourceCulture);
            }
        }
        
        internal static string IDS_VERIFYING_LOADER {
            get {
                return ResourceManager.GetString("IDS_VERIFYING_LOADER", resourceCulture);
            }
        }
        
        internal static string IDS_VNUM {
            get {
                return ResourceManager.GetString("IDS_VNUM", resourceCulture);
            }
        }
        
        internal static string IDS_WAR_COPY_CACHE_ABORT {
            get {
                return ResourceManager.GetString("IDS_WAR_COPY_CACHE_ABORT", resourceCulture);
            }
        }
        
        internal static string IDS_WAR_LOW_COLD_SPACE {
            get {
                return ResourceManager.GetString("IDS_WAR_LOW_COLD_SPACE", resourceCulture);
            }
        }
        
        internal static string IDS_WAR_LOW_INSTANT_SPACE {
            get {
                return ResourceManager.GetString("IDS_WAR_LOW_INSTANT_SPACE", resourceCulture);
            }
        }
        
        internal static string IDS_WAR_RESTORE_SKIP_ALL {
            get {
                return ResourceManager.GetString("IDS_WAR_RESTORE_SKIP_ALL", resourceCulture);
            }
        }
        
        internal static string IDS_WARNING_COPY {
            get {
                return ResourceManager.GetString("IDS_WARNING_COPY", resourceCulture);
            }
        }
        
        internal static string IDS_WARNING_UPLOAD {
            get {
                return ResourceManager.GetString("IDS_WARNING_UPLOAD", resourceCulture);
            }
        }
        
        internal static string IDS_WHATS_NEW {
            get {
                return ResourceManager.GetString("IDS_WHATS_NEW", resourceCulture);
            }
        }
        
        internal static string IDS_WIFI_SAFELIST {
            get {
                return ResourceManager.GetString("IDS_WIFI_SAFELIST", resourceCulture);
            }
        }
        
        internal static string IDS_WIN_USERNAME {
            get {
                return ResourceManager.GetString("IDS_WIN_USERNAME", resourceCulture);
            }
        }
        
        internal static string IDS_WINDOWS_AUTH_ERR {
            get {
                return ResourceManager.GetString("IDS_WINDOWS_AUTH_ERR", resourceCulture);
            }
        }
        
        internal static string IDS_WINPASS_CHANGE_INFO {
            get {
                return ResourceManager.GetString("IDS_WINPASS_CHANGE_INFO", resourceCulture);
            }
        }
        
        internal static string IDS_DALVONIA_BACKGROUND_PROCESS {
            get {
                return ResourceManager.GetString("IDS_DALVONIA_BACKGROUND_PROCESS", resourceCulture);
            }
        }
        
        internal static string IDS_DALVONIA_CACHE_INFO {
            get {
                return ResourceManager.GetString("IDS_DALVONIA_CACHE_INFO", resourceCulture);
            }
        }
        
        internal static string IDS_DALVONIA_FRRE_NA_COUNTRY {
            get {
                return ResourceManager.GetString("IDS_DALVONIA_FRRE_NA_COUNTRY", resourceCulture);
            }
        }
        
        internal static string IGNORE_INFO {
            get {
                return ResourceManager.GetString("IGNORE_INFO", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap IMG_BACK {
            get {
                object obj = ResourceManager.GetObject("IMG_BACK", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap IMG_BACK_DISABLED {
            get {
                object obj = ResourceManager.GetObject("IMG_BACK_DISABLED", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap IMG_BACK_SMALL {
            get {
                object obj = ResourceManager.GetObject("IMG_BACK_SMALL", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap IMG_BACK_SMALL_DISABLED {
            get {
                object obj = ResourceManager.GetObject("IMG_BACK_SMALL_DISABLED", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap IMG_DONE {
            get {
                object obj = ResourceManager.GetObject("IMG_DONE", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap IMG_DONE_DISABLED {
            get {
                object obj = ResourceManager.GetObject("IMG_DONE_DISABLED", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap IMG_DONE_SMALL {
            get {
                object obj = ResourceManager.GetObject("IMG_DONE_SMALL", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap IMG_DONE_SMALL_DISABLED {
            get {
                object obj = ResourceManager.GetObject("IMG_DONE_SMALL_DISABLED", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap IMG_HELP {
            get {
                object obj = ResourceManager.GetObject("IMG_HELP", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap IMG_NEXT {
            get {
                object obj = ResourceManager.GetObject("IMG_NEXT", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap IMG_NEXT_DISABLED {
            get {
                object obj = ResourceManager.GetObject("IMG_NEXT_DISABLED", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap IMG_REFRESH {
            get {
                object obj = ResourceManager.GetObject("IMG_REFRESH", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string INSTANT_STORAGE {
            get {
                return ResourceManager.GetString("INSTANT_STORAGE", resourceCulture);
            }
        }
        
        internal static string ITEMS {
            get {
                return ResourceManager.GetString("ITEMS", resourceCulture);
            }
        }
        
        internal static string KILO_BYTE {
            get {
                return ResourceManager.GetString("KILO_BYTE", resourceCulture);
            }
        }
        
        internal static string KILOBIT_PER_SECOND {
            get {
                return ResourceManager.GetString("KILOBIT_PER_SECOND", resourceCulture);
            }
        }
        
        internal static string LAN_CONNECTION {
            get {
                return ResourceManager.GetString("LAN_CONNECTION", resourceCulture);
            }
        }
        
        internal static string LAST_RUN {
            get {
                return ResourceManager.GetString("LAST_RUN", resourceCulture);
            }
        }
        
        internal static string LATER {
            get {
                return ResourceManager.GetString("LATER", resourceCulture);
            }
        }
        
        internal static string LBL_ABORT {
            get {
                return ResourceManager.GetString("LBL_ABORT", resourceCulture);
            }
        }
        
        internal static string LBL_COMPUTER_NAME {
            get {
                return ResourceManager.GetString("LBL_COMPUTER_NAME", resourceCulture);
            }
        }
        
        internal static string LBL_FAILED_RESTORE_TITLE {
            get {
                return ResourceManager.GetString("LBL_FAILED_RESTORE_TITLE", resourceCulture);
            }
        }
        
        internal static string LBL_LOGIN {
            get {
                return ResourceManager.GetString("LBL_LOGIN", resourceCulture);
            }
        }
        
        internal static string LBL_RESTORE_SIZE_TITLE {
            get {
                return ResourceManager.GetString("LBL_RESTORE_SIZE_TITLE", resourceCulture);
            }
        }
        
        internal static string LBL_RESTORED_TITLE {
            get {
                return ResourceManager.GetString("LBL_RESTORED_TITLE", resourceCulture);
            }
        }
        
        internal static string LBL_SPEED_TITLE {
            get {
                return ResourceManager.GetString("LBL_SPEED_TITLE", resourceCulture);
            }
        }
        
        internal static string LEARNMORE {
            get {
                return ResourceManager.GetString("LEARNMORE", resourceCulture);
            }
        }
        
        internal static string LIMIT {
            get {
                return ResourceManager.GetString("LIMIT", resourceCulture);
            }
        }
        
        internal static string LINK_CHANGE {
            get {
                return ResourceManager.GetString("LINK_CHANGE", resourceCulture);
            }
        }
        
        internal static string LISTVIEW_DATEMOD_HEADER {
            get {
                return ResourceManager.GetString("LISTVIEW_DATEMOD_HEADER", resourceCulture);
            }
        }
        
        internal static string LISTVIEW_NAME_HEADER {
            get {
                return ResourceManager.GetString("LISTVIEW_NAME_HEADER", resourceCulture);
            }
        }
        
        internal static string LISTVIEW_SIZE_HEADER {
            get {
                return ResourceManager.GetString("LISTVIEW_SIZE_HEADER", resourceCulture);
            }
        }
        
        internal static string MAIL {
            get {
                return ResourceManager.GetString("MAIL", resourceCulture);
            }
        }
        
        internal static string MEGA_BYTE {
            get {
                return ResourceManager.GetString("MEGA_BYTE", resourceCulture);
            }
        }
        
        internal static string MEGABIT_PER_SECOND {
            get {
                return ResourceManager.GetString("MEGABIT_PER_SECOND", resourceCulture);
            }
        }
        
        internal static string MINS {
            get {
                return ResourceManager.GetString("MINS", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap MOB_APPS {
            get {
                object obj = ResourceManager.GetObject("MOB_APPS", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string MOBILE_APPS {
            get {
                return ResourceManager.GetString("MOBILE_APPS", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap MOBILE_SETTINGS_ICON {
            get {
                object obj = ResourceManager.GetObject("MOBILE_SETTINGS_ICON", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string MON {
            get {
                return ResourceManager.GetString("MON", resourceCulture);
            }
        }
        
        internal static string MUSIC {
            get {
                return ResourceManager.GetString("MUSIC", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap MUSIC_ICO_LIST {
            get {
                object obj = ResourceManager.GetObject("MUSIC_ICO_LIST", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string MYCOMPUTER {
            get {
                return ResourceManager.GetString("MYCOMPUTER", resourceCulture);
            }
        }
        
        internal static string MYCOMPUTER_XP {
            get {
                return ResourceManager.GetString("MYCOMPUTER_XP", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap NET_ICO_LIST {
            get {
                object obj = ResourceManager.GetObject("NET_ICO_LIST", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string NETWORK {
            get {
                return ResourceManager.GetString("NETWORK", resourceCulture);
            }
        }
        
        internal static string NEW_ITEMS {
            get {
                return ResourceManager.GetString("NEW_ITEMS", resourceCulture);
            }
        }
        
        internal static string NEXT_RUN {
            get {
                return ResourceManager.GetString("NEXT_RUN", resourceCulture);
            }
        }
        
        internal static string NO {
            get {
                return ResourceManager.GetString("NO", resourceCulture);
            }
        }
        
        internal static string NO_BACKUP_ZONE {
            get {
                return ResourceManager.GetString("NO_BACKUP_ZONE", resourceCulture);
            }
        }
        
        internal static string NO_DALVONIA_ZONE {
            get {
                return ResourceManager.GetString("NO_DALVONIA_ZONE", resourceCulture);
            }
        }
        
        internal static string NOTPROTECTED {
            get {
                return ResourceManager.GetString("NOTPROTECTED", resourceCulture);
            }
        }
        
        internal static string OFFICE {
            get {
                return ResourceManager.GetString("OFFICE", resourceCulture);
            }
        }
        
        internal static string ON {
            get {
                return ResourceManager.GetString("ON", resourceCulture);
            }
        }
        
        internal static string ON_SCHEDULE {
            get {
                return ResourceManager.GetString("ON_SCHEDULE", resourceCulture);
            }
        }
        
        internal static string OPEN_LOG_FOLDER {
            get {
                return ResourceManager.GetString("OPEN_LOG_FOLDER", resourceCulture);
            }
        }
        
        internal static string OPEN_PROXY_TEXT {
            get {
                return ResourceManager.GetString("OPEN_PROXY_TEXT", resourceCulture);
            }
        }
        
        internal static string PASSWORD {
            get {
                return ResourceManager.GetString("PASSWORD", resourceCulture);
            }
        }
        
        internal static string PASSWORD_DOESNT_MATCH {
            get {
                return ResourceManager.GetString("PASSWORD_DOESNT_MATCH", resourceCulture);
            }
        }
        
        internal static string PASSWORD_INFO {
            get {
                return ResourceManager.GetString("PASSWORD_INFO", resourceCulture);
            }
        }
        
        internal static string PATH {
            get {
                return ResourceManager.GetString("PATH", resourceCulture);
            }
        }
        
        internal static string PATH_REQUIRED {
            get {
                return ResourceManager.GetString("PATH_REQUIRED", resourceCulture);
            }
        }
        
        internal static string PAUSE {
            get {
                return ResourceManager.GetString("PAUSE", resourceCulture);
            }
        }
        
        internal static string PAUSED {
            get {
                return ResourceManager.GetString("PAUSED", resourceCulture);
            }
        }
        
        internal static string PENDING {
            get {
                return ResourceManager.GetString("PENDING", resourceCulture);
            }
        }
        
        internal static string PENDING_FILES {
            get {
                return ResourceManager.GetString("PENDING_FILES", resourceCulture);
            }
        }
        
        internal static string PERFORM_FULL_SCAN {
            get {
                return ResourceManager.GetString("PERFORM_FULL_SCAN", resourceCulture);
            }
        }
        
        internal static string PERFORMANCE {
            get {
                return ResourceManager.GetString("PERFORMANCE", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap PERFORMANCE_SETTINGS_ICON {
            get {
                object obj = ResourceManager.GetObject("PERFORMANCE_SETTINGS_ICON", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string PHOTOS {
            get {
                return ResourceManager.GetString("PHOTOS", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap PIC_ICO_LIST {
            get {
                object obj = ResourceManager.GetObject("PIC_ICO_LIST", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string PLEASE_SELECT_CONNECTION_TYPE {
            get {
                return ResourceManager.GetString("PLEASE_SELECT_CONNECTION_TYPE", resourceCulture);
            }
        }
        
        internal static string PLEASE_SELECT_DAYS {
            get {
                return ResourceManager.GetString("PLEASE_SELECT_DAYS", resourceCulture);
            }
        }
        
        internal static string PM {
            get {
                return ResourceManager.GetString("PM", resourceCulture);
            }
        }
        
        internal static string PPPoE_3G_CONNECTION {
            get {
                return ResourceManager.GetString("PPPoE_3G_CONNECTION", resourceCulture);
            }
        }
        
        internal static string PREF_AUTO_EXCLUDE {
            get {
                return ResourceManager.GetString("PREF_AUTO_EXCLUDE", resourceCulture);
            }
        }
        
        internal static string PREF_GEN {
            get {
                return ResourceManager.GetString("PREF_GEN", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap PREF_ICON {
            get {
                object obj = ResourceManager.GetObject("PREF_ICON", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string PREF_WIN_ENH {
            get {
                return ResourceManager.GetString("PREF_WIN_ENH", resourceCulture);
            }
        }
        
        internal static string PREFERENCES {
            get {
                return ResourceManager.GetString("PREFERENCES", resourceCulture);
            }
        }
        
        internal static string PRODUCT_NAME {
            get {
                return ResourceManager.GetString("PRODUCT_NAME", resourceCulture);
            }
        }
        
        internal static string PROTECTED {
            get {
                return ResourceManager.GetString("PROTECTED", resourceCulture);
            }
        }
        
        internal static string PROTECTION_LEVEL {
            get {
                return ResourceManager.GetString("PROTECTION_LEVEL", resourceCulture);
            }
        }
        
        internal static string REFRESH {
            get {
                return ResourceManager.GetString("REFRESH", resourceCulture);
            }
        }
        
        internal static string REMOVE {
            get {
                return ResourceManager.GetString("REMOVE", resourceCulture);
            }
        }
        
        internal static string REMOVE_DESC {
            get {
                return ResourceManager.GetString("REMOVE_DESC", resourceCulture);
            }
        }
        
        internal static string REPLACE_FILTER {
            get {
                return ResourceManager.GetString("REPLACE_FILTER", resourceCulture);
            }
        }
        
        internal static string RESET {
            get {
                return ResourceManager.GetString("RESET", resourceCulture);
            }
        }
        
        internal static string RESTOR_STATUS_RESTORING_MORE_FILES {
            get {
                return ResourceManager.GetString("RESTOR_STATUS_RESTORING_MORE_FILES", resourceCulture);
            }
        }
        
        internal static string RESTOR_STATUS_RESTORING_ONE_MORE {
            get {
                return ResourceManager.GetString("RESTOR_STATUS_RESTORING_ONE_MORE", resourceCulture);
            }
        }
        
        internal static string RESTORE {
            get {
                return ResourceManager.GetString("RESTORE", resourceCulture);
            }
        }
        
        internal static string RESTORE_ABORT_WARNING {
            get {
                return ResourceManager.GetString("RESTORE_ABORT_WARNING", resourceCulture);
            }
        }
        
        internal static string RESTORE_ALWAYS_REPLACE_RB {
            get {
                return ResourceManager.GetString("RESTORE_ALWAYS_REPLACE_RB", resourceCulture);
            }
        }
        
        internal static string RESTORE_BTN_BROWSE {
            get {
                return ResourceManager.GetString("RESTORE_BTN_BROWSE", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap RESTORE_BUTTON {
            get {
                object obj = ResourceManager.GetObject("RESTORE_BUTTON", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap RESTORE_BUTTON_DISABLED {
            get {
                object obj = ResourceManager.GetObject("RESTORE_BUTTON_DISABLED", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string RESTORE_CANT_ACCESS_DIRECTORY {
            get {
                return ResourceManager.GetString("RESTORE_CANT_ACCESS_DIRECTORY", resourceCulture);
            }
        }
        
        internal static string RESTORE_DIFF_LOCATION {
            get {
                return ResourceManager.GetString("RESTORE_DIFF_LOCATION", resourceCulture);
            }
        }
        
        internal static string RESTORE_DONT_REPLACE_RB {
            get {
                return ResourceManager.GetString("RESTORE_DONT_REPLACE_RB", resourceCulture);
            }
        }
        
        internal static string RESTORE_ERR_FAILED_CONNECTION {
            get {
                return ResourceManager.GetString("RESTORE_ERR_FAILED_CONNECTION", resourceCulture);
            }
        }
        
        internal static string RESTORE_ERROR_NO_FILES_SELECTED {
            get {
                return ResourceManager.GetString("RESTORE_ERROR_NO_FILES_SELECTED", resourceCulture);
            }
        }
        
        internal static string RESTORE_FINISHED {
            get {
                return ResourceManager.GetString("RESTORE_FINISHED", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap RESTORE_ICON {
            get {
                object obj = ResourceManager.GetObject("RESTORE_ICON", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap RESTORE_LOADER {
            get {
                object obj = ResourceManager.GetObject("RESTORE_LOADER", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string RESTORE_LOCATION_TITLE {
            get {
                return ResourceManager.GetString("RESTORE_LOCATION_TITLE", resourceCulture);
            }
        }
        
        internal static string RESTORE_LOG_FAILED {
            get {
                return ResourceManager.GetString("RESTORE_LOG_FAILED", resourceCulture);
            }
        }
        
        internal static string RESTORE_LOG_SUCCESS {
            get {
                return ResourceManager.GetString("RESTORE_LOG_SUCCESS", resourceCulture);
            }
        }
        
        internal static string RESTORE_OPTIONS_TITLE {
            get {
                return ResourceManager.GetString("RESTORE_OPTIONS_TITLE", resourceCulture);
            }
        }
        
        internal static string RESTORE_POPULATE_INFO {
            get {
                return ResourceManager.GetString("RESTORE_POPULATE_INFO", resourceCulture);
            }
        }
        
        internal static string RESTORE_REPLACE_FILE_OPTIONS_INFO {
            get {
                return ResourceManager.GetString("RESTORE_REPLACE_FILE_OPTIONS_INFO", resourceCulture);
            }
        }
        
        internal static string RESTORE_REPLACE_FILE_OPTIONS_TITLE {
            get {
                return ResourceManager.GetString("RESTORE_REPLACE_FILE_OPTIONS_TITLE", resourceCulture);
            }
        }
        
        internal static string RESTORE_REPLACE_NEWER_RB {
            get {
                return ResourceManager.GetString("RESTORE_REPLACE_NEWER_RB", resourceCulture);
            }
        }
        
        internal static string RESTORE_REPORT_TITLE {
            get {
                return ResourceManager.GetString("RESTORE_REPORT_TITLE", resourceCulture);
            }
        }
        
        internal static string RESTORE_SPICIFY_DESTINATION_ERR {
            get {
                return ResourceManager.GetString("RESTORE_SPICIFY_DESTINATION_ERR", resourceCulture);
            }
        }
        
        internal static string RESTORE_STATUS_ABORTING {
            get {
                return ResourceManager.GetString("RESTORE_STATUS_ABORTING", resourceCulture);
            }
        }
        
        internal static string RESTORE_STATUS_READYING {
            get {
                return ResourceManager.GetString("RESTORE_STATUS_READYING", resourceCulture);
            }
        }
        
        internal static string RESTORE_STATUS_RESTORING {
            get {
                return ResourceManager.GetString("RESTORE_STATUS_RESTORING", resourceCulture);
            }
        }
        
        internal static string RESTORE_STATUS_TITLE {
            get {
                return ResourceManager.GetString("RESTORE_STATUS_TITLE", resourceCulture);
            }
        }
        
        internal static string RESTORE_TEXT {
            get {
                return ResourceManager.GetString("RESTORE_TEXT", resourceCulture);
            }
        }
        
        internal static string RESTORE_TITLE {
            get {
                return ResourceManager.GetString("RESTORE_TITLE", resourceCulture);
            }
        }
        
        internal static string RESTORE_TO_ALT_RB {
            get {
                return ResourceManager.GetString("RESTORE_TO_ALT_RB", resourceCulture);
            }
        }
        
        internal static string RESTORE_TO_ORG_RB {
            get {
                return ResourceManager.GetString("RESTORE_TO_ORG_RB", resourceCulture);
            }
        }
        
        internal static string RESUME {
            get {
                return ResourceManager.GetString("RESUME", resourceCulture);
            }
        }
        
        internal static string RETORE_VIEW_CHECKED_WARNING {
            get {
                return ResourceManager.GetString("RETORE_VIEW_CHECKED_WARNING", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap rLeft {
            get {
                object obj = ResourceManager.GetObject("rLeft", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap rRight {
            get {
                object obj = ResourceManager.GetObject("rRight", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string RULE {
            get {
                return ResourceManager.GetString("RULE", resourceCulture);
            }
        }
        
        internal static string RUN_NOW {
            get {
                return ResourceManager.GetString("RUN_NOW", resourceCulture);
            }
        }
        
        internal static string SAT {
            get {
                return ResourceManager.GetString("SAT", resourceCulture);
            }
        }
        
        internal static string SAVE {
            get {
                return ResourceManager.GetString("SAVE", resourceCulture);
            }
        }
        
        internal static string SAVED_SUCCESSFULLY {
            get {
                return ResourceManager.GetString("SAVED_SUCCESSFULLY", resourceCulture);
            }
        }
        
        internal static string SCHEDULE_COMPLETES {
            get {
                return ResourceManager.GetString("SCHEDULE_COMPLETES", resourceCulture);
            }
        }
        
        internal static string SCHEDULE_COMPLETES_HIBERNATE {
            get {
                return ResourceManager.GetString("SCHEDULE_COMPLETES_HIBERNATE", resourceCulture);
            }
        }
        
        internal static string SCHEDULE_COMPLETES_NOTHING {
            get {
                return ResourceManager.GetString("SCHEDULE_COMPLETES_NOTHING", resourceCulture);
            }
        }
        
        internal static string SCHEDULE_COMPLETES_SHUTDOWN {
            get {
                return ResourceManager.GetString("SCHEDULE_COMPLETES_SHUTDOWN", resourceCulture);
            }
        }
        
        internal static string SCHEDULE_COMPLETES_SLEEP {
            get {
                return ResourceManager.GetString("SCHEDULE_COMPLETES_SLEEP", resourceCulture);
            }
        }
        
        internal static string SCHEDULE_END {
            get {
                return ResourceManager.GetString("SCHEDULE_END", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap SCHEDULE_ICON {
            get {
                object obj = ResourceManager.GetObject("SCHEDULE_ICON", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string SCHEDULE_ON {
            get {
                return ResourceManager.GetString("SCHEDULE_ON", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap SCHEDULE_SETTINGS_ICON {
            get {
                object obj = ResourceManager.GetObject("SCHEDULE_SETTINGS_ICON", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string SCHEDULE_START {
            get {
                return ResourceManager.GetString("SCHEDULE_START", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap SECURITY_ICON {
            get {
                object obj = ResourceManager.GetObject("SECURITY_ICON", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string SECURITY_OPTION_1 {
            get {
                return ResourceManager.GetString("SECURITY_OPTION_1", resourceCulture);
            }
        }
        
        internal static string SECURITY_OPTION_2 {
            get {
                return ResourceManager.GetString("SECURITY_OPTION_2", resourceCulture);
            }
        }
        
        internal static string SECURITY_OPTIONS {
            get {
                return ResourceManager.GetString("SECURITY_OPTIONS", resourceCulture);
            }
        }
        
        internal static string SECURITY_OPTIONS_DESC {
            get {
                return ResourceManager.GetString("SECURITY_OPTIONS_DESC", resourceCulture);
            }
        }
        
        internal static string SECURITY_OPTIONS_TEXT {
            get {
                return ResourceManager.GetString("SECURITY_OPTIONS_TEXT", resourceCulture);
            }
        }
        
        internal static string SECURITY_OPTIONS_TEXT_1 {
            get {
                return ResourceManager.GetString("SECURITY_OPTIONS_TEXT_1", resourceCulture);
            }
        }
        
        internal static string SELECT_ALL {
            get {
                return ResourceManager.GetString("SELECT_ALL", resourceCulture);
            }
        }
        
        internal static string SELECT_CONNECTION_TYPE {
            get {
                return ResourceManager.GetString("SELECT_CONNECTION_TYPE", resourceCulture);
            }
        }
        
        internal static string SEMIPROTECTED {
            get {
                return ResourceManager.GetString("SEMIPROTECTED", resourceCulture);
            }
        }
        
        internal static string SETTINGS {
            get {
                return ResourceManager.GetString("SETTINGS", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap SETTINGS_ICON {
            get {
                object obj = ResourceManager.GetObject("SETTINGS_ICON", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string SETTINGS_TEXT {
            get {
                return ResourceManager.GetString("SETTINGS_TEXT", resourceCulture);
            }
        }
        
        internal static string SEVEN_FONT {
            get {
                return ResourceManager.GetString("SEVEN_FONT", resourceCulture);
            }
        }
        
        internal static string SHELL_CONTROL_COL_DATE {
            get {
                return ResourceManager.GetString("SHELL_CONTROL_COL_DATE", resourceCulture);
            }
        }
        
        internal static string SHELL_CONTROL_COL_NAME {
            get {
                return ResourceManager.GetString("SHELL_CONTROL_COL_NAME", resourceCulture);
            }
        }
        
        internal static string SHELL_CONTROL_COL_SIZE {
            get {
                return ResourceManager.GetString("SHELL_CONTROL_COL_SIZE", resourceCulture);
            }
        }
        
        internal static string SHELL_CONTROL_EMPTY_FOLDER_CONTENTS {
            get {
                return ResourceManager.GetString("SHELL_CONTROL_EMPTY_FOLDER_CONTENTS", resourceCulture);
            }
        }
        
        internal static string SHELL_CONTROL_TREE_LOADING {
            get {
                return ResourceManager.GetString("SHELL_CONTROL_TREE_LOADING", resourceCulture);
            }
        }
        
        internal static string SHOW_HIDDEN_FILES {
            get {
                return ResourceManager.GetString("SHOW_HIDDEN_FILES", resourceCulture);
            }
        }
        
        internal static string SHOW_MARKERS {
            get {
                return ResourceManager.GetString("SHOW_MARKERS", resourceCulture);
            }
        }
        
        internal static string SHOWING_PENDING {
            get {
                return ResourceManager.GetString("SHOWING_PENDING", resourceCulture);
            }
        }
        
        internal static string SHUTDOWN {
            get {
                return ResourceManager.GetString("SHUTDOWN", resourceCulture);
            }
        }
        
        internal static string SIGN_IN {
            get {
                return ResourceManager.GetString("SIGN_IN", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap SIGNIN_FORGOT_PASS {
            get {
                object obj = ResourceManager.GetObject("SIGNIN_FORGOT_PASS", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap SIGNIN_MINI_LOADER {
            get {
                object obj = ResourceManager.GetObject("SIGNIN_MINI_LOADER", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap SIGNUP_GEAR {
            get {
                object obj = ResourceManager.GetObject("SIGNUP_GEAR", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string SIGNUP_DALVONIA_ACCOUNT {
            get {
                return ResourceManager.GetString("SIGNUP_DALVONIA_ACCOUNT", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap SIZE_BAR_COLD_ICON {
            get {
                object obj = ResourceManager.GetObject("SIZE_BAR_COLD_ICON", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap SIZE_BAR_ICON {
            get {
                object obj = ResourceManager.GetObject("SIZE_BAR_ICON", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string SIZE_REQUIRED {
            get {
                return ResourceManager.GetString("SIZE_REQUIRED", resourceCulture);
            }
        }
        
        internal static string SKIP {
            get {
                return ResourceManager.GetString("SKIP", resourceCulture);
            }
        }
        
        internal static string SKIP_DESC {
            get {
                return ResourceManager.GetString("SKIP_DESC", resourceCulture);
            }
        }
        
        internal static string SMART_SELECTION_NAME {
            get {
                return ResourceManager.GetString("SMART_SELECTION_NAME", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap SMART_SELECTIONG_BACK_DISABLED {
            get {
                object obj = ResourceManager.GetObject("SMART_SELECTIONG_BACK_DISABLED", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string SMARTSELECTION {
            get {
                return ResourceManager.GetString("SMARTSELECTION", resourceCulture);
            }
        }
        
        internal static string SPACE_USED {
            get {
                return ResourceManager.GetString("SPACE_USED", resourceCulture);
            }
        }
        
        internal static string SPACE_USED_BY_YOU {
            get {
                return ResourceManager.GetString("SPACE_USED_BY_YOU", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap SS_BOOKMARKS {
            get {
                object obj = ResourceManager.GetObject("SS_BOOKMARKS", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap SS_DESKTOP {
            get {
                object obj = ResourceManager.GetObject("SS_DESKTOP", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap SS_DOCUMENTS {
            get {
                object obj = ResourceManager.GetObject("SS_DOCUMENTS", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap SS_EBOOKS {
            get {
                object obj = ResourceManager.GetObject("SS_EBOOKS", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap SS_FINC {
            get {
                object obj = ResourceManager.GetObject("SS_FINC", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap SS_MAIL {
            get {
                object obj = ResourceManager.GetObject("SS_MAIL", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap SS_MUSIC {
            get {
                object obj = ResourceManager.GetObject("SS_MUSIC", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap SS_OFFICS {
            get {
                object obj = ResourceManager.GetObject("SS_OFFICS", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap SS_PHOTOS {
            get {
                object obj = ResourceManager.GetObject("SS_PHOTOS", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap SS_VIDEOS {
            get {
                object obj = ResourceManager.GetObject("SS_VIDEOS", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string SSBOOKSMARKSDESC {
            get {
                return ResourceManager.GetString("SSBOOKSMARKSDESC", resourceCulture);
            }
        }
        
        internal static string SSDESKTOPDESC {
            get {
                return ResourceManager.GetString("SSDESKTOPDESC", resourceCulture);
            }
        }
        
        internal static string SSDOCUMENTSDESC {
            get {
                return ResourceManager.GetString("SSDOCUMENTSDESC", resourceCulture);
            }
        }
        
        internal static string SSEBOOKSDESC {
            get {
                return ResourceManager.GetString("SSEBOOKSDESC", resourceCulture);
            }
        }
        
        internal static string SSFINANCIALDESC {
            get {
                return ResourceManager.GetString("SSFINANCIALDESC", resourceCulture);
            }
        }
        
        internal static string SSMAILDESC {
            get {
                return ResourceManager.GetString("SSMAILDESC", resourceCulture);
            }
        }
        
        internal static string SSMUSICDESC {
            get {
                return ResourceManager.GetString("SSMUSICDESC", resourceCulture);
            }
        }
        
        internal static string SSOFFICEDESC {
            get {
                return ResourceManager.GetString("SSOFFICEDESC", resourceCulture);
            }
        }
        
        internal static string SSPHOTOSDESC {
            get {
                return ResourceManager.GetString("SSPHOTOSDESC", resourceCulture);
            }
        }
        
        internal static string SSVIDEOSDESC {
            get {
                return ResourceManager.GetString("SSVIDEOSDESC", resourceCulture);
            }
        }
        
        internal static string START {
            get {
                return ResourceManager.GetString("START", resourceCulture);
            }
        }
        
        internal static string STATUS {
            get {
                return ResourceManager.GetString("STATUS", resourceCulture);
            }
        }
        
        internal static string STATUS_PROTECTED {
            get {
                return ResourceManager.GetString("STATUS_PROTECTED", resourceCulture);
            }
        }
        
        internal static string STREAM_DESC {
            get {
                return ResourceManager.GetString("STREAM_DESC", resourceCulture);
            }
        }
        
        internal static string STREAM_MORE {
            get {
                return ResourceManager.GetString("STREAM_MORE", resourceCulture);
            }
        }
        
        internal static string STREAM_MUSIC_VIDEOS_PHOTOS {
            get {
                return ResourceManager.GetString("STREAM_MUSIC_VIDEOS_PHOTOS", resourceCulture);
            }
        }
        
        internal static string SUN {
            get {
                return ResourceManager.GetString("SUN", resourceCulture);
            }
        }
        
        internal static string SURE_TO_LEAVE {
            get {
                return ResourceManager.GetString("SURE_TO_LEAVE", resourceCulture);
            }
        }
        
        internal static string SURE_TO_RESET {
            get {
                return ResourceManager.GetString("SURE_TO_RESET", resourceCulture);
            }
        }
        
        internal static string SWITCH_SMART {
            get {
                return ResourceManager.GetString("SWITCH_SMART", resourceCulture);
            }
        }
        
        internal static string SWITCH_TURBO {
            get {
                return ResourceManager.GetString("SWITCH_TURBO", resourceCulture);
            }
        }
        
        internal static string TERA_BYTE {
            get {
                return ResourceManager.GetString("TERA_BYTE", resourceCulture);
            }
        }
        
        internal static string THROTTLE_INTERVAL {
            get {
                return ResourceManager.GetString("THROTTLE_INTERVAL", resourceCulture);
            }
        }
        
        internal static string THROTTLE_UPLOAD {
            get {
                return ResourceManager.GetString("THROTTLE_UPLOAD", resourceCulture);
            }
        }
        
        internal static string THU {
            get {
                return ResourceManager.GetString("THU", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap TIMER_MINI {
            get {
                object obj = ResourceManager.GetObject("TIMER_MINI", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap TITLE_RESTORE_ICON {
            get {
                object obj = ResourceManager.GetObject("TITLE_RESTORE_ICON", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string TITLEDASHBOARD {
            get {
                return ResourceManager.GetString("TITLEDASHBOARD", resourceCulture);
            }
        }
        
        internal static string TO {
            get {
                return ResourceManager.GetString("TO", resourceCulture);
            }
        }
        
        internal static string TOTAL_FILES {
            get {
                return ResourceManager.GetString("TOTAL_FILES", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap TRANS_LAYER {
            get {
                object obj = ResourceManager.GetObject("TRANS_LAYER", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string TRAY_MANU_HELP {
            get {
                return ResourceManager.GetString("TRAY_MANU_HELP", resourceCulture);
            }
        }
        
        internal static string TRAY_MENU_EXIT {
            get {
                return ResourceManager.GetString("TRAY_MENU_EXIT", resourceCulture);
            }
        }
        
        internal static string TRAY_MENU_LAUNCH_WEBSITE {
            get {
                return ResourceManager.GetString("TRAY_MENU_LAUNCH_WEBSITE", resourceCulture);
            }
        }
        
        internal static string TRAY_MENU_OPEN_DALVONIA {
            get {
                return ResourceManager.GetString("TRAY_MENU_OPEN_DALVONIA", resourceCulture);
            }
        }
        
        internal static string TRAY_MENU_RESTORE {
            get {
                return ResourceManager.GetString("TRAY_MENU_RESTORE", resourceCulture);
            }
        }
        
        internal static string TRAY_MENU_RESUME_BACKUP {
            get {
                return ResourceManager.GetString("TRAY_MENU_RESUME_BACKUP", resourceCulture);
            }
        }
        
        internal static string TRAY_MENU_RUNNOW {
            get {
                return ResourceManager.GetString("TRAY_MENU_RUNNOW", resourceCulture);
            }
        }
        
        internal static string TRAY_MENU_SEARCH {
            get {
                return ResourceManager.GetString("TRAY_MENU_SEARCH", resourceCulture);
            }
        }
        
        internal static string TRAY_MENU_SMART_MODE {
            get {
                return ResourceManager.GetString("TRAY_MENU_SMART_MODE", resourceCulture);
            }
        }
        
        internal static string TRAY_MENU_STOP_BACKUP {
            get {
                return ResourceManager.GetString("TRAY_MENU_STOP_BACKUP", resourceCulture);
            }
        }
        
        internal static string TRAY_MENU_SYNC {
            get {
                return ResourceManager.GetString("TRAY_MENU_SYNC", resourceCulture);
            }
        }
        
        internal static string TRAY_MENU_TURBO_MODE {
            get {
                return ResourceManager.GetString("TRAY_MENU_TURBO_MODE", resourceCulture);
            }
        }
        
        internal static string TRIAL_EXP_BUSINESS {
            get {
                return ResourceManager.GetString("TRIAL_EXP_BUSINESS", resourceCulture);
            }
        }
        
        internal static string TRIAL_EXP_HOME {
            get {
                return ResourceManager.GetString("TRIAL_EXP_HOME", resourceCulture);
            }
        }
        
        internal static string TRIAL_FULL_RTF {
            get {
                return ResourceManager.GetString("TRIAL_FULL_RTF", resourceCulture);
            }
        }
        
        internal static string TUE {
            get {
                return ResourceManager.GetString("TUE", resourceCulture);
            }
        }
        
        internal static string UNSELECT_ALL {
            get {
                return ResourceManager.GetString("UNSELECT_ALL", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap UPDATE_BIG {
            get {
                object obj = ResourceManager.GetObject("UPDATE_BIG", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string UPDATE_LATER {
            get {
                return ResourceManager.GetString("UPDATE_LATER", resourceCulture);
            }
        }
        
        internal static string UPDATE_MESSAGE {
            get {
                return ResourceManager.GetString("UPDATE_MESSAGE", resourceCulture);
            }
        }
        
        internal static string UPDATE_NOW {
            get {
                return ResourceManager.GetString("UPDATE_NOW", resourceCulture);
            }
        }
        
        internal static string UPDATE_REBOOT {
            get {
                return ResourceManager.GetString("UPDATE_REBOOT", resourceCulture);
            }
        }
        
        internal static string UPDATE_TITLE {
            get {
                return ResourceManager.GetString("UPDATE_TITLE", resourceCulture);
            }
        }
        
        internal static string UPLOAD_ONLY_CONNECTION {
            get {
                return ResourceManager.GetString("UPLOAD_ONLY_CONNECTION", resourceCulture);
            }
        }
        
        internal static string URL {
            get {
                return ResourceManager.GetString("URL", resourceCulture);
            }
        }
        
        internal static string USER_INTERNAL_PASSWORD {
            get {
                return ResourceManager.GetString("USER_INTERNAL_PASSWORD", resourceCulture);
            }
        }
        
        internal static string USER_OWN_PASSWORD {
            get {
                return ResourceManager.GetString("USER_OWN_PASSWORD", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap VID_ICO_LIST {
            get {
                object obj = ResourceManager.GetObject("VID_ICO_LIST", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string VIDEOS {
            get {
                return ResourceManager.GetString("VIDEOS", resourceCulture);
            }
        }
        
        internal static string VIEW_LOG {
            get {
                return ResourceManager.GetString("VIEW_LOG", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap WARNING {
            get {
                object obj = ResourceManager.GetObject("WARNING", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap WARNING_MINUTE {
            get {
                object obj = ResourceManager.GetObject("WARNING_MINUTE", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string WARNING_PASSWORD {
            get {
                return ResourceManager.GetString("WARNING_PASSWORD", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap WARNING_SMALL {
            get {
                object obj = ResourceManager.GetObject("WARNING_SMALL", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap WARNING_TINY {
            get {
                object obj = ResourceManager.GetObject("WARNING_TINY", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap WARNING_WHITE {
            get {
                object obj = ResourceManager.GetObject("WARNING_WHITE", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string WED {
            get {
                return ResourceManager.GetString("WED", resourceCulture);
            }
        }
        
        internal static string WHATS_COLD_STORAGE {
            get {
                return ResourceManager.GetString("WHATS_COLD_STORAGE", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap WHATS_NEW {
            get {
                object obj = ResourceManager.GetObject("WHATS_NEW", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string WIFI_CONNECTION {
            get {
                return ResourceManager.GetString("WIFI_CONNECTION", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap WIFI_FULL {
            get {
                object obj = ResourceManager.GetObject("WIFI_FULL", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap WIFI_LOW {
            get {
                object obj = ResourceManager.GetObject("WIFI_LOW", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap WIFI_MEDIUM {
            get {
                object obj = ResourceManager.GetObject("WIFI_MEDIUM", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap WIFI_NOT_SECURE {
            get {
                object obj = ResourceManager.GetObject("WIFI_NOT_SECURE", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static System.Drawing.Bitmap WIFI_SECURE {
            get {
                object obj = ResourceManager.GetObject("WIFI_SECURE", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static string WINXP_ADD_FOLDERS_DESC {
            get {
                return ResourceManager.GetString("WINXP_ADD_FOLDERS_DESC", resourceCulture);
            }
        }
        
        internal static string WINXP_ADD_FOLDERS_DESC_1 {
            get {
                return ResourceManager.GetString("WINXP_ADD_FOLDERS_DESC_1", resourceCulture);
            }
        }
        
        internal static string WORKING_PROTECTION_LEVEL {
            get {
                return ResourceManager.GetString("WORKING_PROTECTION_LEVEL", resourceCulture);
            }
        }
        
        internal static string XP_FONT {
            get {
                return ResourceManager.GetString("XP_FONT", resourceCulture);
            }
        }
        
        internal static string YES {
            get {
                return ResourceManager.GetString("YES", resourceCulture);
            }
        }
        
        internal static System.Drawing.Icon QUAVANIX_NORMAL {
            get {
                object obj = ResourceManager.GetObject("QUAVANIX_NORMAL", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
    }
}
