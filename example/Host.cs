using System;
using System.IO;
using System.Web;
using System.Web.Hosting;
using cz.belletix.isor.Frame;

namespace Example
{
    // The host's part, and no more: System.Web's runtime in its own application domain, given requests by hand
    // (xsp4 does not start under this Mono).
    public class Host : MarshalByRefObject
    {
        static void Main()
        {
            Host host = Create(Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..")));
            for (int i = 1; i <= 2; i++) Console.Write("--- request " + i + "\n" + host.Get("connections.axd"));
            Console.WriteLine("--- outside any request\nGetConnectionDB: " + host.OutsideRequest());
        }

        public static Host Create(string applicationDirectory) =>
            (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", applicationDirectory);

        public string Get(string page)
        {
            var output = new StringWriter();
            HttpRuntime.ProcessRequest(new SimpleWorkerRequest(page, "", output));
            return output.ToString();
        }

        public string OutsideRequest() => Db.GetConnectionDB().GetResult("select 'works' from dual", null);
    }
}
