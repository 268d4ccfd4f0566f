/*
 * Members that the program's files call and that net48 lacks: HttpMethod.Patch, and the
 * PlaceholderText of a TextBox, drawn as a gray label inside the box while it is empty.
 */
namespace Meldaza;

internal static class NetFrameworkExtensions
{
    extension(HttpMethod)
    {
        public static HttpMethod Patch => new HttpMethod("PATCH");
    }

    extension(TextBox textBox)
    {
        public string PlaceholderText
        {
            set
            {
                var label = textBox.Controls["placeholder"] as Label;
                if (label == null)
                {
                    label = new Label { Name = "placeholder", AutoSize = true, Location = new Point(1, 1), ForeColor = Color.Gray, BackColor = Color.Transparent, Cursor = Cursors.IBeam };
                    label.Click += (s, e) => textBox.Focus();
                    textBox.TextChanged += (s, e) => label.Visible = textBox.TextLength == 0;
                    textBox.Controls.Add(label);
                }

                label.Text = value;
            }
        }
    }
}
