using System.Reflection;
using System.Windows;
using GardeVio.ViewModels;



namespace GardeVio
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            DataContext = new MainViewModel();

            var version = Assembly.GetExecutingAssembly().GetName().Version;
            VersionLabel.Text = version is null ? string.Empty : $"v{version.ToString(3)}";

            // Mark the title when running with --dev
            if (App.UseDevUrl)
            {
                Title = "GardeVio DEV";
            }

        }
    }
}
