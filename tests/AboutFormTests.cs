using HatarakiLog.Agent.Tray;

namespace HatarakiLog.Agent.Tests;

public class AboutFormTests
{
    [Fact]
    public void ShowsVersionIdAndDataFolderAndCopiesTheId()
    {
        using var form = new AboutForm("agent-id-1234", "1.2.3", "/data/HatarakiLog");
        form.Show();

        var controls = Descendants(form).ToList();
        var texts = controls.OfType<Label>().Select(label => label.Text).ToList();
        Assert.Contains("1.2.3", texts);
        Assert.Contains("agent-id-1234", texts);
        Assert.Contains("/data/HatarakiLog", texts);

        var copyButton = controls.OfType<Button>().Single();
        var copyImage = copyButton.Image;
        copyButton.PerformClick();

        Assert.Equal("agent-id-1234", Clipboard.GetText());
        Assert.NotSame(copyImage, copyButton.Image);
    }

    private static IEnumerable<Control> Descendants(Control parent)
    {
        return parent.Controls.Cast<Control>().SelectMany(child => Descendants(child).Prepend(child));
    }
}
