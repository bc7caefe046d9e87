// Stand-in for Microsoft.Web.Administration: the element and collection bases over the XML of
// applicationHost.config.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public abstract class HostConfigElement
    {
        internal readonly XElement Element;

        internal HostConfigElement(XElement element)
        {
            Element = element;
        }

        internal string Get(string name)
        {
            return (string)Element.Attribute(name);
        }

        internal void Set(string name, object value)
        {
            Element.SetAttributeValue(name, value);
        }
    }

    /// <summary>
    /// A site or pool. Running it is IIS's own work: this only keeps the state that Start and Stop
    /// set, Stopped at first. As in IIS, the state belongs to the server, so every ServerManager
    /// over the same file sees it.
    /// </summary>
    public abstract class StartableElement : HostConfigElement
    {
        private static readonly ConcurrentDictionary<string, ObjectState> States = new ConcurrentDictionary<string, ObjectState>();

        internal StartableElement(XElement element) : base(element)
        {
        }

        private string StateKey
        {
            get { return Element.Document.Annotation<string>() + "|" + Element.Name.LocalName + "|" + Get("name").ToUpperInvariant(); }
        }

        public ObjectState State
        {
            get { ObjectState state; return States.TryGetValue(StateKey, out state) ? state : ObjectState.Stopped; }
        }

        /// <summary>
        /// Returns nothing in this stub, unlike Microsoft.Web.Administration, where Start and Stop
        /// on a site or pool return an ObjectState.
        /// </summary>
        public void Start()
        {
            States[StateKey] = ObjectState.Started;
        }

        public void Stop()
        {
            States[StateKey] = ObjectState.Stopped;
        }
    }

    public abstract class HostConfigCollection<T> : IEnumerable<T> where T : HostConfigElement
    {
        private readonly XElement parent;
        private readonly string elementName;
        private readonly List<T> items;

        internal HostConfigCollection(XElement parent, string elementName)
        {
            this.parent = parent;
            this.elementName = elementName;
            items = parent.Elements(elementName).Select(Wrap).ToList();
        }

        internal abstract T Wrap(XElement element);

        public int Count
        {
            get { return items.Count; }
        }

        public T this[int index]
        {
            get { return items[index]; }
        }

        public void Remove(T element)
        {
            element.Element.Remove();
            items.Remove(element);
        }

        internal T Find(string attribute, string value)
        {
            return items.FirstOrDefault(a => string.Equals(a.Get(attribute), value, StringComparison.OrdinalIgnoreCase));
        }

        internal T AddElement(params object[] content)
        {
            var element = new XElement(elementName, content);
            parent.Add(element);
            var item = Wrap(element);
            items.Add(item);
            return item;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
