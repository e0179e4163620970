using System;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;

namespace SYNEBEX_Web
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // The content root is the program's folder, so ui/ and appsettings.json are found
            // whatever the working folder is.
            Host.CreateDefaultBuilder(args)
                .UseContentRoot(AppContext.BaseDirectory)
                .ConfigureWebHostDefaults(web => web.UseStartup<Startup>())
                .Build()
                .Run();
        }
    }
}
