#pragma warning disable 1591

namespace ZendaLia.Droid {
    public partial class Resource {
        public partial class Drawable {
            // aapt resource value: 0x7f070000
            public const int cb_checked = 2131165184;

            // aapt resource value: 0x7f070001
            public const int firmlogo = 2131165185;

            // aapt resource value: 0x7f070002
            public const int ic_add = 2131165186;

            // aapt resource value: 0x7f070003
            public const int ic_delete = 2131165187;

            // aapt resource value: 0x7f070004
            public const int ic_edit = 2131165188;

            // aapt resource value: 0x7f070005
            public const int ic_kill = 2131165189;

            // aapt resource value: 0x7f070006
            public const int IconKarat = 2131165190;

            // aapt resource value: 0x7f070007
            public const int user_manage = 2131165191;

            // aapt resource value: 0x7f070008
            public const int user_manage2 = 2131165192;

            static Drawable() {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }

            private Drawable() {
            }
        }

        public partial class Id {
            // aapt resource value: 0x7f0b0000
            public const int btnAdminList = 2131427328;

            // aapt resource value: 0x7f0b0001
            public const int btnChangePin = 2131427329;

            // aapt resource value: 0x7f0b0002
            public const int btnConfigLoad = 2131427330;

            // aapt resource value: 0x7f0b0003
            public const int btnDel = 2131427331;

            // aapt resource value: 0x7f0b0004
            public const int btnEdit = 2131427332;

            // aapt resource value: 0x7f0b0005
            public const int btnFingerprint = 2131427333;

            // aapt resource value: 0x7f0b0006
            public const int btnHelp = 2131427334;

            // aapt resource value: 0x7f0b0007
            public const int btnKill = 2131427335;

            // aapt resource value: 0x7f0b0008
            public const int btnLogin = 2131427336;

            // aapt resource value: 0x7f0b0009
            public const int btnManageConnections = 2131427337;

            // aapt resource value: 0x7f0b000a
            public const int btnSaveSettings = 2131427338;

            // aapt resource value: 0x7f0b000b
            public const int btnSettings = 2131427339;

            // aapt resource value: 0x7f0b000c
            public const int btnTestSave = 2131427340;

            // aapt resource value: 0x7f0b000d
            public const int certpassroot = 2131427341;

            // aapt resource value: 0x7f0b000e
            public const int chkBeep = 2131427342;

            // aapt resource value: 0x7f0b000f
            public const int chkFingerprint = 2131427343;

            // aapt resource value: 0x7f0b0010
            public const int chkFlash = 2131427344;

            // aapt resource value: 0x7f0b0011
            public const int chkHttps = 2131427345;

            // aapt resource value: 0x7f0b0012
            public const int chkNotify = 2131427346;

            // aapt resource value: 0x7f0b0013
            public const int configHost = 2131427347;

            // aapt resource value: 0x7f0b0014
            public const int configHttps = 2131427348;

            // aapt resource value: 0x7f0b0015
            public const int configPort = 2131427349;

            // aapt resource value: 0x7f0b0016
            public const int detailToolbar = 2131427350;

            // aapt resource value: 0x7f0b0017
            public const int error = 2131427351;

            // aapt resource value: 0x7f0b0018
            public const int etAdminPass = 2131427352;

            // aapt resource value: 0x7f0b0019
            public const int etCertName = 2131427353;

            // aapt resource value: 0x7f0b001a
            public const int etCertPass = 2131427354;

            // aapt resource value: 0x7f0b001b
            public const int etDescription = 2131427355;

            // aapt resource value: 0x7f0b001c
            public const int etFirmName = 2131427356;

            // aapt resource value: 0x7f0b001d
            public const int etHost = 2131427357;

            // aapt resource value: 0x7f0b001e
            public const int etHostB = 2131427358;

            // aapt resource value: 0x7f0b001f
            public const int etPass = 2131427359;

            // aapt resource value: 0x7f0b0020
            public const int etPort = 2131427360;

            // aapt resource value: 0x7f0b0021
            public const int etPortB = 2131427361;

            // aapt resource value: 0x7f0b0022
            public const int etUser = 2131427362;

