/*
 * Keeps one XmlDocument in memory, filled by LoadFile or LoadXml and written out by SaveFile or
 * Save, and reads and writes typed settings in it. Read methods locate a node by XPath, starting
 * from the document, from a path plus a relative name, or from a given element. ReadValue then
 * takes the node's text, and a parser falls back to the caller's default when the node is missing,
 * empty or unparsable. Write methods always create and append a new element, building missing
 * parents from a slash-separated path, so writing a setting twice leaves two elements and later
 * reads return the first. The object overloads map properties marked with XmlElementAttribute onto
 * these typed calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace LorveTor.Common.Xml
{
    public class XmlFileSettings
    {
        /// <summary>
        /// Written in place of a null string and read back as the caller's default, so null
        /// survives a round trip only when that default is null.
        /// </summary>
        private const string nullValue = "{null}";
        /// <summary>
        /// The single document that all reads and writes act on. It starts empty, so reads made
        /// before any load or write return their defaults.
        /// </summary>
        private readonly XmlDocument xmlDocument = new XmlDocument();

        public XmlFileSettings(string fileName)
        {
            FileName = fileName;
        }

        public string FileName { get; private set; }

        /// <summary>
        /// IntFormat, DoubleFormat and DateTimeFormat are used only by the write overloads that
        /// take no format argument. A null format gives the type's general format, so 42 is written
        /// as "42".
        /// </summary>
        public string IntFormat { get; set; }

        public string DoubleFormat { get; set; }

        public string DateTimeFormat { get; set; }

        /// <summary>
        /// Clears file attributes such as read-only before loading, so a missing file makes
        /// SetAttributes throw FileNotFoundException first. Loading replaces the whole document.
        /// </summary>
        public void LoadFile()
        {
            File.SetAttributes(FileName, FileAttributes.Normal);

            xmlDocument.Load(FileName);
        }

        public void LoadXml(string xmlString)
        {
            xmlDocument.LoadXml(xmlString);
        }

        public void SaveFile()
        {
            xmlDocument.Save(FileName);
        }

        /// <summary>
        /// The PreserveWhitespace setting stays on the document after this call, so it also governs
        /// later SaveFile calls.
        /// </summary>
        public void Save(TextWriter writer, XmlWhitespaceMode whitespaceMode)
        {
            // if we're preserving whitespace, then don't indent
            xmlDocument.PreserveWhitespace = whitespaceMode == XmlWhitespaceMode.Preserve;
            xmlDocument.Save(writer);
        }

        #region Read
        /// <summary>
        /// Returns the first child element with this name, or null.
        /// </summary>
        public XmlElement ReadElement(XmlNode node, string name)
        {
            return node[name];
        }

        /// <summary>
        /// path is an XPath from the document root. The method returns null when the path matches
        /// nothing or the parent has no child element with that name.
        /// </summary>
        public XmlElement ReadElement(string path, string name)
        {
            XmlNode parent = xmlDocument.SelectSingleNode(path);

            if (null != parent)
            {
                return parent[name];
            }

            return null;
        }

        public XmlNode ReadNode(string path, string name)
        {
            XmlNode node = xmlDocument.SelectSingleNode(path);
            if (node != null)
            {
                return node.SelectSingleNode(name);
            }

            return null;
        }

        public XmlNode ReadNode(string path)
        {
            return xmlDocument.SelectSingleNode(path);
        }

        /// <summary>
        /// Non-element matches such as attributes or text nodes are dropped, and no match at all
        /// gives an empty collection.
        /// </summary>
        public ICollection<XmlElement> ReadElements(XmlNode parentNode, string path)
        {
            IList<XmlElement> elements = new List<XmlElement>();

            XmlNodeList nodeList = parentNode.SelectNodes(path);

            if (nodeList != null)
            {
                foreach (XmlNode node in nodeList)
                {
                    if (node.NodeType == XmlNodeType.Element)
                    {
                        elements.Add((XmlElement)node);
                    }
                }
            }

            return elements;
        }

        public ICollection<XmlElement> ReadElements(string path)
        {
            return ReadElements(xmlDocument, path);
        }

        /// <summary>
        /// Only two node shapes carry a value. For an element with children, the first child's
        /// value is parsed, and it is null when that child is itself an element. For an attribute,
        /// its value is parsed. An element with no children, such as &lt;Limit /&gt;, and any other
        /// node type give defaultValue without calling the parser.
        /// </summary>
        private T ReadValue<T>(XmlNode node, T defaultValue, Func<string, T> parsingFunction)
        {
            if (null != node)
            {
                if (node.NodeType == XmlNodeType.Element && node.HasChildNodes)
                {
                    return parsingFunction(node.FirstChild.Value);
                }

                if (node.NodeType == XmlNodeType.Attribute)
                {
                    return parsingFunction(node.Value);
                }
            }

            return defaultValue;
        }

        /// <summary>
        /// bool.TryParse accepts True or False in any letter case, so the text written by WriteBool
        /// reads back.
        /// </summary>
        private bool ReadBool(XmlNode node, bool defaultValue)
        {
            return ReadValue(
                node,
                defaultValue,
                text => bool.TryParse(text, out var value) ? value : defaultValue);
        }

        public bool ReadSetting(string path, bool defaultValue)
        {
            var node = ReadNode(path);
            return ReadBool(node, defaultValue);
        }

        public bool ReadSetting(string path, string name, bool defaultValue)
        {
            var node = ReadNode(path, name);
            return ReadBool(node, defaultValue);
        }

        public bool ReadSetting(XmlElement parentElement, string path, bool defaultValue)
        {
            var node = parentElement.SelectSingleNode(path);

            return ReadBool(node, defaultValue);
        }

        /// <summary>
        /// Null text and the {null} marker both become defaultValue, and any other text is returned
        /// as it is.
        /// </summary>
        private string ReadString(XmlNode node, string defaultValue)
        {
            return ReadValue(
                node,
                defaultValue,
                text => (text != null) && !nullValue.Equals(text) ? text : defaultValue);
        }

        public string ReadSetting(string path, string defaultValue)
        {
            var node = ReadNode(path);
            return ReadString(node, defaultValue);
        }

        public string ReadSetting(string path, string name, string defaultValue)
        {
            var node = ReadNode(path, name);
            return ReadString(node, defaultValue);
        }

        public string ReadSetting(XmlElement parentElement, string path, string defaultValue)
        {
            var node = parentElement.SelectSingleNode(path);

            return ReadString(node, defaultValue);
        }

        /// <summary>
        /// Parsed with the current culture and integer style, so text written with a grouping
        /// format such as "N0" ("1,234") falls back to the default.
        /// </summary>
        private int ReadInt(XmlNode node, int defaultValue)
        {
            return ReadValue(
                node,
                defaultValue,
                text => int.TryParse(text, out var value) ? value : defaultValue);
        }

        public int ReadSetting(string path, int defaultValue)
        {
            var node = ReadNode(path);
            return ReadInt(node, defaultValue);
        }

        public int ReadSetting(string path, string name, int defaultValue)
        {
            var node = ReadNode(path, name);
            return ReadInt(node, defaultValue);
        }

        public int ReadSetting(XmlElement parentElement, string path, int defaultValue)
        {
            var node = parentElement.SelectSingleNode(path);

            return ReadInt(node, defaultValue);
        }

        /// <summary>
        /// Parsed with the current culture, so "1.5" written under one culture may read differently
        /// under a culture that uses a comma as the decimal separator. Writing and reading
        /// therefore need the same culture.
        /// </summary>
        private double ReadDouble(XmlNode node, double defaultValue)
        {
            return ReadValue(
                node,
                defaultValue,
                text => double.TryParse(text, out var value) ? value : defaultValue);
        }

        public double ReadSetting(string path, double defaultValue)
        {
            var node = ReadNode(path);
            return ReadDouble(node, defaultValue);
        }

        public double ReadSetting(string path, string name, double defaultValue)
        {
            var node = ReadNode(path, name);
            return ReadDouble(node, defaultValue);
        }

        public double ReadSetting(XmlElement parentElement, string path, double defaultValue)
        {
            var node = parentElement.SelectSingleNode(path);

            return ReadDouble(node, defaultValue);
        }

        /// <summary>
        /// DateTime.TryParse also uses the current culture. With the default general format,
        /// seconds are kept but fractions of a second are lost on the way through the file.
        /// </summary>
        private DateTime ReadDateTime(XmlNode node, DateTime defaultValue)
        {
            return ReadValue(
                node,
                defaultValue,
                text => DateTime.TryParse(text, out var value) ? value : defaultValue);
        }

        public DateTime ReadSetting(string path, DateTime defaultValue)
        {
            var node = ReadNode(path);
            return ReadDateTime(node, defaultValue);
        }

        public DateTime ReadSetting(string path, string name, DateTime defaultValue)
        {
            var node = ReadNode(path, name);
            return ReadDateTime(node, defaultValue);
        }

        public DateTime ReadSetting(XmlElement parentElement, string path, DateTime defaultValue)
        {
            var node = parentElement.SelectSingleNode(path);

            return ReadDateTime(node, defaultValue);
        }

        /// <summary>
        /// Fills value in place and returns it. Each public property marked with
        /// XmlElementAttribute is read from the child of path named by GetXmlElementName, using its
        /// current value as the default, so absent settings leave the property as it was.
        /// Properties are dispatched by type name: Boolean, Int32, Double and DateTime get typed
        /// reads, and everything else takes the string branch, which needs the value to be a string
        /// or null. Each marked property must have both a getter and a setter.
        /// </summary>
        public object ReadSetting(string path, object value)
        {
            foreach (System.Reflection.PropertyInfo info in value.GetType().GetProperties())
            {
                if (info.IsDefined(typeof(XmlElementAttribute), true))
                {
                    string name = GetXmlElementName(info);

                    switch (info.PropertyType.Name)
                    {
                        case "Boolean":
                            info.SetValue(value, ReadSetting(path, name, (bool)info.GetValue(value, null)), null);
                            break;
                        case "Int32":
                            info.SetValue(value, ReadSetting(path, name, (int)info.GetValue(value, null)), null);
                            break;
                        case "Double":
                            info.SetValue(value, ReadSetting(path, name, (double)info.GetValue(value, null)), null);
                            break;
                        case "DateTime":
                            info.SetValue(value, ReadSetting(path, name, (DateTime)info.GetValue(value, null)), null);
                            break;
                        default:
                            info.SetValue(value, ReadSetting(path, name, (string)info.GetValue(value, null)), null);
                            break;
                    }
                }
            }

            return value;
        }

        /// <summary>
        /// Same mapping as the path overload, but element names are XPaths relative to
        /// parentElement.
        /// </summary>
        public object ReadSetting(XmlElement parentElement, object value)
        {
            foreach (System.Reflection.PropertyInfo info in value.GetType().GetProperties())
            {
                if (info.IsDefined(typeof(XmlElementAttribute), true))
                {
                    string name = GetXmlElementName(info);

                    switch (info.PropertyType.Name)
                    {
                        case "Boolean":
                            info.SetValue(value, ReadSetting(parentElement, name, (bool)info.GetValue(value, null)), null);
                            break;
                        case "Int32":
                            info.SetValue(value, ReadSetting(parentElement, name, (int)info.GetValue(value, null)), null);
                            break;
                        case "Double":
                            info.SetValue(value, ReadSetting(parentElement, name, (double)info.GetValue(value, null)), null);
                            break;
                        case "DateTime":
                            info.SetValue(value, ReadSetting(parentElement, name, (DateTime)info.GetValue(value, null)), null);
                            break;
                        default:
                            info.SetValue(value, ReadSetting(parentElement, name, (string)info.GetValue(value, null)), null);
                            break;
                    }
                }
            }

            return value;
        }
        #endregion

        #region Write
        /// <summary>
        /// Always appends a new child, even when a child with this name already exists.
        /// </summary>
        public XmlElement WriteElement(XmlElement parentElement, string name)
        {
            var newElement = xmlDocument.CreateElement(name);

            parentElement.AppendChild(newElement);

            return newElement;
        }

        /// <summary>
        /// Example: on an empty document, the path "Settings/Display" creates
        /// &lt;Settings&gt;&lt;Display/&gt;&lt;/Settings&gt; and then adds the new element inside
        /// Display.
        /// </summary>
        public XmlElement WriteElement(string path, string name)
        {
            XmlNode parentNode = xmlDocument.SelectSingleNode(path);

            if (null == parentNode)
            {
                // When path matches nothing, it is split on '/' and each part is found or created
                // in turn, starting from the document. The path must therefore be plain element
                // names with no leading slash. A first part that differs from an existing root
                // would add a second root, which XmlDocument rejects with
                // InvalidOperationException.
                string[] names = path.Split('/');
                parentNode = xmlDocument;
                foreach (string nodeName in names)
                {
                    XmlNode node = parentNode.SelectSingleNode(nodeName);
                    if (null != node)
                    {
                        parentNode = node;
                    }
                    else
                    {
                        node = xmlDocument.CreateElement(nodeName);
                        parentNode = parentNode.AppendChild(node);
                    }
                }
            }

            var newElement = xmlDocument.CreateElement(name);

            parentNode.AppendChild(newElement);

            return newElement;
        }

        /// <summary>
        /// A document holds only one root element, so this fails once a root exists, for instance
        /// after LoadFile.
        /// </summary>
        public XmlElement WriteDocumentElement(string name)
        {
            var newElement = xmlDocument.CreateElement(name);

            xmlDocument.AppendChild(newElement);

            return newElement;
        }

        private void WriteBool(XmlNode node, bool value)
        {
            // bool.ToString ignores the culture argument and writes True or False.
            var newText = xmlDocument.CreateTextNode(value.ToString(new CultureInfo("en-GB")));
            node.AppendChild(newText);
        }

        public void WriteSetting(string path, string name, bool value)
        {
            var node = WriteElement(path, name);
            WriteBool(node, value);
        }

        public void WriteSetting(XmlNode parentNode, string name, bool value)
        {
            var node = xmlDocument.CreateElement(name);
            parentNode.AppendChild(node);
            WriteBool(node, value);
        }

        private void WriteString(XmlNode node, string value)
        {
            var newText = xmlDocument.CreateTextNode(value ?? nullValue);
            node.AppendChild(newText);
        }

        public void WriteSetting(string path, string name, string value)
        {
            var node = WriteElement(path, name);
            WriteString(node, value);
        }

        public void WriteSetting(XmlNode parentNode, string name, string value)
        {
            var node = xmlDocument.CreateElement(name);
            parentNode.AppendChild(node);
            WriteString(node, value);
        }

        private void WriteInt(XmlNode node, int value, string format)
        {
            var newText = xmlDocument.CreateTextNode(value.ToString(format));
            node.AppendChild(newText);
        }

        /// <summary>
        /// Goes through the string overload, so IntFormat and the current culture decide the text.
        /// The overloads that take a format write the value directly with that format.
        /// </summary>
        public void WriteSetting(string path, string name, int value)
        {
            WriteSetting(path, name, value.ToString(IntFormat));
        }

        public void WriteSetting(string path, string name, int value, string format)
        {
            var node = WriteElement(path, name);
            WriteInt(node, value, format);
        }

        public void WriteSetting(XmlNode parentNode, string name, int value)
        {
            WriteSetting(parentNode, name, value.ToString(IntFormat));
        }

        public void WriteSetting(XmlNode parentNode, string name, int value, string format)
        {
            var node = xmlDocument.CreateElement(name);
            parentNode.AppendChild(node);
            WriteInt(node, value, format);
        }

        private void WriteDouble(XmlNode node, double value, string format)
        {
            var newText = xmlDocument.CreateTextNode(value.ToString(format));
            node.AppendChild(newText);
        }

        public void WriteSetting(string path, string name, double value)
        {
            // DoubleFormat and the current culture decide the text, so 1.5 becomes "1,5" under a
            // culture with a comma decimal separator.
            WriteSetting(path, name, value.ToString(DoubleFormat));
        }

        public void WriteSetting(XmlNode parentNode, string name, double value)
        {
            WriteSetting(parentNode, name, value.ToString(DoubleFormat));
        }

        public void WriteSetting(string path, string name, double value, string format)
        {
            var node = WriteElement(path, name);
            WriteDouble(node, value, format);
        }

        public void WriteSetting(XmlNode parentNode, string name, double value, string format)
        {
            var node = xmlDocument.CreateElement(name);
            parentNode.AppendChild(node);
            WriteDouble(node, value, format);
        }

        private void WriteDateTime(XmlNode node, DateTime value, string format)
        {
            var newText = xmlDocument.CreateTextNode(value.ToString(format));
            node.AppendChild(newText);
        }

        public void WriteSetting(string path, string name, DateTime value)
        {
            // A null DateTimeFormat gives the current culture's general date and time pattern.
            WriteSetting(path, name, value.ToString(DateTimeFormat));
        }

        public void WriteSetting(string path, string name, DateTime value, string format)
        {
            var node = WriteElement(path, name);
            WriteDateTime(node, value, format);
        }

        public void WriteSetting(XmlNode parentNode, string name, DateTime value)
        {
            WriteSetting(parentNode, name, value.ToString(DateTimeFormat));
        }

        public void WriteSetting(XmlNode parentNode, string name, DateTime value, string format)
        {
            var node = xmlDocument.CreateElement(name);
            parentNode.AppendChild(node);
            WriteDateTime(node, value, format);
        }

        /// <summary>
        /// Writes every marked property as a new element under path through the format-less
        /// overloads, so the three format properties apply. The path is created for the first
        /// property and reused for the rest. Calling this again on a document that already holds
        /// the values appends a second set.
        /// </summary>
        public void WriteSetting(string path, object value)
        {
            foreach (System.Reflection.PropertyInfo info in value.GetType().GetProperties())
            {
                if (info.IsDefined(typeof(XmlElementAttribute), true))
                {
                    string name = GetXmlElementName(info);

                    switch (info.PropertyType.Name)
                    {
                        case "Boolean":
                            WriteSetting(path, name, (bool)info.GetValue(value, null));
                            break;
                        case "Int32":
                            WriteSetting(path, name, (int)info.GetValue(value, null));
                            break;
                        case "Double":
                            WriteSetting(path, name, (double)info.GetValue(value, null));
                            break;
                        case "DateTime":
                            WriteSetting(path, name, (DateTime)info.GetValue(value, null));
                            break;
                        default:
                            WriteSetting(path, name, (string)info.GetValue(value, null));
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Same as the path overload, but appends directly to parentNode.
        /// </summary>
        public void WriteSetting(XmlNode parentNode, object value)
        {
            foreach (System.Reflection.PropertyInfo info in value.GetType().GetProperties())
            {
                if (info.IsDefined(typeof(XmlElementAttribute), true))
                {
                    string name = GetXmlElementName(info);

                    switch (info.PropertyType.Name)
                    {
                        case "Boolean":
                            WriteSetting(parentNode, name, (bool)info.GetValue(value, null));
                            break;
                        case "Int32":
                            WriteSetting(parentNode, name, (int)info.GetValue(value, null));
                            break;
                        case "Double":
                            WriteSetting(parentNode, name, (double)info.GetValue(value, null));
                            break;
                        case "DateTime":
                            WriteSetting(parentNode, name, (DateTime)info.GetValue(value, null));
                            break;
                        default:
                            WriteSetting(parentNode, name, (string)info.GetValue(value, null));
                            break;
                    }
                }
            }
        }
        /// <summary>
        /// XmlElementAttribute reports an empty ElementName when none was given, so a bare
        /// [XmlElement] maps to the property name. When there are several attributes, only the
        /// first is used.
        /// </summary>
        private string GetXmlElementName(System.Reflection.PropertyInfo info)
        {
            var attributes =
                Attribute.GetCustomAttributes(info, typeof(XmlElementAttribute)) as XmlElementAttribute[];

            if ((attributes != null) && (attributes.Length > 0))
            {
                if (attributes[0].ElementName != "")
                {
                    return attributes[0].ElementName;
                }
            }

            return info.Name;
        }
        #endregion

        #region Attributes
        /// <summary>
        /// Builds missing path parts the same way as WriteElement and sets the attribute on the
        /// last one. When path already matches, that node must be an element or the cast throws.
        /// </summary>
        public void WriteAttribute(string path, string name, string value)
        {
            var node = xmlDocument.SelectSingleNode(path);

            if (null == node)
            {
                XmlNode parentNode = null;
                string[] names = path.Split('/');
                node = xmlDocument;
                foreach (string nodeName in names)
                {
                    parentNode = node.SelectSingleNode(nodeName);
                    if (null != parentNode)
                    {
                        node = parentNode;
                    }
                    else
                    {
                        parentNode = xmlDocument.CreateElement(nodeName);
                        node = node.AppendChild(parentNode);
                    }
                }

                if (null != parentNode)
                {
                    WriteAttribute((XmlElement)parentNode, name, value);
                }
            }
            else
            {
                WriteAttribute((XmlElement)node, name, value);
            }
        }

        public void WriteAttribute(XmlElement element, string name, string value)
        {
            // Unlike the element writers, this replaces an existing attribute of the same name
            // instead of adding a duplicate.
            element.SetAttribute(name, value);
        }
        #endregion Attributes
    }
}
