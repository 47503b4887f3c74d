/*
 * Notification row with a file path and a required confirmation flag. ActivarMensaje is stored as
 * a string, not a bool.
 */
using System.ComponentModel.DataAnnotations;

namespace AgricolaData.Entities
{
    public class MensajeArchivoNotificacion : CrudAuditoria
    {
        [Key]
        public long IdMensajeNotificacion { get; set; }
        public string ActivarMensaje { get; set; }
        public bool ConfirmacionMensajeNotificacion { get; set; }
        public string RutaArchivo { get; set; }
    }
}
