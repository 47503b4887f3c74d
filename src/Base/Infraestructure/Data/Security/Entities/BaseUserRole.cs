using Microsoft.AspNet.Identity.EntityFramework;

namespace Base.Infraestructure.Data.Security.Entities
{
    /// <summary>Un rol. Prioridad: 1 administra la empresa, 2 sus usuarios; un usuario edita los roles de su prioridad o menores.</summary>
    public class BaseUserRole : IdentityRole<long, BaseUserUserRole>
    {
        public string Plural { get; set; }
        public bool Sistema { get; set; }
        public string Descripcion { get; set; }
        public int Prioridad { get; set; }
    }
}
