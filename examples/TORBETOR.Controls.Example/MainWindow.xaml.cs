using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace TORBETOR.Controls.Example
{
    public partial class MainWindow : Window
    {
        private readonly ObservableCollection<string> items = new ObservableCollection<string> { "One", "Two", "Three" };

        public MainWindow()
        {
            this.InitializeComponent();
            // Set once the behaviour is attached to the ListBox, since it ignores an ItemsSource
            // that arrives before.
            this.DataContext = this;
        }

        public ObservableCollection<string> Items
        {
            get { return this.items; }
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            this.Items.Add(this.textBox.Text);
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in this.listBox.SelectedItems.Cast<string>().ToList()) this.Items.Remove(item);
        }

        private void Rename_Click(object sender, RoutedEventArgs e)
        {
            // A Replace; IndexOf gives -1 when nothing (or a row still sliding out) is selected.
            var index = this.Items.IndexOf(this.listBox.SelectedItem as string);
            if (index >= 0) this.Items[index] = this.textBox.Text;
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            this.Items.Clear();
        }
    }
}
