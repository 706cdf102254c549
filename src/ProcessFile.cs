/*
 * Reads a JSON file through the JSON-to-XML reader and picks out five values by element name. Load
 * is best effort: with a null or missing path, unreadable content, a missing element or a
 * non-numeric port it returns quietly. A fresh instance then keeps Port at 0 and the strings at
 * null.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Runtime.Serialization.Json;

namespace DiagnosticTool
{
    internal class ProcessFile
    {
        public string Timestamp { get; private set; }
        public int Port { get; private set; }
        public string Time { get; private set; }
        public string Username { get; private set; }
        public string UserDirectory { get; private set; }

        public void Load(string path)
        {
            if (path != null && (File.Exists(path)))
            {
                try
                {
                    // FileShare.ReadWrite lets the file be read while another process holds it
                    // open for writing.
                    using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var jsonReader = JsonReaderWriterFactory.CreateJsonReader(stream,
                                                                                     new XmlDictionaryReaderQuotas()))
                    {
                        var root = XElement.Load(jsonReader);
                        // "//name" matches an element of that name at any depth. If an element is
                        // missing, reading its .Value throws and aborts the remaining assignments,
                        // while properties already set in this block keep their values.
                        Timestamp = root.XPathSelectElement("//timestamp").Value;
                        Port = Convert.ToInt32(root.XPathSelectElement("//port").Value);
                        Time = root.XPathSelectElement("//time").Value;
                        Username = root.XPathSelectElement("//user.name").Value;
                        UserDirectory = root.XPathSelectElement("//user.dir").Value;
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
