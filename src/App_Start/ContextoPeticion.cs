using System.Threading;
using System.Web;

namespace ZalviDex
{
    /// <summary>
    /// Mono no da a la petición el SynchronizationContext de ASP.NET: lo que sigue a un await (y el resultado de una acción
    /// async, como su vista) corre sin HttpContext.Current y no halla las vistas. Este contexto continúa en el grupo de hilos
    /// con el HttpContext de su petición.
    /// </summary>
    public class ContextoPeticion : SynchronizationContext
    {
        private readonly HttpContext contexto;

        public ContextoPeticion(HttpContext contexto) { this.contexto = contexto; }

        public override void Post(SendOrPostCallback d, object state) => ThreadPool.QueueUserWorkItem(_ => Send(d, state));

        public override void Send(SendOrPostCallback d, object state)
        {
            var anterior = HttpContext.Current;
            HttpContext.Current = contexto;
            try { d(state); }
            finally { HttpContext.Current = anterior; }
        }

        public override SynchronizationContext CreateCopy() => this;
    }
}
