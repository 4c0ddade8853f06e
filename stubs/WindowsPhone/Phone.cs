// Stands in for the phone's page model: the frame with its navigation and back stack, the pages,
// the phone controls, the app's lifetime events, the system tray, the app bar and the tiles.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Windows.ApplicationModel.Activation;
using Windows.Storage.Pickers;
using WindowsPhone;

namespace System.Windows.Navigation
{
    public enum NavigationMode { New, Back, Forward, Refresh, Reset }

    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(object content, Uri uri, NavigationMode mode)
        {
            Content = content;
            Uri = uri;
            NavigationMode = mode;
        }

        public object Content { get; }
        public Uri Uri { get; }
        public NavigationMode NavigationMode { get; }
    }

    public class NavigationFailedEventArgs : EventArgs
    {
        public Exception Exception { get; set; }
        public bool Handled { get; set; }
    }

    public class JournalEntry
    {
        public Uri Source { get; set; }
    }

    public sealed class NavigationService
    {
        readonly PhoneApplicationFrame frame;

        internal NavigationService(PhoneApplicationFrame frame)
        {
            this.frame = frame;
        }

        public bool CanGoBack => frame.CanGoBack;
        public bool Navigate(Uri source) => frame.Navigate(source);
        public void GoBack() => frame.GoBack();
        public JournalEntry RemoveBackEntry() => frame.RemoveBackEntry();
    }
}

namespace Microsoft.Phone.Controls
{
    /// <summary>
    /// Has no OnNavigatingFrom, OnBackKeyPress, NavigationContext or State, unlike the phone's
    /// PhoneApplicationPage, so a page in this stub cannot cancel leaving or read query values.
    /// </summary>
    public class PhoneApplicationPage : ContentControl
    {
        public NavigationService NavigationService { get; internal set; }
        public Microsoft.Phone.Shell.ApplicationBar ApplicationBar { get; set; }
        internal Uri Uri { get; set; }

        protected virtual void OnNavigatedTo(NavigationEventArgs e)
        {
        }

        protected virtual void OnNavigatedFrom(NavigationEventArgs e)
        {
        }

        internal void RaiseNavigatedTo(NavigationEventArgs e) => OnNavigatedTo(e);
        internal void RaiseNavigatedFrom(NavigationEventArgs e) => OnNavigatedFrom(e);
    }

    /// <summary>Navigation is queued on the UI thread; the back stack keeps the page instances.</summary>
    public class PhoneApplicationFrame : ContentControl
    {
        readonly Stack<PhoneApplicationPage> backStack = new Stack<PhoneApplicationPage>();

        public event EventHandler<NavigationEventArgs> Navigated;
        public event EventHandler<NavigationFailedEventArgs> NavigationFailed;

        public bool CanGoBack => backStack.Count > 0;

        public bool Navigate(Uri source)
        {
            SynchronizationContext.Current.Post(_ =>
            {
                PhoneApplicationPage page;
                try
                {
                    page = CreatePage(source);
                }
                catch (Exception e)
                {
                    var args = new NavigationFailedEventArgs { Exception = e };
                    NavigationFailed?.Invoke(this, args);
                    if (args.Handled)
                        return;
                    throw;
                }
                Show(page, NavigationMode.New);
            }, null);
            return true;
        }

        public void GoBack()
        {
            SynchronizationContext.Current.Post(_ => Show(backStack.Pop(), NavigationMode.Back), null);
        }

        public JournalEntry RemoveBackEntry() =>
            backStack.Count == 0 ? null : new JournalEntry { Source = backStack.Pop().Uri };

        /// <summary>Creates the class that the page's XAML names in x:Class.</summary>
        static PhoneApplicationPage CreatePage(Uri source)
        {
            var assembly = Application.Current.GetType().Assembly;
            string name = source.OriginalString.TrimStart('/');
            string className = XamlLoader.ClassOf(assembly, name)
                ?? throw new InvalidOperationException("No page " + source.OriginalString);
            var page = (PhoneApplicationPage)Activator.CreateInstance(assembly.GetType(className, true));
            page.Uri = source;
            return page;
        }

        void Show(PhoneApplicationPage page, NavigationMode mode)
        {
            var args = new NavigationEventArgs(page, page.Uri, mode);
            if (Content is PhoneApplicationPage current)
            {
                current.RaiseNavigatedFrom(args);
                if (mode == NavigationMode.New)
                    backStack.Push(current);
            }
            page.NavigationService = new NavigationService(this);
            Content = page;
            Navigated?.Invoke(this, args);
            page.RaiseNavigatedTo(args);
        }
    }

    /// <summary>Shows a page of the app's output folder as its text, the tags removed.</summary>
    public class WebBrowser : Control
    {
        public event EventHandler<NavigationEventArgs> Navigated;

        internal string Text { get; private set; } = string.Empty;

