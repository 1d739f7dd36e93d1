/*
 * Stand-in for the Windows toast API (Windows.UI.Notifications and Windows.Data.Xml.Dom), whose
 * Windows SDK contracts are not served for .NET Framework 4.8 by any package registry. The XML
 * part is real: the templates are the documented ToastText02 and ToastImageAndText02 layouts, kept
 * in a System.Xml document. Show is a plain stand-in: it writes the toast's XML to the trace
 * instead of showing it.
 */
using System;
using System.Diagnostics;

namespace Windows.Data.Xml.Dom
{
    public interface IXmlNode
    {
        IXmlNode AppendChild(IXmlNode newChild);
    }

    public class XmlNode : IXmlNode
    {
        internal XmlNode(System.Xml.XmlNode node)
        {
            Node = node;
        }

        internal System.Xml.XmlNode Node { get; private set; }

        public IXmlNode AppendChild(IXmlNode newChild)
        {
            Node.AppendChild(((XmlNode)newChild).Node);
            return newChild;
        }
    }

    public sealed class XmlElement : XmlNode
    {
        internal XmlElement(System.Xml.XmlElement element) : base(element)
        {
        }

        public void SetAttribute(string attributeName, string attributeValue)
        {
            ((System.Xml.XmlElement)Node).SetAttribute(attributeName, attributeValue);
        }
    }

    public sealed class XmlNodeList
    {
        private readonly System.Xml.XmlNodeList _nodes;

        internal XmlNodeList(System.Xml.XmlNodeList nodes)
        {
            _nodes = nodes;
        }

        public uint Length
        {
            get { return (uint)_nodes.Count; }
        }

        public IXmlNode this[int index]
        {
            get
            {
                System.Xml.XmlElement element = _nodes[index] as System.Xml.XmlElement;
                return element != null ? new XmlElement(element) : new XmlNode(_nodes[index]);
            }
        }
    }

    public sealed class XmlDocument : XmlNode
    {
        internal XmlDocument(string xml) : base(new System.Xml.XmlDocument())
        {
            ((System.Xml.XmlDocument)Node).LoadXml(xml);
        }

        public XmlNodeList GetElementsByTagName(string tagName)
        {
            return new XmlNodeList(((System.Xml.XmlDocument)Node).GetElementsByTagName(tagName));
        }

        public IXmlNode CreateTextNode(string data)
        {
            return new XmlNode(((System.Xml.XmlDocument)Node).CreateTextNode(data));
        }

        internal string GetXml()
        {
            return Node.OuterXml;
        }
    }
}

namespace Windows.UI.Notifications
{
    using Windows.Data.Xml.Dom;

    public enum ToastTemplateType
    {
        ToastImageAndText02,
        ToastText02,
    }

    public sealed class ToastNotification
    {
        public ToastNotification(XmlDocument content)
        {
            Content = content;
        }

        internal XmlDocument Content { get; private set; }

#pragma warning disable 67 // a stand-in toast is never shown, so never activated
        public event Action<ToastNotification, object> Activated;
#pragma warning restore 67
    }

    public sealed class ToastNotifier
    {
        private readonly string _applicationId;

        internal ToastNotifier(string applicationId)
        {
            _applicationId = applicationId;
        }

        public void Show(ToastNotification notification)
        {
            Trace.WriteLine(string.Format("Toast for {0}: {1}", _applicationId, notification.Content.GetXml()));
        }
    }

    public static class ToastNotificationManager
    {
        public static XmlDocument GetTemplateContent(ToastTemplateType type)
        {
            string image = type == ToastTemplateType.ToastImageAndText02 ? "<image id=\"1\" src=\"\"/>" : string.Empty;
            return new XmlDocument("<toast><visual><binding template=\"" + type + "\">" + image + "<text id=\"1\"></text><text id=\"2\"></text></binding></visual></toast>");
        }

        public static ToastNotifier CreateToastNotifier(string applicationId)
        {
            return new ToastNotifier(applicationId);
        }
    }
}
