/*
 * Supplies PropertyChanged for the view models; with no name passed, CallerMemberName supplies the
 * calling member, and nothing is raised without subscribers.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TwainTestClient
{
    class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
