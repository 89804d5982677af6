using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace dramevel.nw.nwbc.browser.external
{
    /// <summary>
    /// Does a shell's part for one ExternalWebBrowserCtrl: shows it in a window, navigates, and
    /// prints the page's address and title and a registered shortcut that is pressed in the page.
    /// Arguments: the assembly-qualified class name of the hosted browser control, and a URL.
    /// </summary>
    public static class BrowserExample
    {
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: BrowserExample <hosted browser control class> <url>");
                return 1;
            }

            ExternalWebBrowserCtrl browser = new ExternalWebBrowserCtrl(args[0], null);
            RemoteBrowserHost host = browser.Control as RemoteBrowserHost;
            if (host == null)
            {
                Console.Error.WriteLine("NwbcBrowserHost.exe did not start the browser.");
                return 1;
            }

            browser.SetRegisteredShortCuts(new List<KeyGesture> { new KeyGesture(Key.F5, ModifierKeys.Control) });
            browser.RemoteInputGesture += (sender, eventArgs) =>
            {
                KeyGesture gesture = (KeyGesture)eventArgs.InputGesture;
                Console.WriteLine("Shortcut: " + gesture.Modifiers + "+" + gesture.Key);
            };
            browser.NavigationCompleted += (sender, eventArgs) =>
                Console.WriteLine("Loaded " + browser.LocationUrl + ": " + browser.DocumentTitle);

            Window window = new Window { Title = "BrowserExample", Width = 1024, Height = 768, Content = host };
            host.ParentWindow = window;
            window.Closed += (sender, eventArgs) => browser.Dispose();

            browser.Navigate(args[1]);
            new Application().Run(window);
            return 0;
        }
    }
}
