// Stand-in for the game client that LauncherWindow.Play starts: it says that it started, and in
// which folder, and stays open until it is closed.
using System;
using System.Windows.Forms;

public static class Emperor
{
    [STAThread] public static void Main()
    {
        string text = "Client Emperor de remplacement lancé dans : " + Environment.CurrentDirectory;
        Console.WriteLine(text);
        Application.Run(new Form { Text = "Emperor (remplaçant)", Controls = { new Label { Text = text, Dock = DockStyle.Fill } } });
    }
}
