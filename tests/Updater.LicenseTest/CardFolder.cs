using System.IO;
using NUnit.Framework;

/// <summary>
/// Gives the run a card folder of its own: Constants.TempDir (where LicenseTest writes its file) is a fresh
/// host folder, as the device's \SDMMCDisk\temp\ would be.
/// </summary>
[SetUpFixture]
public class CardFolder
{
    private string _card;

    [OneTimeSetUp]
    public void MakeCard()
    {
        _card = Path.Combine(Path.GetTempPath(), "updater-licensetest-" + System.Guid.NewGuid().ToString("N")) + "/";
        Constants.SDCard = _card;
        Constants.TempDir = _card + "temp/";
        Directory.CreateDirectory(Constants.TempDir);
    }

    [OneTimeTearDown]
    public void RemoveCard()
    {
        Directory.Delete(_card, true);
    }
}
