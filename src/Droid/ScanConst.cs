/*
 * Holds string constants for Android broadcast intents used by barcode scanners, one static class
 * per device family, with no shared state between them. Each class names one or more intent
 * actions, plus the extra keys under which a received intent carries its decoded text and related
 * fields.
 */
namespace ZendaLia.Droid
{
    public static class ScanConstAlps
    {
        /// <summary>
        /// The write action and the received action use different package prefixes, so each must be
        /// matched on its own.
        /// </summary>
        public const string BARCODEPORT_WRITEDATA_ACTION = "com.android.portservice.BARCODEPORT_WRITEDATA_ACTION";
        public const string BARCODEPORT_WRITEDATA_EXTRA_DATA = "DATA";
        public const string BARCODEPORT_RECEIVEDDATA_ACTION = "com.android.serial.BARCODEPORT_RECEIVEDDATA_ACTION";
        /// <summary>
        /// Both extras use the key "DATA", so one key reads the payload of either action.
        /// </summary>
        public const string BARCODEPORT_RECEIVEDDATA_EXTRA_DATA = "DATA";   
    }
    public static class ScanConstHoney
    {
        public const string ACTION_BARCODE_DATA = "com.honeywell.sample.action.BARCODE_DATA";
        public const string ACTION_CLAIM_SCANNER = "com.honeywell.aidc.action.ACTION_CLAIM_SCANNER";
        public const string ACTION_RELEASE_SCANNER = "com.honeywell.aidc.action.ACTION_RELEASE_SCANNER";
        public const string EXTRA_SCANNER = "com.honeywell.aidc.extra.EXTRA_SCANNER";
        public const string EXTRA_PROFILE = "com.honeywell.aidc.extra.EXTRA_PROFILE";
        public const string EXTRA_PROPERTIES = "com.honeywell.aidc.extra.EXTRA_PROPERTIES";
        /// <summary>
        /// These keys are short bare strings, unlike the fully qualified action names above.
        /// </summary>
        public const string EXTRA_EVENT_DECODE_RESULT = "data";
        public const string EXTRA_EVENT_SYMBOL_NAME = "charset";   
    }
    public static class ScanConstPM
    {
        /// <summary>
        /// Two separate actions, while each extra key below is spelled the same as its constant's
        /// name.
        /// </summary>
        public const string INTENT_EVENT = "device.scanner.EVENT";
        public const string INTENT_USERMSG = "device.common.USERMSG";

        public const string EXTRA_EVENT_DECODE_RESULT = "EXTRA_EVENT_DECODE_RESULT";
        public const string EXTRA_EVENT_DECODE_LENGTH = "EXTRA_EVENT_DECODE_LENGTH";
        public const string EXTRA_EVENT_DECODE_VALUE = "EXTRA_EVENT_DECODE_VALUE";
        public const string EXTRA_EVENT_SYMBOL_NAME = "EXTRA_EVENT_SYMBOL_NAME";
        public const string EXTRA_EVENT_SYMBOL_ID = "EXTRA_EVENT_SYMBOL_ID";
        public const string EXTRA_EVENT_SYMBOL_TYPE = "EXTRA_EVENT_SYMBOL_TYPE";
        public const string EXTRA_EVENT_DECODE_LETTER = "EXTRA_EVENT_DECODE_LETTER";
        public const string EXTRA_EVENT_DECODE_MODIFIER = "EXTRA_EVENT_DECODE_MODIFIER";
        public const string EXTRA_EVENT_DECODE_TIME = "EXTRA_EVENT_DECODE_TIME";    
    }
    public static class ScanConstSupoin
    {
        /// <summary>
        /// One action with two extras: the decoded text and a code type.
        /// </summary>
        public const string INTENT_EVENT = "com.android.server.scannerservice.broadcast";
        public const string EXTRA_EVENT_DECODE_RESULT = "scannerdata";
        public const string EXTRA_EVENT_SYMBOL_NAME = "codetype";   
    }
    public static class ScanConstZebra
    {
        /// <summary>
        /// Each key below has a legacy twin under an older prefix, so a reader can check both.
        /// </summary>
        public const string activity_intent_filter_action = "com.symbol.datawedge.karat";
        public const string datawedge_intent_key_source = "com.symbol.datawedge.source";
        public const string datawedge_intent_key_label_type = "com.symbol.datawedge.label_type";
        public const string datawedge_intent_key_data = "com.symbol.datawedge.data_string";
        public const string datawedge_intent_key_source_legacy = "com.motorolasolutions.emdk.datawedge.source";
        public const string datawedge_intent_key_label_type_legacy = "com.motorolasolutions.emdk.datawedge.label_type";
        public const string datawedge_intent_key_data_legacy = "com.motorolasolutions.emdk.datawedge.data_string";
    }
}
