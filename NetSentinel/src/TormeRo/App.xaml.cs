using System.Windows;
namespace TormeRo
{
public partial class App : Application
{
}
}
