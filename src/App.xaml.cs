using System.Windows;

namespace AstroHybrid.App
{
    // SKELETON: replaced by the implementation of issue 7.
    public partial class App : Application
    {
    }
}
