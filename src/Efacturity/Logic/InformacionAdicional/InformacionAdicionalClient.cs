/*
 * Reads and maintains the company's sets of additional-information fields, each holding up to ten
 * field names tied to a document type. Every lookup is limited to the company from GetIdEmpresa.
 * Listing keeps only active rows, while the single-row lookups match by id and company without
 * checking Activo. Item maps an entity to the view model and runs one extra query per row for the
 * document type name.
 */
using System;
using System.Linq;
using AgricolaData.Entities;
using AgricolaData.ViewModel;
using Efacturity.Logic.General;

namespace Efacturity.Logic.InformacionAdicional
{
    public class InformacionAdicionalClient : ClienteBase
    {
        public ListarCamposAdicionalesViewModel ListarCamposInformacionAdicional()
        {
            long IdEmpresa = GetIdEmpresa();
            // ToList runs the query before Select(Item), because Item is a method that issues its
            // own query for each row and cannot be translated into SQL.
            return new ListarCamposAdicionalesViewModel
            {
                Campos = _context.CamposInformacionAdicionals.Where(c => c.Activo && c.IdEmpresa == IdEmpresa).ToList().Select(Item).ToList()
            };
        }

        public ItemCamposAdicionalesViewModel EditarCamposInformacionAdicional(long IdCamposInformacionAdicional)
        {
            long IdEmpresa = GetIdEmpresa();
            // Matches only by id and company, so a deactivated set can still be loaded here.
            return Item(_context.CamposInformacionAdicionals.FirstOrDefault(c => c.IdCamposInformacionAdicional == IdCamposInformacionAdicional && c.IdEmpresa == IdEmpresa));
        }

        public ItemCamposAdicionalesViewModel GuardarEditarCamposInformacionAdicional(ItemCamposAdicionalesViewModel modelo)
        {
            long IdEmpresa = GetIdEmpresa();
            var campos = _context.CamposInformacionAdicionals.FirstOrDefault(c => c.IdCamposInformacionAdicional == modelo.IdCamposInformacionAdicional && c.IdEmpresa == IdEmpresa);
            // The document type and all ten names are overwritten from the form, so a name left
            // empty in the form replaces the stored one. Changes are stamped with the fixed user
            // "SYSTEM".
            campos.IdTipoDocumento = modelo.IdTipoDocumento;
            campos.NombreInformacionAdicional_1 = modelo.NombreInformacionAdicional_1;
            campos.NombreInformacionAdicional_2 = modelo.NombreInformacionAdicional_2;
            campos.NombreInformacionAdicional_3 = modelo.NombreInformacionAdicional_3;
            campos.NombreInformacionAdicional_4 = modelo.NombreInformacionAdicional_4;
            campos.NombreInformacionAdicional_5 = modelo.NombreInformacionAdicional_5;
            campos.NombreInformacionAdicional_6 = modelo.NombreInformacionAdicional_6;
            campos.NombreInformacionAdicional_7 = modelo.NombreInformacionAdicional_7;
            campos.NombreInformacionAdicional_8 = modelo.NombreInformacionAdicional_8;
            campos.NombreInformacionAdicional_9 = modelo.NombreInformacionAdicional_9;
            campos.NombreInformacionAdicional_10 = modelo.NombreInformacionAdicional_10;
            campos.UsuarioModificacion = "SYSTEM";
            campos.FechaModificacion = DateTime.Now;
            _context.SaveChanges();
            // The saved entity is mapped back, so the response carries the stored values and a
            // freshly looked-up type name.
            return Item(campos);
        }

        public ModeloBaseRespuesta EliminarInfoAdicional(long IdCamposInformacionAdicional)
        {
            long IdEmpresa = GetIdEmpresa();
            var campos = _context.CamposInformacionAdicionals.FirstOrDefault(c => c.IdCamposInformacionAdicional == IdCamposInformacionAdicional && c.IdEmpresa == IdEmpresa);
            // The delete is logical: the row stays with Activo false and the deletion user and
            // time set, which removes it from ListarCamposInformacionAdicional.
            campos.Activo = false;
            campos.UsuarioEliminacion = "SYSTEM";
            campos.FechaEliminacion = DateTime.Now;
            _context.SaveChanges();
            return new ModeloBaseRespuesta();
        }

        /// <summary>
        /// TipoDocumento is null when no document type has that id.
        /// </summary>
        private ItemCamposAdicionalesViewModel Item(CamposInformacionAdicional c)
        {
            return new ItemCamposAdicionalesViewModel
            {
                IdCamposInformacionAdicional = c.IdCamposInformacionAdicional,
                IdTipoDocumento = c.IdTipoDocumento,
                TipoDocumento = _context.TipoDocumentos.Where(t => t.IdTipoDocumento == c.IdTipoDocumento).Select(t => t.Nombre).FirstOrDefault(),
                NombreInformacionAdicional_1 = c.NombreInformacionAdicional_1,
                NombreInformacionAdicional_2 = c.NombreInformacionAdicional_2,
                NombreInformacionAdicional_3 = c.NombreInformacionAdicional_3,
                NombreInformacionAdicional_4 = c.NombreInformacionAdicional_4,
                NombreInformacionAdicional_5 = c.NombreInformacionAdicional_5,
                NombreInformacionAdicional_6 = c.NombreInformacionAdicional_6,
                NombreInformacionAdicional_7 = c.NombreInformacionAdicional_7,
                NombreInformacionAdicional_8 = c.NombreInformacionAdicional_8,
                NombreInformacionAdicional_9 = c.NombreInformacionAdicional_9,
                NombreInformacionAdicional_10 = c.NombreInformacionAdicional_10
            };
        }
    }
}
