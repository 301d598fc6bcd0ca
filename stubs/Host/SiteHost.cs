/*
 * Part of the start: lives in the site's ASP.NET application domain. On start it does what the
 * site does for the module: reads the include files, builds the container from their
 * configurators, lets MVC resolve controllers from it, loads the item files into master, creates
 * the platform's edit-operation table, runs the initialize pipeline and starts the scheduled
 * agents. Then it hands each request to ASP.NET.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Web.Mvc;
using System.Web.Routing;
using Microsoft.Extensions.DependencyInjection;
using Sitecore.Hosting;

namespace Stubs.Host
{
    [Serializable]
    public sealed class Answer { public int Status; public string ContentType; public byte[] Body; }

    public sealed class SiteHost : MarshalByRefObject
    {
        private SiteRuntime runtime;

        public override object InitializeLifetimeService() => null;

        public void Start()
        {
            try { Boot(); }
            catch (Exception ex) { throw new InvalidOperationException(ex.ToString()); }
        }

        private void Boot()
        {
            var folder = HttpRuntime.AppDomainAppPath;
            runtime = new SiteRuntime(Directory.GetFiles(folder, "*.config").Where(f => !f.EndsWith("Web.config", StringComparison.OrdinalIgnoreCase) && !f.EndsWith(".exe.config", StringComparison.OrdinalIgnoreCase) && !f.EndsWith(".dll.config", StringComparison.OrdinalIgnoreCase)).Concat(Directory.GetFiles(Path.Combine(folder, "App_Config", "Include"), "*.config")),
                Directory.GetFiles(folder, "sitecore.items.json").Concat(Directory.GetFiles(Path.Combine(folder, "Items"), "*.json")));
            ControllerBuilder.Current.SetControllerFactory(new ContainerControllerFactory(runtime.Services));
            runtime.Services.GetRequiredService<Ixrovik.Operations.EditOperationSqlStore>().EnsureTable();
            runtime.Initialize();
            runtime.StartAgents();
        }

        public Answer Process(string verb, string path, string query, string contentType, byte[] body, string user)
        {
            Sitecore.Context.User = user == null ? null : Sitecore.Security.Accounts.User.FromName(user, true);
            var request = new WorkerRequest(verb, path, query, contentType, body);
            HttpRuntime.ProcessRequest(request);
            request.Done.Wait(TimeSpan.FromMinutes(5));
            return new Answer { Status = request.Status, ContentType = request.ContentType ?? "application/json", Body = request.Output.ToArray() };
        }

        private sealed class ContainerControllerFactory : DefaultControllerFactory
        {
            private readonly IServiceProvider services;
            public ContainerControllerFactory(IServiceProvider services) { this.services = services; }
            /// <summary>
            /// Unlike MVC's default factory, which uses the dependency resolver or Activator,
            /// controllers come from the container or, if unregistered, from ActivatorUtilities
            /// with container-supplied constructor arguments.
            /// </summary>
            protected override IController GetControllerInstance(RequestContext requestContext, Type controllerType)
                => controllerType == null ? throw new HttpException(404, "Not found.") : (IController)(services.GetService(controllerType) ?? ActivatorUtilities.CreateInstance(services, controllerType));
        }

        private sealed class WorkerRequest : SimpleWorkerRequest
        {
            private readonly string verb, contentType; private readonly byte[] body;
            public readonly MemoryStream Output = new MemoryStream();
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim();
            public int Status = 200; public string ContentType;
            public WorkerRequest(string verb, string path, string query, string contentType, byte[] body) : base(path, query, new StringWriter()) { this.verb = verb; this.contentType = contentType; this.body = body; }
            /// <summary>
            /// SimpleWorkerRequest reports every request as a bodiless GET; these overrides pass on
            /// the real verb, Content-Type and body.
            /// </summary>
            public override string GetHttpVerbName() => verb;
            public override string GetKnownRequestHeader(int index)
                => index == HeaderContentType ? contentType : index == HeaderContentLength ? body.Length.ToString() : base.GetKnownRequestHeader(index);
            public override byte[] GetPreloadedEntityBody() => body;
            public override int GetPreloadedEntityBodyLength() => body.Length;
            public override int GetTotalEntityBodyLength() => body.Length;
            public override bool IsEntireEntityBodyIsPreloaded() => true;
            public override void SendStatus(int statusCode, string statusDescription) { Status = statusCode; }
            /// <summary>
            /// Only Content-Type is kept; other response headers such as cookies or Location are
            /// dropped, unlike IIS, which sends them.
            /// </summary>
            public override void SendKnownResponseHeader(int index, string value) { if (index == HeaderContentType) ContentType = value; }
            public override void SendResponseFromMemory(byte[] data, int length) { Output.Write(data, 0, length); }
            public override void FlushResponse(bool finalFlush) { if (finalFlush) Done.Set(); }
            public override void EndOfRequest() { Done.Set(); }
        }
    }
}
