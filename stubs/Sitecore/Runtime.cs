/*
 * Stand-in for the parts of Sitecore's start that the module relies on: the include files'
 * settings, service configurators, initialize pipeline processors and scheduled agents, and the
 * item files that fill the master database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Extensions.DependencyInjection;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.DependencyInjection;
using Sitecore.Pipelines;

namespace Sitecore.Hosting
{
    public sealed class SiteRuntime : IDisposable
    {
        private readonly List<XElement> includes;
        private readonly List<Timer> agents = new List<Timer>();

        /// <summary>Reads every include file, builds the container from their configurators and loads the item files into master.</summary>
        public SiteRuntime(IEnumerable<string> includeFiles, IEnumerable<string> itemFiles, Action<IServiceCollection> extra = null)
        {
            // Outside ASP.NET no Web.config names the role provider, so it is registered here.
            if (!System.Web.Hosting.HostingEnvironment.IsHosted && !System.Web.Security.Roles.Enabled)
            {
                System.Web.Security.Roles.Enabled = true;
                var roles = (System.Web.Configuration.RoleManagerSection)System.Web.Configuration.WebConfigurationManager.GetSection("system.web/roleManager");
                roles.DefaultProvider = "sitecore"; roles.Providers.Clear();
                roles.Providers.Add(new System.Configuration.ProviderSettings("sitecore", typeof(Security.SitecoreRoleProvider).AssemblyQualifiedName));
            }
            includes = includeFiles.Select(f => XElement.Load(f)).ToList();
            foreach (var include in includes) Settings.Load(include);
            var services = new ServiceCollection();
            foreach (var configurator in Elements("services", "configurator"))
                ((IServicesConfigurator)Activator.CreateInstance(Type.GetType((string)configurator.Attribute("type"), true))).Configure(services);
            extra?.Invoke(services);
            Services = services.BuildServiceProvider();
            var master = Factory.GetDatabase("master");
            foreach (var file in itemFiles) ItemFiles.Load(master, file);
        }

        public IServiceProvider Services { get; }

        private IEnumerable<XElement> Elements(string section, string name) => includes.SelectMany(i => i.Descendants(section)).SelectMany(s => s.Descendants(name));

        private object Create(XElement element)
        {
            var type = Type.GetType((string)element.Attribute("type"), true);
            return (string)element.Attribute("resolve") == "true" ? ActivatorUtilities.CreateInstance(Services, type) : Activator.CreateInstance(type);
        }

        /// <summary>Runs the initialize pipeline's processors in order.</summary>
        public void Initialize()
        {
            foreach (var processor in includes.SelectMany(i => i.Descendants("initialize")).SelectMany(p => p.Elements("processor")))
            {
                var instance = Create(processor);
                instance.GetType().GetMethod((string)processor.Attribute("method") ?? "Process").Invoke(instance, new object[] { new PipelineArgs() });
            }
        }

        /// <summary>Starts every scheduled agent at its interval.</summary>
        public void StartAgents()
        {
            foreach (var agent in Elements("scheduling", "agent"))
            {
                var instance = Create(agent);
                var method = instance.GetType().GetMethod((string)agent.Attribute("method") ?? "Execute");
                var interval = TimeSpan.Parse((string)agent.Attribute("interval"));
                agents.Add(new Timer(_ => { try { method.Invoke(instance, null); } catch (Exception ex) { Console.Error.WriteLine("Scheduled agent failed: " + ex); } }, null, interval, interval));
            }
        }

        public void Dispose() { foreach (var timer in agents) timer.Dispose(); (Services as IDisposable)?.Dispose(); }
    }
}
