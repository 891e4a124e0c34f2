/*
 * Supplies device identity from the Context given to the constructor. It provides a stored random
 * device ID, and a string that joins the first Google account name with a readable device name.
 * The device name comes from Build.Manufacturer and Build.Model, with the first letter of each
 * word upper-cased.
 */
using Android.Accounts;
using Android.Content;
using Android.Preferences;
using Android.OS;
using System;
using System.Linq;

namespace ZendaLia.Droid
{
    public class DroidCompactHardware : IKaratCompactHardware
    {
        Android.Content.Context mainCotext;



        public DroidCompactHardware(Android.Content.Context ctx)
        {
            mainCotext = ctx;
            
        }

        public string GetDeviceID()
        {
            // A random GUID made on the first call and kept in the preferences, so the value stays
            // the same between calls and between launches.
            ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(mainCotext);
            string deviceID = prefs.GetString("device_id", null);
            if (string.IsNullOrEmpty(deviceID))
            {
                deviceID = Guid.NewGuid().ToString();
                // Commit writes synchronously, so the new ID is on disk before it is returned.
                prefs.Edit().PutString("device_id", deviceID).Commit();
            }
            return deviceID;
        }
        public string GetPhoneNumber1()
        {
            // Because this starts empty, the account lookup below runs on every call.
            string deviceData = "";
            if (string.IsNullOrEmpty(deviceData))
            {
                AccountManager manager = Android.Accounts.AccountManager.Get(mainCotext);
                if (manager != null)
                {
                    var googleAccounts = manager.GetAccounts();
                    // Picks the first account whose type is "com.google", compared without regard
                    // to case.
                    Account google = googleAccounts.Where(a => string.Equals(a.Type, "com.google", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

                    if (google != null)
                    {
                        deviceData = google.Name;
                    }
                }
            }
            // The result is "account|device". With no AccountManager or no Google account, the
            // account part is empty, giving something like "|Samsung SM-G960F".
            return $"{deviceData}|{getDeviceName()}";
        }

        public static string getDeviceName()
        {
            string manufacturer = Build.Manufacturer;
            string model = Build.Model;
            // Avoids repeating the maker's name. Manufacturer "HTC" with model "HTC One" gives
            // "HTC One", while "samsung" with "SM-G960F" gives "Samsung SM-G960F". The check is
            // case-sensitive, so "google" with "Pixel 7" gives "Google Pixel 7".
            if (model.StartsWith(manufacturer))
            {
                return capitalize(model);
            }
            else
            {
                return capitalize(manufacturer) + " " + model;
            }
        }

        private static string capitalize(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return str;
            }
            char[] arr = str.ToCharArray();
            bool capitalizeNext = true;
            string phrase = "";
            foreach (char c in arr)
            {
                // Only letters get upper-cased. A leading non-letter keeps the flag set, so
                // "4good" becomes "4Good" and "lge" becomes "Lge". Letters after the first in a
                // word are left as they are.
                if (capitalizeNext && Java.Lang.Character.IsLetter(c))
                {
                    phrase += Java.Lang.Character.ToUpperCase(c);
                    capitalizeNext = false;
                    continue;
                }
                else if (Java.Lang.Character.IsWhitespace(c))
                {
                    capitalizeNext = true;
                }
                phrase += c;
            }
            return phrase;
        }
    }
}
