/*
 * A modal window that shows a bindable Message and reports through DialogResult which control
 * closed it: the link gives true and the button gives false. Using itself as DataContext lets the
 * XAML bind to Message, and change notification updates the display when Message is set after
 * construction.
 */
using System.Windows;
using System.ComponentModel;

namespace DiagnosticTool
{
    /// <summary>
    /// Interaction logic for Notification.xaml
    /// </summary>
    public partial class Notification : Window, INotifyPropertyChanged
    {
        public string Message
        {
            get { return _message; }
            set 
            {
                // Raises the change event only when the value actually differs.
                if (_message != value)
                {
                    _message = value;
                    OnPropertyChanged("Message");
                }
            }
        }

        private string _message;

        public Notification()
        {
            InitializeComponent();
            // Makes the XAML bindings resolve against this window's own properties.
            DataContext = this;
        }

        private void link_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
