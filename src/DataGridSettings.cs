/*
 * Holds a grid's stored layouts and filters and forwards live-grid operations to an
 * IDataGridSettingsManager once SetManager attaches one. Until then IsAttached is false, the
 * forwarding queries return null and the update calls are ignored. SetManager runs the callback
 * registered through SetOnAttached, so that callback has to be registered before attaching or it
 * won't fire for that attach. Saving is delegated in the same way to the action given to
 * SetPersistChangesAction, which TryPersistChanges runs only if present.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Galbemex.UI.WPF
{
    public class DataGridSettings : NotificationObject
    {
        private ObservableCollection<DataGridLayout> _layouts;
        private ObservableCollection<DataGridFilter> _filters;
        private IDataGridSettingsManager _settingsManager;
        private string _name;
        private Action _persistChanges;
        private Action _onAttached;
        private bool _areGroupsExpanded;

        /// <summary>
        /// Both collections start empty, not null. Their setters still accept null, which
        /// GetDefaultFilter and GetDefaultLayout check for.
        /// </summary>
        public DataGridSettings()
        {
            _layouts = new ObservableCollection<DataGridLayout>();
            _filters = new ObservableCollection<DataGridFilter>();
        }

        public ObservableCollection<DataGridLayout> Layouts
        {
            get => _layouts;
            set
            {
                _layouts = value;
                RaisePropertyChanged("Layouts");
            }
        }

        public ObservableCollection<DataGridFilter> Filters
        {
            get => _filters;
            set
            {
                _filters = value;
                RaisePropertyChanged("Filters");
            }
        }

        public string Name
        {
            get => _name;
            set
            {
                _name = value;
                RaisePropertyChanged("Name");
            }
        }

        public bool AreGroupsExpanded 
        {
            get => this._areGroupsExpanded;
            set
            {
               this.SetProperty(ref _areGroupsExpanded, value, "AreGroupsExpanded");
            }
        }

        public bool IsAttached => _settingsManager != null;

        public void SetOnAttached(Action value)
        {
            _onAttached = value;
        }

        public DataGridFilter GetDefaultFilter()
        {
            if (Filters == null)
            {
                return null;
            }

            // The first filter marked IsDefault wins. Failing that, the first IsStandard filter is
            // marked IsDefault and returned, so later calls find it directly. With neither, the
            // result is null. For example, with filters [A standard, B standard] and no default,
            // the method returns A and sets A.IsDefault, which raises its change notification.
            var filter = Filters.FirstOrDefault(f => f.IsDefault);

            if (filter == null)
            {
                var firstStandardLayout = Filters.FirstOrDefault(f => f.IsStandard);

                if (firstStandardLayout != null)
                {
                    firstStandardLayout.IsDefault = true;
                    filter = firstStandardLayout;
                }
            }

            return filter;
        }

        public DataGridLayout GetDefaultLayout()
        {
            if (Layouts == null)
            {
                return null;
            }

            // Uses the same rule as GetDefaultFilter. The promotion changes the layout itself, so
            // it stays the default for later calls.
            var layout = Layouts.FirstOrDefault(l => l.IsDefault);

            if (layout == null)
            {
                var firstStandardLayout = Layouts.FirstOrDefault(l => l.IsStandard);

                if (firstStandardLayout != null)
                {
                    firstStandardLayout.IsDefault = true;
                    layout = firstStandardLayout;
                }
            }

            return layout;
        }

        /// <summary>
        /// Returns null, not an empty list, when no manager is attached, so callers can tell "not
        /// attached" apart from "no columns".
        /// </summary>
        public List<ColumnLayout> GetCurrentLayout()
        {
            if (_settingsManager == null)
            {
                return null;
            }

            return _settingsManager.GetCurrentLayout();
        }

        public List<ColumnFilter> GetCurrentFilters()
        {
            if (_settingsManager == null)
            {
                return null;
            }

            return _settingsManager.GetCurrentFilters();
        }

        public void UpdateColumn(ColumnLayout columnLayout)
        {
            if (_settingsManager != null)
            {
                _settingsManager.UpdateColumn(columnLayout);
            }
        }

        public void UpdateFilter(string columnName, string filterExpression)
        {
            if (_settingsManager != null)
            {
                _settingsManager.UpdateFilter(columnName, filterExpression);
            }
        }

        public void ClearAllFilters()
        {
            if (_settingsManager != null)
            {
                _settingsManager.ClearAllFilters();
            }
        }

        public IDataGridFilter GetIntegratedFilter()
        {
            if (_settingsManager != null)
            {
                return _settingsManager.GetIntegratedFilter();
            }

            return null;
        }

        public void SetPersistChangesAction(Action value)
        {
            _persistChanges = value;
        }

        public void TryPersistChanges()
        {
            if (_persistChanges != null)
            {
                _persistChanges();
            }
        }

        /// <summary>
        /// Every call runs the attach callback, including when the same manager is set again or
        /// when null is passed. Passing null detaches the manager, and IsAttached becomes false.
        /// </summary>
        internal void SetManager(IDataGridSettingsManager value)
        {
            _settingsManager = value;
            if (_onAttached != null)
            {
                _onAttached();
            }
        }
    }
}
