/*
 * Lists, loads, edits and soft-deletes units of measure. Rows are found by key with Find and
 * mapped to the view model by Item.
 */
using System;
using System.Linq;
using AgricolaData.ViewModel;
using Efacturity.Logic.General;

namespace Efacturity.Logic.UnidadMedida
{
    public class UnidadMedidaClient : ClienteBase
    {
        /// <summary>
        /// The company comes from the argument, not the session, and only active units are listed.
        /// </summary>
        public ListarUnidadesMedidaViewModel ListarUnidadesMedidaEmpresa(long IdEmpresa)
        {
            return new ListarUnidadesMedidaViewModel
            {
                Unidades = _context.UnidadMedidas.Where(c => c.Activo && c.IdEmpresa == IdEmpresa).ToList().Select(Item).ToList()
            };
        }

        /// <summary>
        /// Find doesn't filter by Activo, so a removed unit can still be loaded.
        /// </summary>
        public ItemUnidadMedidaViewModel EditarUnidadMedida(long IdUnidadMedida)
        {
            return Item(_context.UnidadMedidas.Find(IdUnidadMedida));
        }

        public ModeloBaseRespuesta GuardarEditarUnidadMedidaEmpresa(ItemUnidadMedidaViewModel modelo)
        {
            // Only Codigo and Nombre change, and no checks are made on them.
            var unidad = _context.UnidadMedidas.Find(modelo.IdUnidadMedida);
            unidad.Codigo = modelo.Codigo;
            unidad.Nombre = modelo.Nombre;
            unidad.UsuarioModificacion = "SYSTEM";
            unidad.FechaModificacion = DateTime.Now;
            _context.SaveChanges();
            return new ModeloBaseRespuesta();
        }

        public ModeloBaseRespuesta EliminarUnidadMedida(long IdUnidadMedida)
        {
            var unidad = _context.UnidadMedidas.Find(IdUnidadMedida);
            // Removal clears Activo, so the unit drops out of the listing while its row stays.
            unidad.Activo = false;
            unidad.UsuarioEliminacion = "SYSTEM";
            unidad.FechaEliminacion = DateTime.Now;
            _context.SaveChanges();
            return new ModeloBaseRespuesta();
        }

        private static ItemUnidadMedidaViewModel Item(AgricolaData.Entities.UnidadMedida c)
        {
            // A unit with a null IdEmpresa shows as company 0.
            return new ItemUnidadMedidaViewModel { IdUnidadMedida = c.IdUnidadMedida, IdEmpresa = c.IdEmpresa ?? 0, Codigo = c.Codigo, Nombre = c.Nombre };
        }
    }
}
