// Stand-in for the Android platform: notifications, channels and pending intents.
using System.Collections.Generic;
using System.Linq;
using Android.Content;

namespace Android.App
{
    public enum NotificationImportance { Unspecified = -1000, None = 0, Min = 1, Low = 2, Default = 3, High = 4, Max = 5 }
    [System.Flags] public enum NotificationFlags { ShowLights = 1, OngoingEvent = 2, Insistent = 4, OnlyAlertOnce = 8, AutoCancel = 16, NoClear = 32, ForegroundService = 64 }
    [System.Flags] public enum NotificationDefaults { All = -1, Sound = 1, Vibrate = 2, Lights = 4 }
    [System.Flags] public enum PendingIntentFlags { OneShot = 0x40000000, NoCreate = 0x20000000, CancelCurrent = 0x10000000, UpdateCurrent = 0x8000000, Immutable = 0x4000000, Mutable = 0x2000000 }

    public partial class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance) { Id = id; Name = name; Importance = importance; }
        public string Id { get; }
        public string Name { get; }
        public NotificationImportance Importance { get; }
        /// <summary>
        /// These three setters ignore their arguments here, so a channel never records vibration,
        /// lights or sound, unlike Android, which stores them on the channel.
        /// </summary>
        public void EnableVibration(bool vibration) { }
        public void EnableLights(bool lights) { }
        public void SetSound(Android.Net.Uri sound, Android.Media.AudioAttributes audioAttributes) { }
    }

    public partial class Notification : Java.Lang.Object
    {
        public NotificationFlags Flags;
        public NotificationDefaults Defaults;
        public PendingIntent ContentIntent, DeleteIntent;
        public string ChannelId { get; internal set; }
        // Stand-in: what the notification shade shows, and the id it was posted with.
        public int Id, SmallIcon, Visibility;
        public string Title, Text, BigText, Summary, Category;
        public List<string> Lines;
        public Android.Graphics.Bitmap Picture;
    }

    public partial class NotificationManager : Java.Lang.Object
    {
        static StandIn.Device Dev => StandIn.Device.Current;

        public void CreateNotificationChannel(NotificationChannel channel)
        {
            // A second channel with an existing id is ignored entirely here, whereas Android
            // updates the existing channel's name and description.
            lock (Dev.Notifications) if (!Dev.Channels.ContainsKey(channel.Id)) Dev.Channels[channel.Id] = channel;
        }

        // A notification with the id of a posted one replaces it.
        public void Notify(int id, Notification notification)
        {
            var list = Dev.Notifications;
            lock (list)
            {
                if (notification.ChannelId == null || !Dev.Channels.ContainsKey(notification.ChannelId)) { Android.Util.Log.Error("NotificationService", "No Channel found for id=" + id); return; }
                notification.Id = id;
                int i = list.FindIndex(n => n.Id == id);
                if (i < 0) list.Add(notification); else list[i] = notification;
            }
        }
    }

    public sealed partial class PendingIntent : Java.Lang.Object
    {
        readonly Context context;
        readonly int kind, requestCode;
        public Intent Intent { get; private set; }

        PendingIntent(Context context, int kind, int requestCode, Intent intent) { this.context = context; this.kind = kind; this.requestCode = requestCode; Intent = intent; }

        /// <summary>
        /// No mutability flag is required here, whereas Android throws IllegalArgumentException
        /// when an app targeting Android 12 or later passes neither Immutable nor Mutable.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => Get(context, 0, requestCode, intent, flags);
        public static PendingIntent GetBroadcast(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => Get(context, 1, requestCode, intent, flags);

        // As on Android: a pending intent with the same kind, request code and intent filter is the same one;
        // UpdateCurrent puts the new extras in it, CancelCurrent replaces it, otherwise it keeps its old intent.
        static PendingIntent Get(Context context, int kind, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            var all = StandIn.Device.Current.PendingIntents;
            lock (all)
            {
                var old = all.FirstOrDefault(p => p.kind == kind && p.requestCode == requestCode && Filter(p.Intent) == Filter(intent));
                if (old != null && (flags & PendingIntentFlags.CancelCurrent) != 0) { all.Remove(old); old = null; }
                if (old == null)
                {
                    if ((flags & PendingIntentFlags.NoCreate) != 0) return null;
                    all.Add(old = new PendingIntent(context, kind, requestCode, intent));
                }
                else if ((flags & PendingIntentFlags.UpdateCurrent) != 0) old.Intent = intent;
                return old;
            }
        }

        static string Filter(Intent i) => string.Join("|", i.Action, i.Component?.ClassName, i.Data?.ToString(), i.Type, i.Package, string.Join(",", i.Categories));

        public void Send()
        {
            var intent = Intent;
            StandIn.Device.Current.Post(() =>
            {
                if (kind == 0) context.StartActivity(intent.AddFlags(ActivityFlags.NewTask));
                else context.SendBroadcast(intent);
            });
        }
    }
}

namespace AndroidX.Core.App
{
    using Android.App;

    public partial class NotificationCompat : Java.Lang.Object
    {
        public const int VisibilityPublic = 1;

        public abstract partial class Style : Java.Lang.Object
        {
            protected string summary;
            internal abstract void Apply(Notification n);
        }

        public partial class BigTextStyle : Style
        {
            string text;
            public BigTextStyle BigText(string cs) { text = cs; return this; }
            public BigTextStyle SetSummaryText(string cs) { summary = cs; return this; }
            internal override void Apply(Notification n) { n.BigText = text; n.Summary = summary; }
        }

        public partial class BigPictureStyle : Style
        {
            Android.Graphics.Bitmap picture;
            public BigPictureStyle BigPicture(Android.Graphics.Bitmap b) { picture = b; return this; }
            public BigPictureStyle SetSummaryText(string cs) { summary = cs; return this; }
            internal override void Apply(Notification n) { n.Picture = picture; n.Summary = summary; }
        }

        public partial class InboxStyle : Style
        {
            readonly List<string> lines = new List<string>();
            public InboxStyle AddLine(string cs) { lines.Add(cs); return this; }
            public InboxStyle SetSummaryText(string cs) { summary = cs; return this; }
            internal override void Apply(Notification n) { n.Lines = lines; n.Summary = summary; }
        }

        public partial class Builder : Java.Lang.Object
        {
            readonly Notification n = new Notification();
            Style style;

            public Builder(Android.Content.Context context, string channelId) { n.ChannelId = channelId; }

            public Builder SetDefaults(int defaults) { n.Defaults = (NotificationDefaults)defaults; return this; }
            public Builder SetContentIntent(PendingIntent intent) { n.ContentIntent = intent; return this; }
            public Builder SetDeleteIntent(PendingIntent intent) { n.DeleteIntent = intent; return this; }
            public Builder SetSmallIcon(int icon) { n.SmallIcon = icon; return this; }
            public Builder SetCategory(string category) { n.Category = category; return this; }
            public Builder SetVisibility(int visibility) { n.Visibility = visibility; return this; }
            public Builder SetContentTitle(string title) { n.Title = title; return this; }
            public Builder SetContentText(string text) { n.Text = text; return this; }
            public Builder SetStyle(Style s) { style = s; return this; }
            public Builder SetAutoCancel(bool autoCancel) { n.Flags = autoCancel ? n.Flags | NotificationFlags.AutoCancel : n.Flags & ~NotificationFlags.AutoCancel; return this; }

            public Notification Build()
            {
                style?.Apply(n);
                return n;
            }
        }
    }
}
