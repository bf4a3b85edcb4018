namespace Galbemex.UI.WPF
{
    /// <summary>
    /// Represents a possible value for a autocomplete filter criterion.
    /// </summary>
    public class FilterValue : NotificationObject
    {
        private string _value;
        private string _displayValue;
        private bool _isSelected;

        /// <summary>
        /// Initializes a new instance of the FilterValue class.
        /// </summary>
        public FilterValue()
        {
        }

        /// <summary>
        /// Initializes a new instance of the FilterValue class.
        /// </summary>
        /// <param name="value">The value.</param>
        public FilterValue(string value)
        {
            _value = value;
            _displayValue = value;
        }

        /// <summary>
        /// Gets or sets the internal value that is reported to the criterion.
        /// </summary>
        public string Value
        {
            get
            {
                return _value;
            }
            set
            {
                _value = value;
                RaisePropertyChanged("Value");
            }
        }

        /// <summary>
        /// Gets or sets the display value.
        /// </summary>
        public string DisplayValue
        {
            get
            {
                return _displayValue;
            }
            set
            {
                _displayValue = value;
                RaisePropertyChanged("DisplayValue");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this item is selected.
        /// </summary>
        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                _isSelected = value;
                RaisePropertyChanged("IsSelected");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this item has been applied (usefull when popup closes).
        /// </summary>
        internal bool IsApplied
        {
            get;
            set;
        }
    }
}
