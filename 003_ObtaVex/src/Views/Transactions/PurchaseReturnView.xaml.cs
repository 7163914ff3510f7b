/*
 * Code-behind for the purchase return screen; it only builds the XAML-defined controls.
 */
using System.Windows;
using System.Windows.Controls;
using ObtaVex.Data;
using ObtaVex.Models.DTOs;
using ObtaVex.Services.Interfaces;

namespace ObtaVex.Views.Transactions;

public partial class PurchaseReturnView : UserControl
{

    public PurchaseReturnView()
    {
        InitializeComponent();
    }

}
