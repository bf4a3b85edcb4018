/*
 * Sets up a window of sample customers and orders for an orders grid. The window is its own
 * DataContext, so the markup binds to the Customers and Orders properties. Grid settings are
 * loaded under the name "Orders" from a per-user folder, given a save action and attached to
 * OrdersGrid. Later handlers refresh the grid, mark the settings button so it closes its popup,
 * and clear filters through those same attached settings.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace Galbemex.UI.WPF.Example
{
    public class Customer
    {
        public string Name { get; set; }
        public string City { get; set; }
    }

    public class Order
    {
        public int Number { get; set; }
        public string Customer { get; set; }
        public decimal Amount { get; set; }
        public DateTime Date { get; set; }
    }

    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            var customers = new[]
            {
                new Customer { Name = "Alder", City = "Lund" },
                new Customer { Name = "Birch", City = "Oslo" },
                new Customer { Name = "Cedar", City = "Turku" },
            };
            Customers = new ObservableCollection<Customer>(customers);
            // Each order i from 1 to 20 cycles through the three customers, for example i = 1
            // gives number 1001, customer Birch and amount 12.5, and i = 3 gives number 1003,
            // customer Alder and amount 37.5.
            Orders = new ObservableCollection<Order>(Enumerable.Range(1, 20).Select(i => new Order
            {
                Number = 1000 + i,
                Customer = customers[i % 3].Name,
                Amount = i * 12.5m,
                Date = DateTime.Today.AddDays(-3 * i),
            }));
            // Both collections are assigned before this, so bindings already find them when they
            // first resolve.
            DataContext = this;

            // Saved layouts and filters are kept as XML files, one per settings name.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Galbemex.UI.WPF.Example");
            Directory.CreateDirectory(folder);
            var repository = new DataGridSettingsRepository(folder);
            var settings = repository.Load("Orders");
            // The action closes over this settings object, so later changes are saved through the
            // same repository under its name.
            settings.SetPersistChangesAction(() => repository.Save(settings));
            DataGridExtensions.SetSettings(OrdersGrid, settings);
        }

        public ObservableCollection<Customer> Customers { get; private set; }

        public ObservableCollection<Order> Orders { get; private set; }

        private void OnRefresh(object sender, ExecutedRoutedEventArgs e)
        {
            OrdersGrid.Items.Refresh();
        }

        private void OnSettingsButtonLoaded(object sender, RoutedEventArgs e)
        {
            SettingsPopupCloseBehavior.SetClosesOnAction((DependencyObject)sender, true);
        }

        private void OnClearFilters(object sender, RoutedEventArgs e)
        {
            // Reads back the settings object attached in the constructor.
            DataGridExtensions.GetSettings(OrdersGrid).ClearAllFilters();
        }
    }
}
