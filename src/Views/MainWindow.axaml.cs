/*
 * Loads the main window's markup, then binds it to a new MainViewModel.
 */
using Avalonia.Controls;
using DalvaVia.ViewModels;

namespace DalvaVia.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        DataContext = new MainViewModel();
    }
}
