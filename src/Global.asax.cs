using System;
using System.IO;
using System.Web.Mvc;
using System.Web.Routing;

namespace ZalviDex
{
    public class MvcApplication : System.Web.HttpApplication
    {
        protected void Application_Start()
        {
            // La base de datos vive en la carpeta de trabajo del host (carpeta de datos).
            AppDomain.CurrentDomain.SetData("DataDirectory", Environment.CurrentDirectory);
            ConfiguracionSQLite.CrearBaseDatosSiFalta(Path.Combine(Environment.CurrentDirectory, "zalvidex.db"), Server.MapPath("~/App_Data/zalvidex.sql"));

            AreaRegistration.RegisterAllAreas();
            RouteConfig.RegisterRoutes(RouteTable.Routes);
        }
    }
}
