// Stand-in for Microsoft.Web.Administration, which drives IIS and is neither served by NuGet
// here nor usable on a machine without IIS. It holds only the members the health monitor calls,
// and reads the sites from an IIS applicationHost.config-format file whose path the
// APPLICATIONHOST_CONFIG environment variable names. A missing variable or file throws, as
// reading IIS fails on a machine without it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public enum ObjectState
    {
        Starting,
        Started,
        Stopping,
        Stopped,
        Unknown
    }

    public class ServerManager
    {
        public ServerManager()
        {
            string path = Environment.GetEnvironmentVariable("APPLICATIONHOST_CONFIG");
            if (string.IsNullOrEmpty(path))
            {
                throw new InvalidOperationException("APPLICATIONHOST_CONFIG does not name an IIS configuration file.");
            }
            Sites = XDocument.Load(path).Root.Elements("system.applicationHost").Elements("sites").Elements("site")
                .Select(s => new Site(s)).ToList();
        }

        public IList<Site> Sites { get; private set; }
    }

    public class Site
    {
        internal Site(XElement site)
        {
            Name = (string)site.Attribute("name");
            Id = (long?)site.Attribute("id") ?? 0;
            State = (bool?)site.Attribute("serverAutoStart") == false ? ObjectState.Stopped : ObjectState.Started;
            Bindings = site.Elements("bindings").Elements("binding").Select(b => new Binding((string)b.Attribute("bindingInformation"))).ToList();
        }

        public string Name { get; private set; }
        public long Id { get; private set; }
        public ObjectState State { get; private set; }
        public IList<Binding> Bindings { get; private set; }
    }

    public class Binding
    {
        internal Binding(string bindingInformation)
        {
            // "ip:port:host"; the host is everything after the second colon, empty when none.
            string[] parts = (bindingInformation ?? "").Split(new[] { ':' }, 3);
            Host = parts.Length == 3 ? parts[2] : "";
        }

        public string Host { get; private set; }
    }
}
