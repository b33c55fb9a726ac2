/*
 * Reads the image path and optional host coordinates from the command line and then opens the
 * print window. It exits with code 2 when no path is given and 3 when the file does not exist.
 */
using Microsoft.UI.Xaml;

namespace Jalnodor.PrintHost;

public partial class App : Application
{
    public static MainWindow MainWindow { get; private set; } = null!;

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        string[] commandLine = Environment.GetCommandLineArgs();
        if (commandLine.Length < 2 || string.IsNullOrWhiteSpace(commandLine[1]))
        {
            Environment.Exit(2);
            return;
        }

        string imagePath = Path.GetFullPath(commandLine[1]);
        if (!File.Exists(imagePath))
        {
            Environment.Exit(3);
            return;
        }

        int? hostX = null;
        int? hostY = null;
        // Flags are read as pairs starting at index 2. An unknown flag or an unparsable number
        // moves on by only one position.
        for (int i = 2; i + 1 < commandLine.Length; i++)
        {
            string arg = commandLine[i];
            string value = commandLine[i + 1];
            if (arg == "--host-x" && int.TryParse(value, out int parsedHostX))
            {
                hostX = parsedHostX;
                i++;
            }
            else if (arg == "--host-y" && int.TryParse(value, out int parsedHostY))
            {
                hostY = parsedHostY;
                i++;
            }
        }

        MainWindow = new MainWindow(imagePath, hostX, hostY);
        MainWindow.Activate();
    }
}
