namespace ZendaLia.Droid
{
    /// <summary>
    /// A keyboard-wedge scanner the page registered with the "scanner" command ("id|timeout").
    /// </summary>
    public class ScannerDriverSettings
    {
        public string DriveID { get; set; }

        /// <summary>
        /// Milliseconds without a key that end a code; 0 or less means 2000.
        /// </summary>
        public int TimeoutCode { get; set; }
    }

    public class SerialDriverSettings
    {
    }
}
