/*
 * Captures one DataGrid column's layout as plain serializable values and writes it back.
 * PersistFromColumn reads a column's name, display index, visibility, rendered width, sort
 * direction, exclusion flag and extended XML, and ApplyTo pushes the same values onto a column.
 * Width is kept as an invariant-culture string made by DataGridLengthConverter, so a stored layout
 * parses the same under any culture. IsExcluded and PropertyName are marked XmlIgnore, so only the
 * remaining properties travel through XML serialization.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Galbemex.UI.WPF
{
    public class ColumnLayout : NotificationObject
    {
        private bool _isExcluded;
        /// <summary>
        /// Becomes true only when IsExcluded actually changes value. ApplyTo calls SetIsExcluded
        /// only when it is set, so a layout that never touched the flag leaves the column's own
        /// exclusion as it was.
        /// </summary>
        private bool _isExcludedChanged;

        public string ColumnName { get; set; }
        public int DisplayIndex { get; set; }
        public bool IsVisible { get; set; }
        public string Width { get; set; }
        public ListSortDirection? SortDirection { get; set; }

        [XmlIgnore]
        public bool IsExcluded
        {
            get => _isExcluded;
            set
            {
                if (_isExcluded != value)
                {
                    _isExcluded = value;
                    _isExcludedChanged = true;
                }
            }
        }

        [XmlIgnore]
        public string PropertyName { get; private set; }

        public XElement ExtendedInfoRoot { get; set; }

        public void ApplyTo(DataGridColumn column)
        {
            // A negative index is skipped, leaving the column at whatever position the grid gave
            // it.
            if (DisplayIndex >= 0)
            {
                column.DisplayIndex = DisplayIndex;
            }
            column.Visibility = IsVisible ? Visibility.Visible : Visibility.Collapsed;
            if (_isExcludedChanged)
            {
                column.SetIsExcluded(IsExcluded);
            }
            // Exclusion overrides IsVisible: an excluded column ends up Hidden even when the
            // layout says visible.
            if (IsExcluded || column.GetIsExcluded())
            {
                column.Visibility = Visibility.Hidden;
            }
            if (!string.IsNullOrEmpty(Width))
            {
                // For example, a stored "120" parses to a DataGridLength with value 120. Only that
                // number is handed to SetLayoutWidth, and the column's own Width is then set to
                // Auto.
                var dataGridLength = (DataGridLength)new DataGridLengthConverter().ConvertFrom(null, CultureInfo.InvariantCulture, Width);
                column.SetLayoutWidth(dataGridLength.Value);
            }
            column.Width = DataGridLength.Auto;
            column.SortDirection = SortDirection;
            column.SetExtendedLayoutInfo(ExtendedInfoRoot);
        }

        public void PersistFromColumn(DataGridColumn column)
        {
            ColumnName = GetId(column);
            DisplayIndex = column.DisplayIndex;
            IsVisible = column.Visibility == Visibility.Visible;
            var converter = new DataGridLengthConverter();
            // The width saved is the rendered ActualWidth, not the declared Width, so star or Auto
            // columns are stored as the pixel size they took.
            var dataGridLength = new DataGridLength(column.ActualWidth);
            Width = (string)converter.ConvertTo(null, CultureInfo.InvariantCulture, dataGridLength, typeof(string));
            SortDirection = column.SortDirection;
            PropertyName = column.PropertyName();
            IsExcluded = column.GetIsExcluded();
            ExtendedInfoRoot = column.GetExtendedLayoutInfo();
        }

        private string GetId(DataGridColumn column)
        {
            return column.ColumnName();
        }
    }
}
