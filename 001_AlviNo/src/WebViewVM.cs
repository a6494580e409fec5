/*
 * Drives a pull-to-refresh style binding for a HybridWebView. RefreshCommand calls Reload on the
 * view given to the constructor, then sets IsBusy to false and CanRefresh to true. Each property
 * raises PropertyChanged only when its value actually changes, so bound controls update.
 */
using System.ComponentModel;
using System.Windows.Input;
using Xamarin.Forms;
using AlviNo.Controls;

namespace AlviNo
{
    public class WebViewVM : INotifyPropertyChanged
    {

        HybridWebView _webView;
        bool isBusy;
        ICommand refreshCommand;
        bool canRefresh = true;
        public bool CanRefresh
        {
            get { return canRefresh; }
            set
            {
                // Assigning an equal value returns early, so no change notification is raised.
                if (canRefresh == value)
                {
                    return;
                }

                canRefresh = value;
                OnPropertyChanged(nameof(CanRefresh));
            }
        }
        public bool IsBusy
        {
            get { return isBusy; }
            set
            {
                if (isBusy == value)
                {
                    return;
                }

                isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
            }
        }
        /// <summary>
        /// The command is created on first read and the same instance is reused afterwards.
        /// </summary>
        public ICommand RefreshCommand => refreshCommand ?? (refreshCommand = new Command(async () => ExecuteRefreshCommand()));

        public WebViewVM(HybridWebView webView)
        {
            _webView = webView;
        }
        void ExecuteRefreshCommand()
        {
            // Reload is skipped while IsBusy is true.
            if (IsBusy)
            {
                return;
            }

            _webView.Reload();

            // These assignments notify only if the values differ from the current ones.
            IsBusy = false;
            CanRefresh = true;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged == null)
                return;

            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
