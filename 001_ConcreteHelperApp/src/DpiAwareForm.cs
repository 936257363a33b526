namespace ConcreteHelper.App;

public class DpiAwareForm : Form
{
}
