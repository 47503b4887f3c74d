/*
 * Unit of measure list and item models. Unidades is not initialized, and IdEmpresa is non-nullable
 * here though it is nullable on the entity.
 */
using System.Collections.Generic;

namespace AgricolaData.ViewModel
{
    public class ListarUnidadesMedidaViewModel
    {
        public List<ItemUnidadMedidaViewModel> Unidades { get; set; }
    }

    public class ItemUnidadMedidaViewModel
    {
        public long IdUnidadMedida { get; set; }
        public long IdEmpresa { get; set; }
        public string Codigo { get; set; }
        public string Nombre { get; set; }
    }
}
