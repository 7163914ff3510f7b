/*
 * Lets the user edit the visibility, width, tab order and tab stop of ten sales invoice header
 * fields, and writes the edits back through SalesInvoiceHeaderSettingsService. The constructor
 * calls LoadSettings, which reads the service's current settings object, turns each field into a
 * FieldSettingViewModel row and binds the rows to the data grid. Save_Click finds each row again
 * by its display name, copies its values into the settings object, asks the service to save and
 * then reload, and closes with a true dialog result. Cancel closes with false and copies nothing.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using ObtaVex.Services;

namespace ObtaVex.Windows
{
    public partial class SalesInvoiceHeaderSettingsWindow : Window
    {
        /// <summary>
        /// Rows shown in the grid, built once in LoadSettings; Save_Click reads the edited values
        /// back from these same objects.
        /// </summary>
        private ObservableCollection<FieldSettingViewModel> _fieldSettings;
        /// <summary>
        /// Settings object taken from the service at load time; Save_Click writes the edited values
        /// into it before calling SaveSettings.
        /// </summary>
        private SalesInvoiceHeaderSettings _originalSettings;

        public SalesInvoiceHeaderSettingsWindow()
        {
            InitializeComponent();
            // Must follow InitializeComponent, because LoadSettings assigns
            // FieldsDataGrid.ItemsSource and that named element is only set during
            // InitializeComponent.
            LoadSettings();
        }

        private void LoadSettings()
        {
            _originalSettings = SalesInvoiceHeaderSettingsService.Settings;
            
            // Collection order is the grid's row order. Only the Series row takes its TabStop from
            // the settings; every other row starts with TabStop true, and Save_Click never writes
            // those rows' TabStop back, so changing it there has no effect on the settings.
            _fieldSettings = new ObservableCollection<FieldSettingViewModel>
            {
                new FieldSettingViewModel
                {
                    // This text is both the label shown in the grid, through Label, and the key
                    // Save_Click searches for with a case-sensitive equality test, so the two
                    // spellings must stay identical.
                    FieldName = "Series",
                    IsVisible = _originalSettings.SeriesVisible,
                    Width = _originalSettings.SeriesWidth,
                    TabOrder = _originalSettings.SeriesTabOrder,
                    TabStop = _originalSettings.SeriesTabStop
                },
                new FieldSettingViewModel
                {
                    FieldName = "Invoice No",
                    IsVisible = _originalSettings.InvoiceNoVisible,
                    Width = _originalSettings.InvoiceNoWidth,
                    TabOrder = _originalSettings.InvoiceNoTabOrder,
                    TabStop = true
                },
                new FieldSettingViewModel
                {
                    FieldName = "Date",
                    IsVisible = _originalSettings.DateVisible,
                    Width = _originalSettings.DateWidth,
                    TabOrder = _originalSettings.DateTabOrder,
                    TabStop = true
                },
                new FieldSettingViewModel
                {
                    FieldName = "Party",
                    IsVisible = _originalSettings.PartyVisible,
                    Width = _originalSettings.PartyWidth,
                    TabOrder = _originalSettings.PartyTabOrder,
                    TabStop = true
                },
                new FieldSettingViewModel
                {
                    FieldName = "Transport",
                    IsVisible = _originalSettings.TransportVisible,
                    Width = _originalSettings.TransportWidth,
                    TabOrder = _originalSettings.TransportTabOrder,
                    TabStop = true
                },
                new FieldSettingViewModel
                {
                    FieldName = "Salesman",
                    IsVisible = _originalSettings.SalesmanVisible,
                    Width = _originalSettings.SalesmanWidth,
                    TabOrder = _originalSettings.SalesmanTabOrder,
                    TabStop = true
                },
                new FieldSettingViewModel
                {
                    FieldName = "Challan No",
                    IsVisible = _originalSettings.ChallanNoVisible,
                    Width = _originalSettings.ChallanNoWidth,
                    TabOrder = _originalSettings.ChallanNoTabOrder,
                    TabStop = true
                },
                new FieldSettingViewModel
                {
                    FieldName = "Challan Date",
                    IsVisible = _originalSettings.ChallanDateVisible,
                    Width = _originalSettings.ChallanDateWidth,
                    TabOrder = _originalSettings.ChallanDateTabOrder,
                    TabStop = true
                },
                new FieldSettingViewModel
                {
                    FieldName = "Order No",
                    IsVisible = _originalSettings.OrderNoVisible,
                    Width = _originalSettings.OrderNoWidth,
                    TabOrder = _originalSettings.OrderNoTabOrder,
                    TabStop = true
                },
                new FieldSettingViewModel
                {
                    FieldName = "Order Date",
                    IsVisible = _originalSettings.OrderDateVisible,
                    Width = _originalSettings.OrderDateWidth,
                    TabOrder = _originalSettings.OrderDateTabOrder,
                    TabStop = true
                }
            };

            // Because this is an ObservableCollection of INotifyPropertyChanged rows, the grid
            // follows both added or removed rows and values set on a row.
            FieldsDataGrid.ItemsSource = _fieldSettings;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Any exception from the copying or from the service calls lands in the catch below,
            // which keeps the window open.
            try
            {
                // Update Series
                var series = _fieldSettings.FirstOrDefault(f => f.FieldName == "Series");
                // Update Invoice No
                var invoiceNo = _fieldSettings.FirstOrDefault(f => f.FieldName == "Invoice No");
                // Update Date
                var date = _fieldSettings.FirstOrDefault(f => f.FieldName == "Date");
                // Update Party
                var party = _fieldSettings.FirstOrDefault(f => f.FieldName == "Party");
                // Update Transport
                var transport = _fieldSettings.FirstOrDefault(f => f.FieldName == "Transport");
                // Update Salesman
                var salesman = _fieldSettings.FirstOrDefault(f => f.FieldName == "Salesman");
                // Update Challan No
                var challanNo = _fieldSettings.FirstOrDefault(f => f.FieldName == "Challan No");
                // Update Challan Date
                var challanDate = _fieldSettings.FirstOrDefault(f => f.FieldName == "Challan Date");
                // Update Order No
                var orderNo = _fieldSettings.FirstOrDefault(f => f.FieldName == "Order No");
                // Update Order Date
                var orderDate = _fieldSettings.FirstOrDefault(f => f.FieldName == "Order Date");

                // A null result means no row carried that exact name, for example after a label is
                // renamed in LoadSettings only; that field's settings are then silently left as
                // they were.
                if (series != null)
                {
                    _originalSettings.SeriesVisible = series.IsVisible;
                    _originalSettings.SeriesWidth = series.Width;
                    _originalSettings.SeriesTabOrder = series.TabOrder;
                    // Series is the only field whose tab-stop flag is written back.
                    _originalSettings.SeriesTabStop = series.TabStop;
                }

                // For the other nine fields only visibility, width and tab order are copied.
                if (invoiceNo != null)
                {
                    _originalSettings.InvoiceNoVisible = invoiceNo.IsVisible;
                    _originalSettings.InvoiceNoWidth = invoiceNo.Width;
                    _originalSettings.InvoiceNoTabOrder = invoiceNo.TabOrder;
                }

                if (date != null)
                {
                    _originalSettings.DateVisible = date.IsVisible;
                    _originalSettings.DateWidth = date.Width;
                    _originalSettings.DateTabOrder = date.TabOrder;
                }

                if (party != null)
                {
                    _originalSettings.PartyVisible = party.IsVisible;
                    _originalSettings.PartyWidth = party.Width;
                    _originalSettings.PartyTabOrder = party.TabOrder;
                }

                if (transport != null)
                {
                    _originalSettings.TransportVisible = transport.IsVisible;
                    _originalSettings.TransportWidth = transport.Width;
                    _originalSettings.TransportTabOrder = transport.TabOrder;
                }

                if (salesman != null)
                {
                    _originalSettings.SalesmanVisible = salesman.IsVisible;
                    _originalSettings.SalesmanWidth = salesman.Width;
                    _originalSettings.SalesmanTabOrder = salesman.TabOrder;
                }

                if (challanNo != null)
                {
                    _originalSettings.ChallanNoVisible = challanNo.IsVisible;
                    _originalSettings.ChallanNoWidth = challanNo.Width;
                    _originalSettings.ChallanNoTabOrder = challanNo.TabOrder;
                }

                if (challanDate != null)
                {
                    _originalSettings.ChallanDateVisible = challanDate.IsVisible;
                    _originalSettings.ChallanDateWidth = challanDate.Width;
                    _originalSettings.ChallanDateTabOrder = challanDate.TabOrder;
                }

                if (orderNo != null)
                {
                    _originalSettings.OrderNoVisible = orderNo.IsVisible;
                    _originalSettings.OrderNoWidth = orderNo.Width;
                    _originalSettings.OrderNoTabOrder = orderNo.TabOrder;
                }

                if (orderDate != null)
                {
                    _originalSettings.OrderDateVisible = orderDate.IsVisible;
                    _originalSettings.OrderDateWidth = orderDate.Width;
                    _originalSettings.OrderDateTabOrder = orderDate.TabOrder;
                }

                // The reload runs only when SaveSettings returns without throwing; a failure in
                // either call goes to the catch and the window stays open.
                SalesInvoiceHeaderSettingsService.SaveSettings();
                SalesInvoiceHeaderSettingsService.LoadSettings(); // Reload to ensure consistency
                
                // The text tells the user that the new layout applies from the next invoice entry.
                MessageBox.Show("Settings saved successfully. Changes will take effect on next invoice entry.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                // Gives the caller of ShowDialog true, which it can use to tell a completed save
                // from a cancel.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // No DialogResult is set here, so the user can retry or cancel. Values already
                // copied into _originalSettings before the exception stay in that object even
                // though the save did not finish.
                MessageBox.Show($"Error saving settings: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Nothing was copied from the rows into the settings object, so the edits are
            // discarded along with the window.
            DialogResult = false;
            Close();
        }
    }

    /// <summary>
    /// One editable grid row. Each setter stores the new value and then raises PropertyChanged,
    /// even when the value did not change.
    /// </summary>
    public class FieldSettingViewModel : INotifyPropertyChanged
    {
        public string FieldKey { get; set; } = string.Empty;
        private string _fieldName = string.Empty;
        public string FieldName 
        { 
            get => _fieldName; 
            // Label has no backing field and just returns FieldName, so a change to FieldName must
            // also announce Label for bound controls to refresh.
            set { _fieldName = value; OnPropertyChanged(nameof(FieldName)); OnPropertyChanged(nameof(Label)); }
        }
        public string Label => FieldName;

        /// <summary>
        /// These defaults (visible, width 100, tab order 1, tab stop on) apply only to rows created
        /// without values; LoadSettings sets all four for every row.
        /// </summary>
        private bool _isVisible = true;
        public bool IsVisible 
        { 
            get => _isVisible; 
            set { _isVisible = value; OnPropertyChanged(nameof(IsVisible)); }
        }

        private int _width = 100;
        /// <summary>
        /// No range check: zero, negative or very large widths are stored and passed unchanged to
        /// the settings on save.
        /// </summary>
        public int Width 
        { 
            get => _width; 
            set { _width = value; OnPropertyChanged(nameof(Width)); }
        }

        private int _tabOrder = 1;
        /// <summary>
        /// No uniqueness check: two rows may hold the same tab order, for example both 3, and both
        /// values are saved as entered.
        /// </summary>
        public int TabOrder 
        { 
            get => _tabOrder; 
            set { _tabOrder = value; OnPropertyChanged(nameof(TabOrder)); }
        }

        private bool _tabStop = true;
        public bool TabStop 
        { 
            get => _tabStop; 
            set { _tabStop = value; OnPropertyChanged(nameof(TabStop)); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// The null-conditional call means a row with no subscribers, such as one not yet bound to
        /// the grid, raises nothing and does not throw.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
