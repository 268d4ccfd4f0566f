namespace Meldaza;

public class PrincipalForm : Form
{
    public PrincipalForm(string usuario, string rol)
    {
    }
}
