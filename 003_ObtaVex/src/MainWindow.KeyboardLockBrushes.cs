/*
 * Defines paired background and foreground brushes, one pair for the keyboard lock on state and
 * one for off, shared by every MainWindow.
 */
using System.ComponentModel;
using System.Windows;

namespace ObtaVex
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Static readonly fields, so each brush is created once per process, not once per window.
        /// </summary>
        private static readonly System.Windows.Media.Brush KeyboardLockOnBackground = CreateFrozenBrush(39, 174, 96);
        private static readonly System.Windows.Media.Brush KeyboardLockOffBackground = CreateFrozenBrush(52, 73, 94);
        /// <summary>
        /// The built-in white brush is used here, so this one needs no creation call.
        /// </summary>
        private static readonly System.Windows.Media.Brush KeyboardLockOnForeground = System.Windows.Media.Brushes.White;
        private static readonly System.Windows.Media.Brush KeyboardLockOffForeground = CreateFrozenBrush(149, 165, 166);
    }
}
