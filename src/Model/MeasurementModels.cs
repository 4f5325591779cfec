/*
 * Bindable models for the connected instrument and for project list entries. Both implement
 * INotifyPropertyChanged by raising PropertyChanged from each notifying setter, so bound UI
 * refreshes on assignment. The event fires on every set, even when the new value equals the old
 * one.
 */
using System.ComponentModel;

namespace 光泽度Pro.Model
{
    public class DeviceInfo : INotifyPropertyChanged
    {
        /// <summary>
        /// Placeholder texts shown before a device is connected. LastCalibration starts at the
        /// DateTime default and BatteryLevel at 0.
        /// </summary>
        private string _name = "未连接";
        private string _model = "---";
        private string _serialNumber = "---";
        private DateTime _lastCalibration;
        private bool _isConnected;
        private int _batteryLevel;

        public string Name { get => _name; set { _name = value; OnPropertyChanged(nameof(Name)); } }
        public string Model { get => _model; set { _model = value; OnPropertyChanged(nameof(Model)); } }
        public string SerialNumber { get => _serialNumber; set { _serialNumber = value; OnPropertyChanged(nameof(SerialNumber)); } }
        public DateTime LastCalibration { get => _lastCalibration; set { _lastCalibration = value; OnPropertyChanged(nameof(LastCalibration)); } }
        public bool IsConnected { get => _isConnected; set { _isConnected = value; OnPropertyChanged(nameof(IsConnected)); } }
        public int BatteryLevel { get => _batteryLevel; set { _batteryLevel = value; OnPropertyChanged(nameof(BatteryLevel)); } }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public class ProjectItem : INotifyPropertyChanged
    {
        private string _name;
        private bool _isActive;
        private bool _isEditing;

        /// <summary>
        /// Id, CreatedDate, Description and CloudId are plain auto-properties and raise no change
        /// notification when set later.
        /// </summary>
        public string Id { get; set; }
        public string Name { get => _name; set { _name = value; OnPropertyChanged(nameof(Name)); } }
        public DateTime CreatedDate { get; set; }
        public bool IsActive { get => _isActive; set { _isActive = value; OnPropertyChanged(nameof(IsActive)); } }
        public string Description { get; set; }
        public string CloudId { get; set; } = "";

        public bool IsEditing
        {
            get => _isEditing;
            set
            {
                _isEditing = value;
                OnPropertyChanged(nameof(IsEditing));
                // ShowName and ShowEditor are computed from IsEditing and have no setters, so
                // their notifications must be raised here or bindings to them would not refresh.
                OnPropertyChanged(nameof(ShowName));
                OnPropertyChanged(nameof(ShowEditor));
            }
        }

        public bool ShowName => !IsEditing;
        public bool ShowEditor => IsEditing;

        public ProjectItem(string name, bool isActive = false, string? id = null)
        {
            // A null or whitespace id gets a new GUID in "N" format, which is 32 hex digits
            // without hyphens. A supplied id is kept as given.
            Id = string.IsNullOrWhiteSpace(id) ? Guid.NewGuid().ToString("N") : id;
            // Backing fields are assigned directly, so construction raises no PropertyChanged.
            _name = name;
            CreatedDate = DateTime.Now;
            _isActive = isActive;
            Description = string.Empty;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
