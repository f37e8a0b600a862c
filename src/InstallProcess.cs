/*
 * Holds one progress-list entry as an Id fixed at construction, three settable texts and a Status,
 * and raises PropertyChanged for each change so a bound view updates. Description is computed from
 * the others, so every setter that feeds it also raises Description.
 */
using System.ComponentModel;

namespace BootstapperUX
{
    /// <summary>
    /// One entry of the progress list: a step (Detect, Cache) or a package. Entries change after
    /// they are shown, so each change is raised through PropertyChanged.
    /// </summary>
    public class InstallProcess : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            // Copying the delegate first means a subscriber that unsubscribes on another thread
            // between the check and the call cannot leave a null to be invoked.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(name));
        }

        public InstallProcess(string Id)
        {
            _Id = Id;
        }

        private string _Id;
        public string Id
        {
            get { return _Id; }
        }

        private string _DescriptionOverride;
        public string DescriptionOverride
        {
            get { return _DescriptionOverride; }
            set
            {
                // Setting the same value again raises nothing, so repeated updates cause no
                // redundant refreshes.
                if (_DescriptionOverride != value)
                {
                    _DescriptionOverride = value;
                    OnPropertyChanged("DescriptionOverride");
                    OnPropertyChanged("Description");
                }
            }
        }

        private string _Action;
        public string Action
        {
            get { return _Action; }
            set
            {
                if (_Action != value)
                {
                    _Action = value;
                    OnPropertyChanged("Action");
                    OnPropertyChanged("Description");
                }
            }
        }

        private string _Name;
        public string Name
        {
            get { return _Name; }
            set
            {
                if (_Name != value)
                {
                    _Name = value;
                    OnPropertyChanged("Name");
                    OnPropertyChanged("Description");
                }
            }
        }

        private string _Status;
        public string Status
        {
            get { return _Status; }
            set
            {
                if (_Status != value)
                {
                    _Status = value;
                    // Status is not part of Description, so only its own name is raised.
                    OnPropertyChanged("Status");
                }
            }
        }

        /// <summary>
        /// The text shown for the entry: DescriptionOverride when set, else Action and Name, such
        /// as "Installing Writer".
        /// </summary>
        public string Description
        {
            get
            {
                if (!string.IsNullOrEmpty(DescriptionOverride)) return DescriptionOverride;
                // With Action "Removing" and Name unset this gives "Removing " with a trailing
                // space; with both unset it gives a single space.
                return Action + " " + Name;
            }
        }
    }
}
