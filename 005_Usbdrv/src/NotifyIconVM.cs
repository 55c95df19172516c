/*
 * Tray icon view model holding the command that opens configuration; the command is null until
 * assigned from outside.
 */
namespace Usbdrv
{
    public class NotifyIconVM : ViewModelBase
    {
        private RelayCommand _configurationCmd;

        public NotifyIconVM()
        {
        }

        public RelayCommand ConfigurationCmd
        {
            get { return _configurationCmd; }
            // Notifies on every assignment, even of the same command, so bindings pick up a
            // command set after construction.
            set
            {
                _configurationCmd = value;
                OnPropertyChanged(nameof(ConfigurationCmd));
            }
        }
    }
}
