// Stand-in for the game's UI framework (the XAML views of Assembly-CSharp), which can't be had here: a view is
// read from its XAML file with System.Xml into named elements that keep the properties the code sets.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;

namespace StandIn
{
    /// <summary>
    /// Reads a XAML file into a flat, document-order list of elements: plain attributes set
    /// properties by reflection, while "{Binding X}" attributes read the data context's property X
    /// on each get until the code sets that property.
    /// </summary>
    public enum Visibility { Visible, Hidden, Collapsed }

    public struct Thickness
    {
        public float Left, Top, Right, Bottom;

        public Thickness(float left, float top, float right, float bottom)
        {
            Left = left; Top = top; Right = right; Bottom = bottom;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", Left, Top, Right, Bottom);
        }
    }

    /// <summary>One element of a view. A "{Binding Name}" attribute reads the view model's property until the
    /// code sets the property itself.</summary>
    public sealed class ViewElement
    {
        private readonly Dictionary<string, string> _bindings = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly object _dataContext;
        private string _text;
        private Visibility _visibility;
        private object _source;

        public ViewElement(string kind, string name, ViewElement parent, object dataContext)
        {
            Kind = kind;
            Name = name;
            Parent = parent;
            _dataContext = dataContext;
            Opacity = 1d;
            IsEnabled = true;
        }

        public string Kind { get; private set; }
        public string Name { get; private set; }
        public ViewElement Parent { get; private set; }

        public string Text
        {
            get { object bound; return Bound("Text", out bound) ? Convert.ToString(bound, CultureInfo.InvariantCulture) : _text; }
            set { _bindings.Remove("Text"); _text = value; }
        }

        public Visibility Visibility
        {
            get
            {
                object bound;
                if (!Bound("Visibility", out bound)) return _visibility;
                return bound is bool ? ((bool)bound ? Visibility.Visible : Visibility.Collapsed) : (Visibility)bound;
            }
            set { _bindings.Remove("Visibility"); _visibility = value; }
        }

        public object Source
        {
            get { object bound; return Bound("Source", out bound) ? bound : _source; }
            set { _bindings.Remove("Source"); _source = value; }
        }

        public double Opacity { get; set; }
        public object ToolTip { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsChecked { get; set; }
        public Thickness Margin { get; set; }
        public string CommandParameter { get; set; }

        /// <summary>Visible only when it and every element around it are visible.</summary>
        public bool IsShown
        {
            get { return Visibility == Visibility.Visible && (Parent == null || Parent.IsShown); }
        }

        private bool Bound(string property, out object value)
        {
            string path;
            value = null;
            if (!_bindings.TryGetValue(property, out path) || _dataContext == null)
                return false;
            PropertyInfo source = _dataContext.GetType().GetProperty(path, BindingFlags.Public | BindingFlags.Instance);
            value = source == null ? null : source.GetValue(_dataContext, null);
            return true;
        }

        /// <summary>Reads the view's XAML file into its elements in document order (none when the file is missing).</summary>
        public static List<ViewElement> Load(string path, object dataContext)
        {
            List<ViewElement> elements = new List<ViewElement>();
            if (!File.Exists(path))
                return elements;
            XmlDocument document = new XmlDocument();
            document.Load(path);
            Read(document.DocumentElement, null, dataContext, elements);
            return elements;
        }

        private static void Read(XmlElement node, ViewElement parent, object dataContext, List<ViewElement> elements)
        {
            string name = node.GetAttribute("Name", "http://schemas.microsoft.com/winfx/2006/xaml");
            if (name.Length == 0) name = node.GetAttribute("Name");
            ViewElement element = new ViewElement(node.LocalName, name, parent, dataContext);
            foreach (XmlAttribute attribute in node.Attributes)
            {
                if (attribute.Prefix.Length > 0 || attribute.LocalName == "Name" || attribute.LocalName == "xmlns")
                    continue;
                string value = attribute.Value;
                if (value.StartsWith("{Binding ", StringComparison.Ordinal))
                {
                    // Only the bare "{Binding Name}" form works here; in "{Binding Path=Name}" the
                    // whole "Path=Name" becomes the path, the lookup finds no property and reads
                    // null, unlike XAML.
                    element._bindings[attribute.LocalName] = value.Substring(9).TrimEnd('}').Trim();
                    continue;
                }
                PropertyInfo property = typeof(ViewElement).GetProperty(attribute.LocalName);
                if (property == null || !property.CanWrite)
                    throw new XmlException("Unknown attribute " + attribute.LocalName + " on " + node.LocalName);
                property.SetValue(element, Parse(property.PropertyType, value), null);
            }
            elements.Add(element);
            foreach (XmlNode child in node.ChildNodes)
            {
                XmlElement childElement = child as XmlElement;
                if (childElement != null) Read(childElement, element, dataContext, elements);
            }
        }

        private static object Parse(Type type, string value)
        {
            if (type == typeof(Thickness))
            {
                string[] parts = value.Split(',');
                float[] numbers = new float[4];
                for (int i = 0; i < 4; i++)
                    numbers[i] = float.Parse(parts[parts.Length == 4 ? i : 0], CultureInfo.InvariantCulture);
                return new Thickness(numbers[0], numbers[1], numbers[2], numbers[3]);
            }
            if (type.IsEnum) return Enum.Parse(type, value, false);
            if (type == typeof(object)) return value;
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
