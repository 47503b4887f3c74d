using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Web;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The compiler recognises ModuleInitializer by its full name. Declaring it here lets Iniciar
    /// run when the assembly loads, before any test.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace ZalviDex.Tests
{
    internal static class ConfiguracionWeb
    {
        /// <summary>
        /// Antes de toda prueba: la aplicación en la raíz, como la sirve el host (FormsAuthentication arma sus rutas con ella).
        /// Fuera de un host, System.Web de Mono cambia al iniciarse la configuración del proceso por la suya, que no tiene los
        /// appSettings de App.config: se lo inicia aquí y se vuelve a poner la del proceso.
        /// </summary>
        [ModuleInitializer]
        internal static void Iniciar()
        {
            if (AppDomain.CurrentDomain.GetData(".appPath") != null) return; // en el sitio hospedado (SitioAspNet) manda su Web.config
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            var sistema = typeof(System.Configuration.ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic);
            var delProceso = sistema.GetValue(null);
            typeof(HttpContext).Assembly.GetType("System.Web.Configuration.WebConfigurationManager").GetMethod("Init", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
            sistema.SetValue(null, delProceso);
        }
    }
}
