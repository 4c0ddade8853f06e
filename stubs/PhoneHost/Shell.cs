// Stands in for the phone's shell: starts the app on the UI thread as the phone does, hands it
// the user's commands one a line, and prints the screen once the app has nothing left to do.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using OEMSDBackupRestore;
using Windows.ApplicationModel.Activation;
using Windows.Storage;
using WindowsPhone;

namespace PhoneHost
{
    public sealed class Shell
    {
        readonly DispatcherSynchronizationContext ui = new DispatcherSynchronizationContext();
        bool closed;
        int exitCode;

        Shell(string deviceFolder, TextWriter output)
        {
            Device.Folder = Path.GetFullPath(deviceFolder);
            Device.Output = output;
            Directory.CreateDirectory(Path.Combine(Device.Folder, "C", "Data", "Users", "Public"));
            ui.Failed = Fail;
        }

        /// <summary>Starts the app on the device folder, runs the commands, and gives the exit code.</summary>
        public static int Run(string deviceFolder, TextReader input, TextWriter output)
        {
            var shell = new Shell(deviceFolder, output);
            shell.Start();
            string line;
            while (!shell.closed && (line = input.ReadLine()) != null)
                shell.Execute(line);
            while (!shell.closed)
                shell.Execute("back");
            return shell.exitCode;
        }

        void Start()
        {
            string manifest = Path.Combine(Path.GetDirectoryName(typeof(App).Assembly.Location), "Properties", "WMAppManifest.xml");
            string startPage = (string)XDocument.Load(manifest).Descendants("DefaultTask").First().Attribute("NavigationPage");
            ui.Post(_ =>
            {
                new App();
                PhoneApplicationService.Current.RaiseLaunching();
                App.RootFrame.Navigate(new Uri("/" + startPage, UriKind.Relative));
            }, null);
            Wait();
        }

        /// <summary>A line ending in " &amp;" is handed on without waiting for the app.</summary>
        void Execute(string line)
        {
            bool wait = !line.EndsWith(" &");
            string[] words = line.TrimEnd('&', ' ').Split(new[] { ' ' }, 2);
            string argument = words.Length > 1 ? words[1] : string.Empty;
            ui.Post(_ => Do(words[0], argument), null);
            if (wait)
                Wait();
        }

        void Wait()
        {
            ui.WaitIdle();
            if (!closed && Application.Current.HasTerminated)
                closed = true;
            if (!closed)
                ui.Send(_ => Device.Say(Screen()), null);
        }

        void Fail(Exception e)
        {
            if (Application.Current != null && Application.Current.RaiseUnhandledException(e))
                return;
            Device.Say("unhandled exception: " + e);
            exitCode = 1;
            closed = true;
        }

        static PhoneApplicationPage Page => (PhoneApplicationPage)App.RootFrame.Content;

        void Do(string command, string argument)
        {
            if (closed || Application.Current.HasTerminated)
                return;
            switch (command)
            {
                case "tap":
                    Use<ButtonBase>(argument, button => button.RaiseTap());
                    break;
                case "check":
                case "uncheck":
                    Use<CheckBox>(argument, box => box.IsChecked = command == "check");
                    break;
                case "select":
                    string[] words = argument.Split(new[] { ' ' }, 2);
                    Use<ListPicker>(words[0], picker =>
                    {
                        object item = picker.ItemsSource?.Cast<object>().FirstOrDefault(i => i.ToString() == (words.Length > 1 ? words[1] : ""));
                        if (item == null)
                            Device.Say(words[0] + " has no item " + (words.Length > 1 ? words[1] : ""));
                        else
                            picker.SelectedItem = item;
                    });
                    break;
                case "menu":
                    var menuItem = Page.ApplicationBar?.IsVisible == true
                        ? Page.ApplicationBar.MenuItems.OfType<ApplicationBarMenuItem>().FirstOrDefault(i => i.Text == argument) : null;
                    if (menuItem == null || !menuItem.IsEnabled)
                        Device.Say("no enabled menu item " + argument);
                    else
                        menuItem.RaiseClick();
                    break;
                case "pick":
                    Pick(argument);
                    break;
                case "back":
                    if (PhoneApplicationService.Current.OpenPicker != null)
                        Pick(string.Empty);
                    else if (App.RootFrame.CanGoBack)
                        App.RootFrame.GoBack();
                    else
                    {
                        PhoneApplicationService.Current.RaiseClosing();
                        closed = true;
                    }
                    break;
                default:
                    Device.Say("unknown command " + command);
                    break;
            }
        }

