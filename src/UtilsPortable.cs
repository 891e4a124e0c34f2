/*
 * Network-type and notification-action enums, plus the platform utility contract for shared code.
 * It covers notifications, messages and toasts, reachability and connectivity checks, localized
 * text, the saved FCM token, Wi-Fi control and parsing the server configuration.
 */
using System;

namespace ZendaLia
{
    public enum NetworkType
    {
        Unknown = 0,
        WiFi = 1,
        Mobile = 2,
        LTE = 3,
    }

    public enum NotificationActionType
    {
        ShowSettings = 1,
        ShowActivity = 2,
    }

    public interface IUtilsPortable
    {
        void RunNotification(NotificationItem notItem);
        void ShowMessage(string title, string text, Action afterShowAction = null);
        void ShowToast(string text);
        /// <summary>
        /// except and error are out parameters that carry failure details back to the caller.
        /// </summary>
        bool IsServerPingable(string host, int port, int timout, out Exception except);
        string GetLocalizedText(string key);
        string GetSavedFcmToken();
        void SetWiFiEnabled(bool enabled, out string error);
        bool IsOnline(out NetworkType nType);
        bool IsScreenOFF();
        void ParseServerConfigurationResponce(string responce);
    }
}
