/*
 * Declares Start with a name, sleep time and read flag.
 */
using System.Collections.ObjectModel;

namespace ZendaLia.Utils
{
    public interface IBth
    {
        void Start(string name, int sleepTime, bool readAsCharArray);

        void Cancel();

        ObservableCollection<string> PairedDevices();
    }
}
