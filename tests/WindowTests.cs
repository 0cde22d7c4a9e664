using System.Windows.Forms;
using Xunit;

public class WindowTests
{
    [Fact]
    public void StartsWithOneEditableWelcomeTab()
    {
        using (var app = new App())
        {
            Assert.Equal(1, app.TabCount);
            app.WaitForEval("document.querySelector('h1').innerText", "\"Welcome To Rectify!\"");
            App.WaitFor(() => App.Ui(() => app.Form.Text) == "Rectify HTML Editor v1.0.1 - New Page", "the window title");
            Assert.Equal("New Page", App.Ui(() => app.Tab.Text));
            Assert.Equal("- Apply Class -", App.Ui(() => app.Form.classDropdown.Items[0]));
            Assert.True(App.Ui(() => app.Form.globalCloseButton.Visible));
        }
    }
}
