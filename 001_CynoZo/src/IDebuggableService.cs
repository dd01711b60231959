/*
 * Declares start, stop, pause and continue operations that also raise property-change
 * notifications for implementers.
 */
using System.ServiceProcess;
using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace CynoZo
{
    public interface IDebuggableService : INotifyPropertyChanged
    {
        void Start(string[] args);
        void StopService();
        void Pause();
        void Continue();
    }
}
