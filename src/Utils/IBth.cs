using System.Collections.ObjectModel;

namespace ZendaLia.Utils
{
    public interface IBth
    {
        /// <summary>
        /// The meaning of sleepTime and readAsCharArray depends on the implementation, which is not
        /// shown.
        /// </summary>
        void Start(string name, int sleepTime, bool readAsCharArray);

        void Cancel();

        /// <summary>
        /// Returns an observable collection so a bound view can follow changes.
        /// </summary>
        ObservableCollection<string> PairedDevices();
    }
}
