using System.Windows;

namespace BrineVel.App;

public partial class App : Application
{
}
