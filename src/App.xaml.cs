namespace FastEdiMistral;

public partial class App : System.Windows.Application
{
}
