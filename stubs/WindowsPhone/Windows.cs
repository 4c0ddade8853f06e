// Stands in for the phone's Silverlight UI framework (System.Windows): elements keep their
// property values and raise their events, and XAML is built at run time by XamlLoader. There is
// no layout and no rendering.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using WindowsPhone;

[assembly: InternalsVisibleTo("PhoneHost")]

namespace System.Windows
{
    /// <summary>
    /// Each property stored through Set raises PropertyChanged under its member name, unlike
    /// Silverlight, where DependencyObject does not implement INotifyPropertyChanged.
    /// </summary>
    public class DependencyObject : INotifyPropertyChanged
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public event PropertyChangedEventHandler PropertyChanged;

        internal T Get<T>(T fallback = default, [CallerMemberName] string name = null) =>
            values.TryGetValue(name, out object value) ? (T)value : fallback;

        /// <summary>Stores the value and tells the bindings; false when it did not change.</summary>
        internal bool Set<T>(T value, T fallback = default, [CallerMemberName] string name = null)
        {
            if (Equals(Get(fallback, name), value))
                return false;
            values[name] = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            return true;
        }
    }

    public enum Visibility { Visible, Collapsed }

    public enum FlowDirection { LeftToRight, RightToLeft }

    public class RoutedEventArgs : EventArgs
    {
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class UIElement : DependencyObject
    {
        public Visibility Visibility { get => Get(Visibility.Visible); set => Set(value, Visibility.Visible); }

        public event EventHandler<GestureEventArgs> Tap;

        internal void RaiseTap() => Tap?.Invoke(this, new GestureEventArgs());
    }

    public class FrameworkElement : UIElement
    {
        /// <summary>The names that XAML registered on this element, when XAML was loaded onto it.</summary>
        internal Dictionary<string, object> NameScope;

        public string Name { get; set; }
        public DependencyObject Parent { get; internal set; }
        public ResourceDictionary Resources { get; } = new ResourceDictionary();
        public XmlLanguage Language { get; set; }
        public FlowDirection FlowDirection { get; set; }

        public object FindName(string name)
        {
            for (var element = this; element != null; element = element.Parent as FrameworkElement)
            {
                if (element.NameScope != null && element.NameScope.TryGetValue(name, out object found))
                    return found;
            }
            return null;
        }
    }

    public class ResourceDictionary : Dictionary<object, object>
    {
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception ex, bool handled)
        {
            ExceptionObject = ex;
            Handled = handled;
        }

        public Exception ExceptionObject { get; set; }
        public bool Handled { get; set; }
    }

    public class Application
    {
        public Application()
        {
            Current = this;
        }

        public static Application Current { get; private set; }

        public ResourceDictionary Resources { get; } = new ResourceDictionary();
        public IList ApplicationLifetimeObjects { get; } = new List<object>();
        public UIElement RootVisual { get; set; }
        public SilverlightHost Host { get; } = new SilverlightHost();

        /// <summary>Set by Terminate: the app has ended without Closing.</summary>
        internal bool HasTerminated { get; private set; }

        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        public void Terminate()
        {
            // Only the flag is set and the app goes on running, whereas the phone's Terminate ends
            // the app at once.
            HasTerminated = true;
        }

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            XamlLoader.Load(component, resourceLocator);
        }

        /// <summary>Raises UnhandledException; true when a handler marked it handled.</summary>
        internal bool RaiseUnhandledException(Exception e)
        {
            var args = new ApplicationUnhandledExceptionEventArgs(e, false);
            UnhandledException?.Invoke(this, args);
            return args.Handled;
        }
    }

    public enum MessageBoxButton { OK, OKCancel }

    public enum MessageBoxResult { None, OK, Cancel }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            Device.Say("message: " + caption + ": " + messageBoxText);
            // No dialog waits for an answer: OK comes back at once even for OKCancel, unlike the
            // phone, where the user's choice, such as Cancel, is returned.
            return MessageBoxResult.OK;
        }
    }
}

namespace System.Windows.Interop
{
    public class SilverlightHost
    {
        public Settings Settings { get; } = new Settings();
    }

    public class Settings
    {
        public bool EnableFrameRateCounter { get; set; }
    }
}

namespace System.Windows.Input
{
    public class GestureEventArgs : RoutedEventArgs
    {
    }
}

namespace System.Windows.Markup
{
    public sealed class XmlLanguage
    {
        XmlLanguage(string ietfLanguageTag)
        {
            IetfLanguageTag = ietfLanguageTag;
        }

        public string IetfLanguageTag { get; }

        public static XmlLanguage GetLanguage(string ietfLanguageTag) => new XmlLanguage(ietfLanguageTag);
    }
}

namespace System.Windows.Data
{
    public class CollectionViewSource : DependencyObject
    {
        public object Source { get => Get<object>(); set => Set(value); }
    }
}

namespace System.Windows.Controls
{
    public class Control : FrameworkElement
    {
        public bool IsEnabled { get => Get(true); set => Set(value, true); }
    }

    public class ContentControl : Control
    {
        public object Content
        {
            get => Get<object>();
            set
            {
                if (value is FrameworkElement element)
                    element.Parent = this;
                Set(value);
            }
        }
    }

    public class UIElementCollection : Collection<UIElement>
    {
        readonly FrameworkElement owner;

        internal UIElementCollection(FrameworkElement owner)
        {
            this.owner = owner;
        }

        protected override void InsertItem(int index, UIElement item)
        {
            if (item is FrameworkElement element)
                element.Parent = owner;
            base.InsertItem(index, item);
        }
    }

    public class Panel : FrameworkElement
    {
        public Panel()
        {
            Children = new UIElementCollection(this);
        }

        public UIElementCollection Children { get; }
    }

    public class Grid : Panel
    {
    }

    public class StackPanel : Panel
    {
    }

    public class ScrollViewer : ContentControl
    {
    }

    public class TextBlock : FrameworkElement
    {
        public string Text { get => Get(string.Empty); set => Set(value, string.Empty); }
    }

    public class ButtonBase : ContentControl
    {
    }

    public class Button : ButtonBase
    {
    }

    public class HyperlinkButton : ButtonBase
    {
    }

    public class CheckBox : ButtonBase
    {
        /// <summary>Raises Checked or Unchecked when the value changes.</summary>
        public bool? IsChecked
        {
            get => Get<bool?>(false);
            set
            {
                // Setting null raises Unchecked here, whereas Silverlight's ToggleButton raises
                // Indeterminate.
                if (Set(value, false))
                    (value == true ? Checked : Unchecked)?.Invoke(this, new RoutedEventArgs());
            }
        }

        public event RoutedEventHandler Checked;
        public event RoutedEventHandler Unchecked;
    }

    public class ProgressBar : Control
    {
        public double Minimum { get; set; }
        public double Maximum { get; set; } = 100;
        public double Value { get; set; }
        public bool IsIndeterminate { get; set; }
    }
}
