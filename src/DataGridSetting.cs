/*
 * Base for the named grid settings (layouts and filters). Name, IsDefault and Activated call
 * RaisePropertyChanged with their names when set, while IsStandard is a plain property. Activated
 * is marked XmlIgnore, so it is runtime state only.
 */
using System;
using System.Xml.Serialization;

namespace Galbemex.UI.WPF
{
    public class DataGridSetting : NotificationObject
    {
        private string _name;
        private bool _isDefault;
        private bool _isRenaming;
        private Func<DataGridSetting, string, bool> _renameConfirmation;
        private Action<DataGridSetting> _renameCallback;
        private bool _activated;

        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                RaisePropertyChanged("Name");
            }
        }

        public bool IsDefault
        {
            get => _isDefault;
            set
            {
                _isDefault = value;
                RaisePropertyChanged("IsDefault");
            }
        }

        /// <summary>
        /// GetDefaultLayout and GetDefaultFilter use this flag to pick a fallback when no setting
        /// is marked IsDefault.
        /// </summary>
        public bool IsStandard { get; set; }

        [XmlIgnore]
        public bool Activated
        {
            get => _activated;
            set
            {
                _activated = value;
                RaisePropertyChanged("Activated");
            }
        }

    }
}
