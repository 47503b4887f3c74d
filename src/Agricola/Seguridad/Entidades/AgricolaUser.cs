/*
 * Maps a user record with only a long Id onto AspNetUsers.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Agricola.Seguridad.Entidades
{
    [Table("AspNetUsers")]
    public class AgricolaUser
    {
        public long Id { get; set; }
    }
}