            // aapt resource value: 0x7f0b0023
            public const int fab = 2131427363;

            // aapt resource value: 0x7f0b0024
            public const int firmconnectionListBtnDelete = 2131427364;

            // aapt resource value: 0x7f0b0025
            public const int firmconnectionListBtnEdit = 2131427365;

            // aapt resource value: 0x7f0b0026
            public const int firmConnectionListDescriptionTextView = 2131427366;

            // aapt resource value: 0x7f0b0027
            public const int firmconnectionListFirmNameTextView = 2131427367;

            // aapt resource value: 0x7f0b0028
            public const int firmconnectionListImageView = 2131427368;

            // aapt resource value: 0x7f0b0029
            public const int firmConnectionListURLTextView = 2131427369;

            // aapt resource value: 0x7f0b002a
            public const int helpButton = 2131427370;

            // aapt resource value: 0x7f0b002b
            public const int helpWeb = 2131427371;

            // aapt resource value: 0x7f0b002c
            public const int imgBtnDel = 2131427372;

            // aapt resource value: 0x7f0b002d
            public const int imgBtnEdit = 2131427373;

            // aapt resource value: 0x7f0b002e
            public const int imgBtnKill = 2131427374;

            // aapt resource value: 0x7f0b002f
            public const int imgFirmLogo = 2131427375;

            // aapt resource value: 0x7f0b0030
            public const int imgUserStatus = 2131427376;

            // aapt resource value: 0x7f0b0031
            public const int lblDescription = 2131427377;

            // aapt resource value: 0x7f0b0032
            public const int lblFirmNameEdit = 2131427378;

            // aapt resource value: 0x7f0b0033
            public const int listview = 2131427379;

            // aapt resource value: 0x7f0b0034
            public const int loginError = 2131427380;

            // aapt resource value: 0x7f0b0035
            public const int loginPin = 2131427381;

            // aapt resource value: 0x7f0b0036
            public const int mainFrame = 2131427382;

            // aapt resource value: 0x7f0b0037
            public const int messagesCount = 2131427383;

            // aapt resource value: 0x7f0b0038
            public const int myToolbarLight = 2131427384;

            // aapt resource value: 0x7f0b0039
            public const int passwordOne = 2131427385;

            // aapt resource value: 0x7f0b003a
            public const int passwordTwo = 2131427386;

            // aapt resource value: 0x7f0b003b
            public const int qrOverlay = 2131427387;

            // aapt resource value: 0x7f0b003c
            public const int settingsList = 2131427388;

            // aapt resource value: 0x7f0b003d
            public const int settingsToolbar = 2131427389;

            // aapt resource value: 0x7f0b003e
            public const int sPin = 2131427390;

            // aapt resource value: 0x7f0b003f
            public const int text = 2131427391;

            // aapt resource value: 0x7f0b0040
            public const int Textview1 = 2131427392;

            // aapt resource value: 0x7f0b0041
            public const int Textview2 = 2131427393;

            // aapt resource value: 0x7f0b0042
            public const int Textview3 = 2131427394;

            // aapt resource value: 0x7f0b0043
            public const int Textview4 = 2131427395;

            // aapt resource value: 0x7f0b0044
            public const int Textview5 = 2131427396;

            // aapt resource value: 0x7f0b0045
            public const int Textview6 = 2131427397;

            // aapt resource value: 0x7f0b0046
            public const int Textview7 = 2131427398;

            // aapt resource value: 0x7f0b0047
            public const int toolbar = 2131427399;

            // aapt resource value: 0x7f0b0048
            public const int toolbarHelp = 2131427400;

            // aapt resource value: 0x7f0b0049
            public const int txtPasswordOne = 2131427401;

            // aapt resource value: 0x7f0b004a
            public const int txtPasswordTwo = 2131427402;

            // aapt resource value: 0x7f0b004b
            public const int txtWait = 2131427403;

            // aapt resource value: 0x7f0b004c
            public const int userEmpty = 2131427404;

            // aapt resource value: 0x7f0b004d
            public const int userItemCount = 2131427405;

            // aapt resource value: 0x7f0b004e
            public const int userItemDescription = 2131427406;

