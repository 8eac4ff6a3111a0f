using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Jaldevio.Retail.App.ViewModels;

namespace Jaldevio.Retail.App.Views;

public partial class HomeView : UserControl
{
    public HomeView()
    {
        InitializeComponent();

        // Moves the focus subscription to whichever view model is current, dropping the old one
        // first.
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is HomeViewModel old) old.FocusSearchRequested -= FocusSearch; // no leak on re-set
            if (e.NewValue is HomeViewModel vm) vm.FocusSearchRequested += FocusSearch;
        };

        // Focus on load so scanned input goes into the search box straight away.
        Loaded += (_, _) => FocusSearch();   // the cashier is scanning, not reaching for the box

        // Infinite scroll listens for the scroll event of the ScrollViewer
        // inside the product list.
        ProductList.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(OnProductsScrolled));
    }

    // Infinite scroll: when the user is within two screenfuls of the bottom,
    // ask for the next page if the command allows it.
    private void OnProductsScrolled(object sender, ScrollChangedEventArgs e)
    {
        if (DataContext is not HomeViewModel vm) return;
        // Scroll events bubble from nested scrollers too; only one raised by a ScrollViewer is
        // measured.
        if (e.OriginalSource is not ScrollViewer) return;   // only a ScrollViewer's own scrolling counts
        // Remaining height below the viewport under two viewports triggers a load; CanExecute
        // stops repeat loads while one is running.
        if (e.ExtentHeight - e.VerticalOffset - e.ViewportHeight < e.ViewportHeight * 2 && vm.LoadMoreCommand.CanExecute(null))
            vm.LoadMoreCommand.Execute(null);
    }

    private void FocusSearch()
    {
        // Dispatch at input priority so the box exists and has a size first.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            // Both calls set logical and keyboard focus; either alone may leave the caret
            // elsewhere.
            SearchBox.Focus();
            Keyboard.Focus(SearchBox);
        });
    }
}
