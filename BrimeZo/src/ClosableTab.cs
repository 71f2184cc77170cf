/*
 * A tab whose header is a CloseableHeader holding a title label and a close button. The tab only
 * reports what happens: the close button raises Closing with the tab, and selection raises
 * TabActivated. Removing the tab is left to whoever handles Closing. Selection also recolours the
 * header, white when selected and the application's darkGray brush otherwise.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;


namespace BrimeZo
{
    class ClosableTab : TabItem
    {
        public delegate void GenericHandler(object o);
        public event GenericHandler Closing;
        public event GenericHandler? TabActivated;

        public ClosableTab()
        {
            CloseableHeader header = new CloseableHeader();

            Margin = new Thickness(0, 0, 5, 0);
            Header = header;

            header.button_close.MouseEnter += button_close_MouseEnter;
            header.button_close.MouseLeave += button_close_MouseLeave;
            header.button_close.Click += button_close_Click;
            header.label_TabTitle.SizeChanged += label_TabTitle_SizeChanged;

        }

        /// <summary>
        /// The title is stored in the header label, so it works only while Header is still the
        /// CloseableHeader set in the constructor.
        /// </summary>
        public string Title
        {
            get
            {
                return (string)((CloseableHeader)Header).label_TabTitle.Content;
            }
            set
            {
                ((CloseableHeader)Header).label_TabTitle.Content = value;
            }
        }

        /// <summary>
        /// The base call runs first, then the header is recoloured and listeners are told.
        /// TabActivated fires on every selection, including the first one.
        /// </summary>
        protected override void OnSelected(RoutedEventArgs e)
        {
            base.OnSelected(e);

            ((CloseableHeader)Header).label_TabTitle.Foreground = new SolidColorBrush(Colors.White);
            ((CloseableHeader)Header).button_close.Foreground = new SolidColorBrush(Colors.White);

            TabActivated?.Invoke(this);
        }

        protected override void OnUnselected(RoutedEventArgs e)
        {
            base.OnUnselected(e);

            ((CloseableHeader)Header).label_TabTitle.Foreground = Application.Current.Resources["darkGray"] as SolidColorBrush;
            ((CloseableHeader)Header).button_close.Foreground = Application.Current.Resources["darkGray"] as SolidColorBrush;
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
        }

        private void button_close_MouseEnter(object sender, MouseEventArgs e)
        {

        }

        private void button_close_MouseLeave(object sender, MouseEventArgs e)
        {

        }

        private void button_close_Click(object sender, RoutedEventArgs e)
        {
            // Passes the tab itself, so one handler can serve many tabs.
            if (Closing != null)
                Closing(this);
        }

        private void label_TabTitle_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }
    }
}