            // aapt resource value: 0x7f0b004f
            public const int userItemFirm = 2131427407;

            // aapt resource value: 0x7f0b0050
            public const int userList = 2131427408;

            // aapt resource value: 0x7f0b0051
            public const int userToolbar = 2131427409;

            static Id() {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }

            private Id() {
            }
        }

        public partial class Layout {
            // aapt resource value: 0x7f0d0000
            public const int adminpass = 2131558400;

            // aapt resource value: 0x7f0d0001
            public const int AlertDialogLayout = 2131558401;

            // aapt resource value: 0x7f0d0002
            public const int certpass = 2131558402;

            // aapt resource value: 0x7f0d0003
            public const int ConnectionListItem = 2131558403;

            // aapt resource value: 0x7f0d0004
            public const int connectionslistlayoutlight = 2131558404;

            // aapt resource value: 0x7f0d0005
            public const int FirmConnectionListItem = 2131558405;

            // aapt resource value: 0x7f0d0006
            public const int firmdetail = 2131558406;

            // aapt resource value: 0x7f0d0007
            public const int lHelpWeb = 2131558407;

            // aapt resource value: 0x7f0d0008
            public const int login = 2131558408;

            // aapt resource value: 0x7f0d0009
            public const int LSplash = 2131558409;

            // aapt resource value: 0x7f0d000a
            public const int PBarLayout = 2131558410;

            // aapt resource value: 0x7f0d000b
            public const int qrscan = 2131558411;

            // aapt resource value: 0x7f0d000c
            public const int setPin = 2131558412;

            // aapt resource value: 0x7f0d000d
            public const int UserConnectionItem = 2131558413;

            // aapt resource value: 0x7f0d000e
            public const int userconnectionlist = 2131558414;

            // aapt resource value: 0x7f0d000f
            public const int websettings = 2131558415;

            static Layout() {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }

            private Layout() {
            }
        }

        public partial class Mipmap {
            // aapt resource value: 0x7f0e0000
            public const int icon = 2131623936;

            // aapt resource value: 0x7f0e0001
            public const int icon_noti_k = 2131623937;

            static Mipmap() {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }

            private Mipmap() {
            }
        }

        public partial class String {
            // aapt resource value: 0x7f100000
            public const int actual_password = 2131755008;

            // aapt resource value: 0x7f100001
            public const int adminList = 2131755009;

            // aapt resource value: 0x7f100002
            public const int adminPassword = 2131755010;

            // aapt resource value: 0x7f100003
            public const int alerter1 = 2131755011;

            // aapt resource value: 0x7f100004
            public const int alerter2 = 2131755012;

            // aapt resource value: 0x7f100005
            public const int alerter3 = 2131755013;

            // aapt resource value: 0x7f100006
            public const int alerter4 = 2131755014;

            // aapt resource value: 0x7f100007
            public const int alerter5 = 2131755015;

            // aapt resource value: 0x7f100008
            public const int alerter6 = 2131755016;

            // aapt resource value: 0x7f100009
            public const int alerter7 = 2131755017;

            // aapt resource value: 0x7f10000a
            public const int alerter_help = 2131755018;

            // aapt resource value: 0x7f10000b
            public const int alerter_title = 2131755019;

            // aapt resource value: 0x7f10000c
            public const int app_name = 2131755020;

            // aapt resource value: 0x7f10000d
            public const int beepOn = 2131755021;

            // aapt resource value: 0x7f10000e
            public const int biometric_cancel = 2131755022;

            // aapt resource value: 0x7f10000f
            public const int btn_sure_cancel = 2131755023;

            // aapt resource value: 0x7f100010
            public const int btn_sure_ok = 2131755024;

            // aapt resource value: 0x7f100011
            public const int btnLogin = 2131755025;

            // aapt resource value: 0x7f100012
            public const int button_ok = 2131755026;

            // aapt resource value: 0x7f100013
            public const int certName = 2131755027;

            // aapt resource value: 0x7f100014
            public const int certPassword = 2131755028;

            // aapt resource value: 0x7f100015
            public const int changePin = 2131755029;