        /// <summary>Acts on the named control of the page only while it is visible and enabled.</summary>
        void Use<T>(string name, Action<T> action) where T : Control
        {
            var control = Page.FindName(name) as T;
            if (control == null)
                Device.Say("no such control: " + name);
            else if (!IsVisible(control))
                Device.Say(name + " is hidden");
            else if (!control.IsEnabled)
                Device.Say(name + " is disabled");
            else
                action(control);
        }

        static bool IsVisible(FrameworkElement element)
        {
            for (; element != null; element = element.Parent as FrameworkElement)
            {
                if (element.Visibility != Visibility.Visible)
                    return false;
            }
            return true;
        }

        /// <summary>Answers the open folder picker: back to the app, with the folder or none.</summary>
        void Pick(string path)
        {
            var service = PhoneApplicationService.Current;
            if (service.OpenPicker == null)
            {
                Device.Say("no folder picker is open");
                return;
            }
            string folder = path.Length == 0 ? null : Device.FromPhonePath(path);
            if (folder != null && !Directory.Exists(folder))
            {
                Device.Say("no folder " + path);
                return;
            }
            var picker = service.OpenPicker;
            service.OpenPicker = null;
            service.RaiseActivated();
            service.RaiseContractActivated(new FolderPickerContinuationEventArgs(folder == null ? null : new StorageFolder(folder), picker.ContinuationData));
            Page.RaiseNavigatedTo(new NavigationEventArgs(Page, Page.Uri, NavigationMode.Back));
        }

        static string Screen()
        {
            var screen = new StringBuilder("== " + Page.GetType().Name + Environment.NewLine);
            Print(Page.Content, screen);
            ProgressIndicator tray = SystemTray.GetProgressIndicator(Page);
            if (tray != null && tray.IsVisible)
                screen.AppendLine("tray: " + (string.IsNullOrEmpty(tray.Text) ? "..." : tray.Text));
            if (Page.ApplicationBar?.IsVisible == true)
            {
                foreach (ApplicationBarMenuItem item in Page.ApplicationBar.MenuItems)
                    screen.AppendLine("menu: " + item.Text + (item.IsEnabled ? "" : " (disabled)"));
            }
            return screen.ToString().TrimEnd();
        }

        /// <summary>Each visible element in tree order, one a line, named ones after their name.</summary>
        static void Print(object content, StringBuilder screen)
        {
            if (!(content is FrameworkElement element) || element.Visibility != Visibility.Visible)
                return;
            string text = element switch
            {
                TextBlock block => block.Text,
                CheckBox box => (box.IsChecked == true ? "[x] " : "[ ] ") + box.Content,
                ButtonBase button => "[" + button.Content + "]",
                ListPicker picker => picker.SelectedItem + " (" + (picker.ItemsSource?.Cast<object>().Count() ?? 0) + ")",
                ProgressBar bar => bar.IsIndeterminate ? "..." : bar.Value + "/" + bar.Maximum,
                WebBrowser browser => browser.Text,
                _ => null,
            };
            if (text != null)
            {
                screen.Append(string.IsNullOrEmpty(element.Name) ? "" : element.Name + ": ").Append(text);
                screen.AppendLine(element is Control control && !control.IsEnabled ? " (disabled)" : "");
            }
            if (element is Panel panel)
            {
                foreach (var child in panel.Children)
                    Print(child, screen);
            }
            else if (element is ContentControl holder)
                Print(holder.Content, screen);
        }
    }
}