        public void Navigate(Uri uri)
        {
            string folder = Path.GetDirectoryName(Application.Current.GetType().Assembly.Location);
            string html = File.ReadAllText(Path.Combine(folder, uri.OriginalString.TrimStart('/')));
            Text = Regex.Replace(Regex.Replace(html, "<[^>]*>", " "), @"\s+", " ").Trim();
            // Navigated is raised before Navigate returns, and this WebBrowser has no
            // LoadCompleted or NavigationFailed event, unlike the phone's WebBrowser.
            Navigated?.Invoke(this, new NavigationEventArgs(null, uri, NavigationMode.New));
        }
    }

    /// <summary>The toolkit's list picker: selects its first item when it gets items.</summary>
    public class ListPicker : Control
    {
        public IEnumerable ItemsSource
        {
            get => Get<IEnumerable>();
            set
            {
                Set(value);
                SelectedItem = value?.Cast<object>().FirstOrDefault();
            }
        }

        /// <summary>
        /// Setting SelectedItem raises nothing, because this ListPicker has no SelectionChanged
        /// event, unlike the toolkit's.
        /// </summary>
        public object SelectedItem { get; set; }
    }
}

namespace Microsoft.Phone.Shell
{
    public class LaunchingEventArgs : EventArgs { }
    public class ActivatedEventArgs : EventArgs { }
    public class DeactivatedEventArgs : EventArgs { }
    public class ClosingEventArgs : EventArgs { }

    public enum IdleDetectionMode { Enabled, Disabled }

    public class PhoneApplicationService
    {
        public PhoneApplicationService()
        {
            Current = this;
        }

        public static PhoneApplicationService Current { get; private set; }

        /// <summary>
        /// Only stored, so Disabled has no effect in this stub, whereas on the phone it stops the
        /// screen from locking while the user is idle.
        /// </summary>
        public IdleDetectionMode UserIdleDetectionMode { get; set; }

        /// <summary>The folder picker that the app has opened, until the user answers it.</summary>
        internal FolderPicker OpenPicker { get; set; }

        public event EventHandler<LaunchingEventArgs> Launching;
        public event EventHandler<ClosingEventArgs> Closing;
        public event EventHandler<ActivatedEventArgs> Activated;
        public event EventHandler<DeactivatedEventArgs> Deactivated;
        public event EventHandler<IActivatedEventArgs> ContractActivated;

        internal void RaiseLaunching() => Launching?.Invoke(this, new LaunchingEventArgs());
        internal void RaiseClosing() => Closing?.Invoke(this, new ClosingEventArgs());
        internal void RaiseActivated() => Activated?.Invoke(this, new ActivatedEventArgs());
        internal void RaiseDeactivated() => Deactivated?.Invoke(this, new DeactivatedEventArgs());
        internal void RaiseContractActivated(IActivatedEventArgs e) => ContractActivated?.Invoke(this, e);
    }

    public class ProgressIndicator : DependencyObject
    {
        public bool IsIndeterminate { get; set; }
        public bool IsVisible { get; set; }
        public string Text { get; set; }
        public double Value { get; set; }
    }

    public static class SystemTray
    {
        public static void SetProgressIndicator(DependencyObject element, ProgressIndicator progressIndicator) =>
            element.Set(progressIndicator, null, "ProgressIndicator");

        public static ProgressIndicator GetProgressIndicator(DependencyObject element) =>
            element.Get<ProgressIndicator>(null, "ProgressIndicator");
    }

    /// <summary>
    /// Has MenuItems but no Buttons, unlike the phone's ApplicationBar.
    /// </summary>
    public class ApplicationBar
    {
        public bool IsVisible { get; set; } = true;
        public IList MenuItems { get; } = new List<object>();
    }

    public class ApplicationBarMenuItem
    {
        public string Text { get; set; }
        public bool IsEnabled { get; set; } = true;

        public event EventHandler Click;

        internal void RaiseClick() => Click?.Invoke(this, EventArgs.Empty);
    }

    public abstract class ShellTileData
    {
        public string Title { get; set; }
    }

    public class StandardTileData : ShellTileData
    {
    }

    /// <summary>The app's tiles: the first is the app's own; an update prints its title.</summary>
    public sealed class ShellTile
    {
        static readonly List<ShellTile> tiles = new List<ShellTile> { new ShellTile() };

        public static IEnumerable<ShellTile> ActiveTiles => tiles;

        public static void Create(Uri navigationUri, ShellTileData initialData)
        {
            // The navigation URI is ignored, so nothing stops a second tile with the same URI,
            // though the phone's ShellTile.Create throws InvalidOperationException for a URI that
            // already has a tile.
            tiles.Add(new ShellTile());
            tiles[tiles.Count - 1].Update(initialData);
        }

        public void Update(ShellTileData data)
        {
            Device.Say("tile: " + data.Title);
        }
    }
}
