/*
 * Shows a company master window whose whole content is declared in XAML.
 */
using System.Windows.Controls;
using ObtaVex.Data;
using ObtaVex.Models;
using ObtaVex.Services;

namespace ObtaVex.Windows;

public partial class CompanyMasterWindow : System.Windows.Window
{
    public CompanyMasterWindow()
    {
        InitializeComponent();
    }
}
