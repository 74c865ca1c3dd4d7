/*
 * Builds FeedbackDialog through its single non-public constructor, shows it and pumps window
 * messages, then inspects its controls. With a known e-mail the dialog holds exactly one TextBox.
 * With an empty one, OK leaves DialogResult at None and shows the Required label until an address
 * is typed.
 */
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CyteZo.Tray;
using Xunit;

namespace CyteZo.Tests
{
    // The Report logs dialog, shown under Xvfb: it asks for an e-mail only when none is known,
    // and refuses to go on with an empty one.
    public class FeedbackDialogTests
    {
        [Fact]
        public void TheDialogAsksForAnEmailOnlyWhenNoneIsKnownAndRefusesAnEmptyOne()
        {
            using (Form known = Dialog("user@example.com"))
            {
                Assert.Single(known.Controls.OfType<TextBox>());
            }
            using (Form unknown = Dialog(""))
            {
                TextBox email = unknown.Controls.OfType<TextBox>().First();
                Button ok = unknown.Controls.OfType<Button>().First(button => button.Text == "OK");
                Label required = unknown.Controls.OfType<Label>().First(label => label.Text == "Required");
                ok.PerformClick();
                Assert.Equal(DialogResult.None, unknown.DialogResult);
                Assert.True(required.Visible);
                // Spaces around the address do not block OK.
                email.Text = "  user@example.com ";
                ok.PerformClick();
                Assert.Equal(DialogResult.OK, unknown.DialogResult);
            }
        }

        private static Form Dialog(string email)
        {
            ConstructorInfo constructor = typeof(FeedbackDialog).GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance).Single();
            // The Required and OK strings passed here are the texts the test later uses to find
            // the label and the button.
            var dialog = (Form)constructor.Invoke(new object[] { "Report", "Prompt", "Message", email, "E-mail", "Required", "OK", "Cancel" });
            dialog.Show();
            // DoEvents processes pending window messages so the form is fully shown before its
            // controls are queried.
            Application.DoEvents();
            return dialog;
        }
    }
}
