/*
 * Shows a non-cancelable progress dialog while an action runs off the UI thread, then reports that
 * it is done. The constructor inflates PBarLayout with the message. AsyncTask then calls
 * OnPreExecute to show the dialog and DoInBackground to run the action and wait up to five seconds
 * on the handler. Last, OnPostExecute closes the dialog, shows a toast and may move on to
 * WebSettingsLight.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;
using System;
using System.Threading;

namespace ZendaLia.Droid
{
    public class MyLoadTask : AsyncTask<Java.Lang.Object, Java.Lang.Void, Java.Lang.String>
    {
        /// <summary>
        /// Static, so each new task replaces the handler that every running task waits on.
        /// </summary>
        static public ManualResetEvent EventHandler;
        Dialog dialog;
        Android.App.Activity activity;
        string dialogMessage;
        Android.Views.View layout;
        System.Action myAction;
        DroidLogger dLogger;

        /// <summary>
        /// All fields are set only when act is non-null. OnPreExecute and DoInBackground use
        /// dialog, myAction and EventHandler directly, so a non-null activity is required.
        /// </summary>
        public MyLoadTask(Android.App.Activity act, string message, System.Action toDo, ManualResetEvent handler)
        {
            if (act != null)
            {
                var builder = new AndroidX.AppCompat.App.AlertDialog.Builder(act);
                Android.Views.LayoutInflater inflater = (Android.Views.LayoutInflater)act.GetSystemService(Context.LayoutInflaterService);
                layout = inflater.Inflate(Resource.Layout.PBarLayout, null);
                var text = layout.FindViewById<TextView>(Resource.Id.txtWait);
                if (text != null)
                    text.Text = message;
                activity = act;
                builder.SetView(layout);
                dialog = builder.Create();
                dialogMessage = message;
                myAction = toDo;
                EventHandler = handler;
                dLogger = new DroidLogger();
            }
        }

        protected override void OnPreExecute()
        {
            dialog.SetCancelable(false);
            dialog.Show();
        }

        protected override void OnPostExecute(Java.Lang.Object result)
        {
            hideProgress();
            if (activity != null)
            {
                activity.RunOnUiThread(() =>
                {
                    Toast.MakeText(activity, activity.Resources.GetText(Resource.String.updateParamsDone), ToastLength.Long).Show();
                });
                // Only a WebSettingsFirmDetail whose settings are done is replaced by
                // WebSettingsLight; Finish removes it from the back stack.
                if (activity is WebSettingsFirmDetail && (activity as WebSettingsFirmDetail).IsSettingsDone)
                {
                    var intent = new Intent(activity, typeof(WebSettingsLight));
                    activity.StartActivity(intent);
                    activity.Finish();
                }
            }
            base.OnPostExecute(result);
        }

        /// <summary>
        /// Dismissing a dialog whose activity is finishing or destroyed can throw, so the dialog is
        /// dismissed only while that activity is alive. The reference is cleared either way, so
        /// later calls do nothing.
        /// </summary>
        public void hideProgress()
        {
            if (dialog != null)
            {
                if (dialog.IsShowing)
                {
                    // Check if the activity is still valid before dismissing the dialog
                    Context baseContext = ((ContextWrapper)dialog.Context).BaseContext;
                    if (baseContext is Activity dialogActivity)
                    {
                        if (!dialogActivity.IsFinishing && !dialogActivity.IsDestroyed)
                            dialog.Dismiss();
                    }
                    else
                        dialog.Dismiss();
                }
                dialog = null;
            }
        }

        protected override Java.Lang.Object DoInBackground(params Java.Lang.Object[] native_parms)
        {
            try
            {
                myAction();
                // WaitOne returns after five seconds even if the handler is never set, so the task
                // always completes. The returned string is only passed on to base.OnPostExecute.
                EventHandler.WaitOne(5000);
            }
            catch (Java.Lang.InterruptedException ex)
            {
                dLogger.WriteLineTime("MyLoadTask.DoInBackground InterruptedException : " + ex.ToString(), LogType.ERROR);
            }
            return "test";
        }

        protected override Java.Lang.String RunInBackground(params Java.Lang.Object[] @params)
        {
            return new Java.Lang.String("");
        }
    }
}