            // aapt resource value: 0x7f100016
            public const int character_intent_send = 2131755030;

            // aapt resource value: 0x7f100017
            public const int character_intent_view = 2131755031;

            // aapt resource value: 0x7f100018
            public const int configLoadError = 2131755032;

            // aapt resource value: 0x7f100019
            public const int configServer = 2131755033;

            // aapt resource value: 0x7f10001a
            public const int connectionDetailTitle = 2131755034;

            // aapt resource value: 0x7f10001b
            public const int connectionsListTitle = 2131755035;

            // aapt resource value: 0x7f10001c
            public const int default_notification_channel_id = 2131755036;

            // aapt resource value: 0x7f10001d
            public const int description = 2131755037;

            // aapt resource value: 0x7f10001e
            public const int dlgAlert_messageText = 2131755038;

            // aapt resource value: 0x7f10001f
            public const int dlgText_Error = 2131755039;

            // aapt resource value: 0x7f100020
            public const int doNotAskAgain = 2131755040;

            // aapt resource value: 0x7f100021
            public const int doNotify = 2131755041;

            // aapt resource value: 0x7f100022
            public const int downloadErrorReason = 2131755042;

            // aapt resource value: 0x7f100023
            public const int downloadPausedReason = 2131755043;

            // aapt resource value: 0x7f100024
            public const int downloadPending = 2131755044;

            // aapt resource value: 0x7f100025
            public const int downloadRunning = 2131755045;

            // aapt resource value: 0x7f100026
            public const int enterPin = 2131755046;

            // aapt resource value: 0x7f100027
            public const int error_empty_description = 2131755047;

            // aapt resource value: 0x7f100028
            public const int error_occured = 2131755048;

            // aapt resource value: 0x7f100029
            public const int error_pin_len = 2131755049;

            // aapt resource value: 0x7f10002a
            public const int error_wrong_password_repeat = 2131755050;

            // aapt resource value: 0x7f10002b
            public const int error_wrong_pin_repeat = 2131755051;

            // aapt resource value: 0x7f10002c
            public const int errorSslDate = 2131755052;

            // aapt resource value: 0x7f10002d
            public const int errorSslExpired = 2131755053;

            // aapt resource value: 0x7f10002e
            public const int errorSslMessage = 2131755054;

            // aapt resource value: 0x7f10002f
            public const int errorSslPeriod = 2131755055;

            // aapt resource value: 0x7f100030
            public const int errorSslUntrusted = 2131755056;

            // aapt resource value: 0x7f100031
            public const int failed_fingerprint = 2131755057;

            // aapt resource value: 0x7f100032
            public const int fingerprint_description = 2131755058;

            // aapt resource value: 0x7f100033
            public const int fingerprint_hint = 2131755059;

            // aapt resource value: 0x7f100034
            public const int firmName = 2131755060;

            // aapt resource value: 0x7f100035
            public const int fmCertChoice = 2131755061;

            // aapt resource value: 0x7f100036
            public const int fmHelpNew = 2131755062;

            // aapt resource value: 0x7f100037
            public const int gcm_defaultSenderId = 2131755063;

            // aapt resource value: 0x7f100038
            public const int hostAddress = 2131755064;

            // aapt resource value: 0x7f100039
            public const int hostAddressBackup = 2131755065;

            // aapt resource value: 0x7f10003a
            public const int hostPort = 2131755066;

            // aapt resource value: 0x7f10003b
            public const int hostPortBackup = 2131755067;

            // aapt resource value: 0x7f10003c
            public const int invalidUrl = 2131755068;

            // aapt resource value: 0x7f10003d
            public const int lightFlash = 2131755069;

            // aapt resource value: 0x7f10003e
            public const int loadConfiguration = 2131755070;

            // aapt resource value: 0x7f10003f
            public const int loading_done = 2131755071;

            // aapt resource value: 0x7f100040
            public const int loginTitle = 2131755072;

            // aapt resource value: 0x7f100041
            public const int new_password = 2131755073;

            // aapt resource value: 0x7f100042
            public const int new_pin = 2131755074;

            // aapt resource value: 0x7f100043
            public const int newPIN = 2131755075;

