// Stand-in for OWIN under System.Web (Microsoft.Owin, Microsoft.Owin.Host.SystemWeb and Owin's
// CreatePerOwinContext, not served on NuGet here): a per-request context whose objects are made on first use
// by the factories registered at start, and disposed when the request ends; HttpContextBase.GetOwinContext().
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Web;

namespace Microsoft.Owin
{
    public interface IOwinContext
    {
        T Get<T>();
    }

    public class OwinContext : IOwinContext
    {
        private const string Clave = "owin.ZalviDex.Objetos";
        private static readonly ConcurrentDictionary<Type, Func<IOwinContext, object>> fabricas = new ConcurrentDictionary<Type, Func<IOwinContext, object>>();
        private readonly IDictionary items;

        public OwinContext(IDictionary items)
        {
            this.items = items;
        }

        // Like app.CreatePerOwinContext(createCallback): one T per request.
        public static void CreatePerOwinContext<T>(Func<IOwinContext, T> createCallback) where T : class, IDisposable
        {
            fabricas[typeof(T)] = contexto => createCallback(contexto);
        }

        public T Get<T>()
        {
            var objetos = items[Clave] as Dictionary<Type, object>;
            if (objetos == null) items[Clave] = objetos = new Dictionary<Type, object>();
            if (!objetos.TryGetValue(typeof(T), out var objeto) && fabricas.TryGetValue(typeof(T), out var fabrica))
                objetos[typeof(T)] = objeto = fabrica(this);
            return (T)objeto;
        }

        // Disposes what the request made (called when the request ends).
        public static void Dispose(IDictionary items)
        {
            if (items[Clave] is Dictionary<Type, object> objetos)
                foreach (var objeto in objetos.Values) (objeto as IDisposable)?.Dispose();
            items.Remove(Clave);
        }
    }
}

namespace System.Web
{
    public static class HttpContextBaseExtensions
    {
        public static Microsoft.Owin.IOwinContext GetOwinContext(this HttpContextBase context)
        {
            return new Microsoft.Owin.OwinContext(context.Items);
        }
    }
}
