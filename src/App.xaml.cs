using System.Windows;

namespace TalleVan
{
    public partial class App : Application
    {
    }
}