            // aapt resource value: 0x7f100044
            public const int noConnections = 2131755076;

            // aapt resource value: 0x7f100045
            public const int nofing = 2131755077;

            // aapt resource value: 0x7f100046
            public const int nopermfing = 2131755078;

            // aapt resource value: 0x7f100047
            public const int ok = 2131755079;

            // aapt resource value: 0x7f100048
            public const int password_for = 2131755080;

            // aapt resource value: 0x7f100049
            public const int password_ok_to_save = 2131755081;

            // aapt resource value: 0x7f10004a
            public const int pin_ok_to_save = 2131755082;

            // aapt resource value: 0x7f10004b
            public const int preference_fbtockenfile_key = 2131755083;

            // aapt resource value: 0x7f10004c
            public const int preferFingerprint = 2131755084;

            // aapt resource value: 0x7f10004d
            public const int progress_loading = 2131755085;

            // aapt resource value: 0x7f10004e
            public const int reg_not_valid_connection = 2131755086;

            // aapt resource value: 0x7f10004f
            public const int remove_firm_confirm = 2131755087;

            // aapt resource value: 0x7f100050
            public const int remove_firm_confirm_cancel = 2131755088;

            // aapt resource value: 0x7f100051
            public const int remove_firm_confirm_ok = 2131755089;

            // aapt resource value: 0x7f100052
            public const int repeat_pin = 2131755090;

            // aapt resource value: 0x7f100053
            public const int savePassword = 2131755091;

            // aapt resource value: 0x7f100054
            public const int savePin = 2131755092;

            // aapt resource value: 0x7f100055
            public const int saveSettings = 2131755093;

            // aapt resource value: 0x7f100056
            public const int scanHint = 2131755094;

            // aapt resource value: 0x7f100057
            public const int scanTitle = 2131755095;

            // aapt resource value: 0x7f100058
            public const int strAddCertificate = 2131755096;

            // aapt resource value: 0x7f100059
            public const int strAlsoWrongFile = 2131755097;

            // aapt resource value: 0x7f10005a
            public const int strCancel = 2131755098;

            // aapt resource value: 0x7f10005b
            public const int strConfigurationPackage = 2131755099;

            // aapt resource value: 0x7f10005c
            public const int strConfigurationRestore = 2131755100;

            // aapt resource value: 0x7f10005d
            public const int strError = 2131755101;

            // aapt resource value: 0x7f10005e
            public const int strImportSertificateFile = 2131755102;

            // aapt resource value: 0x7f10005f
            public const int strOk = 2131755103;

            // aapt resource value: 0x7f100060
            public const int strSave = 2131755104;

            // aapt resource value: 0x7f100061
            public const int strUpdateSettings = 2131755105;

            // aapt resource value: 0x7f100062
            public const int strWrongCertKey = 2131755106;

            // aapt resource value: 0x7f100063
            public const int taffinger = 2131755107;

            // aapt resource value: 0x7f100064
            public const int testAndSave = 2131755108;

            // aapt resource value: 0x7f100065
            public const int title_warning = 2131755109;

            // aapt resource value: 0x7f100066
            public const int updateParamsDone = 2131755110;

            // aapt resource value: 0x7f100067
            public const int useFingerprint = 2131755111;

            // aapt resource value: 0x7f100068
            public const int useHttps = 2131755112;

            // aapt resource value: 0x7f100069
            public const int userConnectionsTitle = 2131755113;

            // aapt resource value: 0x7f10006a
            public const int userName = 2131755114;

            // aapt resource value: 0x7f10006b
            public const int userPassword = 2131755115;

            // aapt resource value: 0x7f10006c
            public const int webSettingsTitle = 2131755116;

            // aapt resource value: 0x7f10006d
            public const int wrong_admin_password = 2131755117;

            // aapt resource value: 0x7f10006e
            public const int wrong_pin = 2131755118;

            // aapt resource value: 0x7f10006f
            public const int wrongAttempt = 2131755119;

            static String() {
                global::Android.Runtime.ResourceIdManager.UpdateIdValues();
            }

            private String() {
            }
        }
    }
}
#pragma warning restore 1591
