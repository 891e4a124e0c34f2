using Android.Content;

namespace ZendaLia.Droid
{
    /// <summary>
    /// Gives an activity the configured interface language. An empty locale keeps the system one.
    /// </summary>
    public class DroidContextWrapper : ContextWrapper
    {
        public DroidContextWrapper(Context baseContext) : base(baseContext)
        {
        }

        public static ContextWrapper Wrap(Context context, string language)
        {
            if (!string.IsNullOrEmpty(language))
            {
                var config = context.Resources.Configuration;
                config.SetLocale(new Java.Util.Locale(language));
                context = context.CreateConfigurationContext(config);
            }
            return new DroidContextWrapper(context);
        }
    }
}
