// Stands in for the phone's XAML parser: builds an embedded XAML file onto its component.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.RegularExpressions;
using System.Windows;
using System.Xml.Linq;

namespace WindowsPhone
{
    sealed class XamlLoader
    {
        const string Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";
        const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        static readonly string[] DefaultNamespaces = { "System.Windows.Controls", "System.Windows", "System.Windows.Data" };
        const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        readonly object component;
        readonly Dictionary<string, object> names = new Dictionary<string, object>();
        readonly List<Action> bindings = new List<Action>();

        XamlLoader(object component)
        {
            this.component = component;
        }

        /// <summary>Loads "/Assembly;component/Page.xaml" onto the component.</summary>
        public static void Load(object component, Uri resourceLocator)
        {
            string[] parts = resourceLocator.OriginalString.TrimStart('/').Split(new[] { ";component/" }, StringSplitOptions.None);
            Assembly assembly = Assemblies().First(loaded => loaded.GetName().Name == parts[0]);
            var loader = new XamlLoader(component);
            loader.Fill(component, Read(assembly, parts[1]));
            if (component is FrameworkElement element)
                element.NameScope = loader.names;
            loader.bindings.ForEach(bind => bind());
        }

        /// <summary>The x:Class that an embedded XAML file names, or null when there is none.</summary>
        public static string ClassOf(Assembly assembly, string fileName) =>
            assembly.GetManifestResourceNames().Contains(fileName) ? (string)Read(assembly, fileName).Attribute(XName.Get("Class", Xaml)) : null;

        static XElement Read(Assembly assembly, string fileName)
        {
            using (var stream = assembly.GetManifestResourceStream(fileName))
                return XDocument.Load(stream).Root;
        }

        static IEnumerable<Assembly> Assemblies() => AssemblyLoadContext.GetLoadContext(typeof(XamlLoader).Assembly).Assemblies;

        void Fill(object target, XElement element)
        {
            Type type = target.GetType();
            foreach (XAttribute attribute in element.Attributes().Where(a => !a.IsNamespaceDeclaration))
            {
                string name = attribute.Name.LocalName;
                if (attribute.Name.NamespaceName == Xaml)
                {
                    if (name == "Name")
                    {
                        names[attribute.Value] = target;
                        if (target is FrameworkElement named)
                            named.Name = attribute.Value;
                    }
                }
                else if (type.GetEvent(name) is EventInfo handler)
                {
                    MethodInfo method = component.GetType().GetMethod(attribute.Value, Members);
                    handler.AddEventHandler(target, Delegate.CreateDelegate(handler.EventHandlerType, component, method));
                }
                else if (!name.Contains(".") && type.GetProperty(name) is PropertyInfo property && property.CanWrite)
                {
                    // Markup extensions other than {Binding}, such as {StaticResource Key}, leave
                    // the property unset in this stub, while the phone's XAML parser resolves
                    // them.
                    if (!attribute.Value.StartsWith("{"))
                        property.SetValue(target, Parse(attribute.Value, property.PropertyType));
                    else if (attribute.Value.StartsWith("{Binding"))
                        Bind(target, property, attribute.Value);
                }
            }

            foreach (XElement child in element.Elements())
            {
                string[] propertyElement = child.Name.LocalName.Split('.');
                if (propertyElement.Length == 2)
                {
                    PropertyInfo property = type.GetProperty(propertyElement[1]);
                    if (property == null)
                        continue;
                    foreach (XElement item in child.Elements())
                    {
                        object value = Create(item);
                        if (property.GetValue(target) is IDictionary dictionary)
                            dictionary[(string)item.Attribute(XName.Get("Key", Xaml))] = value;
                        else if (property.GetValue(target) is IList list)
                            list.Add(value);
                        else
                            property.SetValue(target, value);
                    }
                }
                else if (target is System.Windows.Controls.Panel panel)
                    panel.Children.Add((UIElement)Create(child));
                else
                    type.GetProperty("Content").SetValue(target, Create(child));
            }
        }

        object Create(XElement element)
        {
            string[] namespaces = element.Name.NamespaceName == Presentation
                ? DefaultNamespaces
                : new[] { element.Name.NamespaceName.Split(';')[0].Replace("clr-namespace:", "") };
            Type type = namespaces
                .SelectMany(ns => Assemblies().Select(assembly => assembly.GetType(ns + "." + element.Name.LocalName)))
                .FirstOrDefault(found => found != null)
                ?? throw new InvalidOperationException("Unknown XAML element " + element.Name);
            object created = Activator.CreateInstance(type);
            Fill(created, element);
            return created;
        }

        /// <summary>{Binding Path, ElementName=X} or {Binding Source={StaticResource X}}, one way.</summary>
        void Bind(object target, PropertyInfo property, string markup)
        {
            Match match = Regex.Match(markup, @"^\{Binding\s*(?<path>\w*)\s*,?\s*(ElementName=(?<element>\w+))?\s*(Source=\{StaticResource (?<resource>\w+)\})?\s*\}$");
            bindings.Add(() =>
            {
                object source = match.Groups["element"].Success
                    ? names[match.Groups["element"].Value]
                    : ((FrameworkElement)component).Resources[match.Groups["resource"].Value];
                string path = match.Groups["path"].Value.Length > 0 ? match.Groups["path"].Value : "Source";
                PropertyInfo sourceProperty = source.GetType().GetProperty(path);
                Action update = () =>
                {
                    object value = sourceProperty.GetValue(source);
                    property.SetValue(target, value ?? (property.PropertyType.IsValueType ? Activator.CreateInstance(property.PropertyType) : null));
                };
                update();
                ((INotifyPropertyChanged)source).PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName == path)
                        update();
                };
            });
        }

        static object Parse(string text, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsEnum)
                return Enum.Parse(type, text);
            if (type == typeof(string) || type == typeof(object))
                return text;
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
