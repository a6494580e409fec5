/*
 * View model for pull-to-refresh over a HybridWebView. RefreshCommand reloads the supplied web
 * view and then sets IsRefreshing to false. That change raises PropertyChanged, so a bound refresh
 * indicator switches off.
 */
using System.ComponentModel;
using Xamarin.Forms;
using System.Runtime.CompilerServices;
using AlviNo.Controls;

namespace AlviNo
{
    public class MainPageVM : INotifyPropertyChanged
    {
        private bool isRefreshing;
        public bool IsRefreshing
        {
            get
            {
                return isRefreshing;
            }
            set
            {
                isRefreshing = value;
                // Raises PropertyChanged on every set, even if the value is unchanged;
                // CallerMemberName supplies "IsRefreshing".
                NotifyPropertyChanged();
            }
        }
        public Command RefreshCommand { get; set; }

        HybridWebView _webView;
        /// <summary>
        /// webView must not be null, because RefreshExecute uses it without a check.
        /// </summary>
        public MainPageVM(HybridWebView webView)
        {
            _webView = webView;
            RefreshCommand = new Command(RefreshExecute);
        }

        private void RefreshExecute()
        {
            _webView.Reload();
            // Cleared right after Reload is called, not when the page finishes loading.
            IsRefreshing = false;
        }

        #region INotifyPropertyChanged Implementation
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
    }
}
