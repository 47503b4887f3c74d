// El DataSet tipado DsReporte: las tablas que llenan los controladores para los informes .rdlc de Plantillas/, con las
// columnas que asignan y sus tipos. Las columnas de cada tabla son las propiedades de su fila.
using System;
using System.Data;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace ZalviDex
{
    /// <summary>
    /// The schema lives entirely in code: each nested table builds its columns from its row class
    /// by reflection. Adding a property to a row class adds a column with the same name and type,
    /// and the getter and setter reach it by that name.
    /// </summary>
    public class DsReporte : DataSet
    {
        /// <summary>
        /// The property initializers below run before this body, so each of the eight tables
        /// already exists when it is added. Tables.Add rejects two tables with the same name, so
        /// each table class passes its own distinct name to TablaReporte.
        /// </summary>
        public DsReporte()
        {
            DataSetName = "DsReporte";
            // The table added here is the same instance the vwDetalleDocumento property returns,
            // so rows added through the property are the rows found in Tables under that table's
            // name.
            Tables.Add(vwDetalleDocumento);
            Tables.Add(vwDetalleFactura);
            Tables.Add(vwDetalleRetencion);
            Tables.Add(vwDetalleLiquidacion);
            Tables.Add(vwDetalleProforma);
            Tables.Add(vwMaestroProducto);
            Tables.Add(vwMaestroPersona);
            Tables.Add(vwMaestroTransportista);
        }

        /// <summary>
        /// A get-only property with an initializer gives one table per DsReporte, created during
        /// construction and never replaced, so callers may keep the reference.
        /// </summary>
        public vwDetalleDocumentoDataTable vwDetalleDocumento { get; } = new vwDetalleDocumentoDataTable();
        public vwDetalleFacturaDataTable vwDetalleFactura { get; } = new vwDetalleFacturaDataTable();
        public vwDetalleRetencionDataTable vwDetalleRetencion { get; } = new vwDetalleRetencionDataTable();
        public vwDetalleLiquidacionDataTable vwDetalleLiquidacion { get; } = new vwDetalleLiquidacionDataTable();
        public vwDetalleProformaDataTable vwDetalleProforma { get; } = new vwDetalleProformaDataTable();
        public vwMaestroProductoDataTable vwMaestroProducto { get; } = new vwMaestroProductoDataTable();
        public vwMaestroPersonaDataTable vwMaestroPersona { get; } = new vwMaestroPersonaDataTable();
        public vwMaestroTransportistaDataTable vwMaestroTransportista { get; } = new vwMaestroTransportistaDataTable();

        /// <summary>Una tabla tipada: sus columnas son las propiedades públicas de su fila, en el orden en que se declaran.</summary>
        public abstract class TablaReporte<TFila> : TypedTableBase<TFila> where TFila : DataRow
        {
            /// <summary>
            /// Columns come from the public instance properties of TFila. DeclaredOnly keeps
            /// inherited members such as ItemArray or RowState out of the schema, so only the
            /// properties written on the row class itself become columns. For vwDetalleProformaRow
            /// that gives eight columns, CodigoProducto through Total, and the column for Cantidad
            /// has DataType decimal because the property does.
            /// </summary>
            protected TablaReporte(string nombre)
            {
                TableName = nombre;
                foreach (var propiedad in typeof(TFila).GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    Columns.Add(propiedad.Name, propiedad.PropertyType);
            }

            /// <summary>
            /// DataTable uses this type as the class of its rows; it has to match the class that
            /// NewRowFromBuilder creates.
            /// </summary>
            protected override Type GetRowType() => typeof(TFila);

            /// <summary>
            /// DataTable.NewRow calls this. The row constructors are internal, so the lookup asks
            /// for non-public instance constructors that take a DataRowBuilder. A row class without
            /// such a constructor makes Activator throw a MissingMethodException when a row is
            /// created.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) =>
                (TFila)Activator.CreateInstance(typeof(TFila), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { builder }, null);

            /// <summary>
            /// The row comes back detached and bound to this table, with DBNull in every column. It
            /// joins Rows only through the table's Add method.
            /// </summary>
            protected TFila Nueva() => (TFila)NewRow();
        }

        /// <summary>Una fila tipada; como en el código generado, leer una columna nula es un StrongTypingException.</summary>
        public abstract class FilaReporte : DataRow
        {
            /// <summary>
            /// Rows get the builder from their own table's NewRowFromBuilder, and that binds each
            /// row to that table.
            /// </summary>
            protected FilaReporte(DataRowBuilder builder) : base(builder) { }

            /// <summary>
            /// CallerMemberName fills columna with the name of the calling property. That name is
            /// also the column name, because TablaReporte named each column after its property. For
            /// example, the Total getter on vwDetalleLiquidacionRow reads this["Total"]. A call
            /// from a member that is not a column property would name a column that does not exist.
            /// </summary>
            protected T Leer<T>([CallerMemberName] string columna = null)
            {
                var valor = this[columna];
                // A new row holds DBNull in every column that has not been set, so reading a
                // column before setting it throws here instead of returning a default value.
                if (valor is DBNull)
                    throw new StrongTypingException("El valor de la columna '" + columna + "' de la tabla '" + Table.TableName + "' es DBNull.", null);
                // This is an unbox, which needs the stored value to be exactly of type T. That
                // holds because each column's DataType is its property's own type, so a decimal
                // column yields a boxed decimal for Leer<decimal>.
                return (T)valor;
            }

            /// <summary>
            /// A null string is stored as DBNull, so setting a text column to null makes its getter
            /// throw later, while an empty string is kept and read back. Value-type properties
            /// never pass null here.
            /// </summary>
            protected void Escribir(object valor, [CallerMemberName] string columna = null) => this[columna] = valor ?? DBNull.Value;
        }

        // Informes de listas de documentos: rptDocumentosElectronicos y rptDocumentosElectronicosNotaDebito.
        public class vwDetalleDocumentoDataTable : TablaReporte<vwDetalleDocumentoRow>
        {
            /// <summary>
            /// The name passed here becomes this table's TableName, the key under which the
            /// DataSet's Tables collection holds it.
            /// </summary>
            public vwDetalleDocumentoDataTable() : base("vwDetalleDocumento") { }
            /// <summary>
            /// To fill a row, create it here, set the columns the report uses, then pass it to
            /// AddvwDetalleDocumentoRow. Columns left unset stay DBNull and throw only when read
            /// through their property.
            /// </summary>
            public vwDetalleDocumentoRow NewvwDetalleDocumentoRow() => Nueva();
            /// <summary>
            /// Rows.Add attaches the row. Adding the same row twice, or a row created by another
            /// table, throws an ArgumentException.
            /// </summary>
            public void AddvwDetalleDocumentoRow(vwDetalleDocumentoRow row) => Rows.Add(row);
        }

        public class vwDetalleDocumentoRow : FilaReporte
        {
            internal vwDetalleDocumentoRow(DataRowBuilder builder) : base(builder) { }
            public string Empresa { get => Leer<string>(); set => Escribir(value); }
            public string RucEmpresa { get => Leer<string>(); set => Escribir(value); }
            public string DireccionEmpresa { get => Leer<string>(); set => Escribir(value); }
            public string Ruc { get => Leer<string>(); set => Escribir(value); }
            public string Estado { get => Leer<string>(); set => Escribir(value); }
            public string Secuencia { get => Leer<string>(); set => Escribir(value); }
            public string Persona { get => Leer<string>(); set => Escribir(value); }
            public string FechaEmision { get => Leer<string>(); set => Escribir(value); }
            public string TipoDocumento { get => Leer<string>(); set => Escribir(value); }
            public string Descripcion { get => Leer<string>(); set => Escribir(value); }
            public string DiasCredito { get => Leer<string>(); set => Escribir(value); }
            public string FormaPago { get => Leer<string>(); set => Escribir(value); }
            public decimal TotalNoObjetoIva { get => Leer<decimal>(); set => Escribir(value); }
            public decimal TotalIce { get => Leer<decimal>(); set => Escribir(value); }
            public decimal SubTotal { get => Leer<decimal>(); set => Escribir(value); }
            public decimal SubTotal0 { get => Leer<decimal>(); set => Escribir(value); }
            /// <summary>
            /// Column names follow the property spelling exactly, so Subtotal5 and Subtotal8 keep
            /// their lower-case t next to SubTotal and SubTotal0.
            /// </summary>
            public decimal Subtotal5 { get => Leer<decimal>(); set => Escribir(value); }
            public decimal Subtotal8 { get => Leer<decimal>(); set => Escribir(value); }
            public decimal TotalIva0 { get => Leer<decimal>(); set => Escribir(value); }
            public decimal TotalIva12 { get => Leer<decimal>(); set => Escribir(value); }
            public decimal TotalIva5 { get => Leer<decimal>(); set => Escribir(value); }
            /// <summary>Texto: el IVA 8 % del documento (OrdenFacturacionController); DocumentosElectronicosController guarda aquí el RUC (item.RUC).</summary>
            public string TotalIva8 { get => Leer<string>(); set => Escribir(value); }
            /// <summary>
            /// TotalIva82 is a separate decimal column beside the text column TotalIva8. Each has
            /// its own type, and a value must be set through the property whose type it matches.
            /// </summary>
            public decimal TotalIva82 { get => Leer<decimal>(); set => Escribir(value); }
            public decimal TotalDescuento { get => Leer<decimal>(); set => Escribir(value); }
            public decimal Total { get => Leer<decimal>(); set => Escribir(value); }
        }

        // Detalle del RIDE de factura: rptFactura, rptFacturaNuevoIva, rptFacturaPOS, rptFacturaReembolso. Todo texto ya formateado.
        public class vwDetalleFacturaDataTable : TablaReporte<vwDetalleFacturaRow>
        {
            /// <summary>
            /// Every property of this row is a string, so a null written to any of them becomes
            /// DBNull and that column's getter throws if it is read.
            /// </summary>
            public vwDetalleFacturaDataTable() : base("vwDetalleFactura") { }
            public vwDetalleFacturaRow NewvwDetalleFacturaRow() => Nueva();
            public void AddvwDetalleFacturaRow(vwDetalleFacturaRow row) => Rows.Add(row);
        }

        public class vwDetalleFacturaRow : FilaReporte
        {
            internal vwDetalleFacturaRow(DataRowBuilder builder) : base(builder) { }
            public string CodPrincipal { get => Leer<string>(); set => Escribir(value); }
            public string CodAuxiliar { get => Leer<string>(); set => Escribir(value); }
            public string Descripcion { get => Leer<string>(); set => Escribir(value); }
            public string Cantidad { get => Leer<string>(); set => Escribir(value); }
            public string PrecioUnitario { get => Leer<string>(); set => Escribir(value); }
            public string Descuento { get => Leer<string>(); set => Escribir(value); }
            public string PorcentajeDescuento { get => Leer<string>(); set => Escribir(value); }
            public string ValorIva0 { get => Leer<string>(); set => Escribir(value); }
            public string ValorIva12 { get => Leer<string>(); set => Escribir(value); }
            /// <summary>El total de la línea (así se llama la columna).</summary>
            public string Tota { get => Leer<string>(); set => Escribir(value); }
        }

        // Comprobantes de la factura de reembolso: origen "DsReembolso" de rptFacturaReembolso.
        public class vwDetalleRetencionDataTable : TablaReporte<vwDetalleRetencionRow>
        {
            public vwDetalleRetencionDataTable() : base("vwDetalleRetencion") { }
            public vwDetalleRetencionRow NewvwDetalleRetencionRow() => Nueva();
            public void AddvwDetalleRetencionRow(vwDetalleRetencionRow row) => Rows.Add(row);
        }

        public class vwDetalleRetencionRow : FilaReporte
        {
            internal vwDetalleRetencionRow(DataRowBuilder builder) : base(builder) { }
            public string Comprobante { get => Leer<string>(); set => Escribir(value); }
            public string NumComprobante { get => Leer<string>(); set => Escribir(value); }
            /// <summary>
            /// BaseImponibleRetencion and ValorRetenido are decimal while PorcentajeRetencion is
            /// text, so callers set numbers for the amounts and a string for the percentage.
            /// </summary>
            public decimal BaseImponibleRetencion { get => Leer<decimal>(); set => Escribir(value); }
            public string Impuesto { get => Leer<string>(); set => Escribir(value); }
            public string PorcentajeRetencion { get => Leer<string>(); set => Escribir(value); }
            public decimal ValorRetenido { get => Leer<decimal>(); set => Escribir(value); }
        }

        // Detalle de la liquidación de compra (rptLiqComp) y de la nota de débito (rptNotaDebito).
        public class vwDetalleLiquidacionDataTable : TablaReporte<vwDetalleLiquidacionRow>
        {
            public vwDetalleLiquidacionDataTable() : base("vwDetalleLiquidacion") { }
            public vwDetalleLiquidacionRow NewvwDetalleLiquidacionRow() => Nueva();
            public void AddvwDetalleLiquidacionRow(vwDetalleLiquidacionRow row) => Rows.Add(row);
        }

        public class vwDetalleLiquidacionRow : FilaReporte
        {
            internal vwDetalleLiquidacionRow(DataRowBuilder builder) : base(builder) { }
            public string Codigo { get => Leer<string>(); set => Escribir(value); }
            public string Descripcion { get => Leer<string>(); set => Escribir(value); }
            /// <summary>
            /// Cantidad is decimal here but a string in vwDetalleFacturaRow. Each table builds its
            /// own columns, so the same name can carry a different type in each table.
            /// </summary>
            public decimal Cantidad { get => Leer<decimal>(); set => Escribir(value); }
            public string NombreUnidadMedida { get => Leer<string>(); set => Escribir(value); }
            public decimal Precio { get => Leer<decimal>(); set => Escribir(value); }
            public decimal Descuento { get => Leer<decimal>(); set => Escribir(value); }
            public decimal Total { get => Leer<decimal>(); set => Escribir(value); }
        }

        // Detalle de la proforma: rptProforma.
        public class vwDetalleProformaDataTable : TablaReporte<vwDetalleProformaRow>
        {
            public vwDetalleProformaDataTable() : base("vwDetalleProforma") { }
            public vwDetalleProformaRow NewvwDetalleProformaRow() => Nueva();
            public void AddvwDetalleProformaRow(vwDetalleProformaRow row) => Rows.Add(row);
        }

        public class vwDetalleProformaRow : FilaReporte
        {
            internal vwDetalleProformaRow(DataRowBuilder builder) : base(builder) { }
            public string CodigoProducto { get => Leer<string>(); set => Escribir(value); }
            public string DescripcionProducto { get => Leer<string>(); set => Escribir(value); }
            /// <summary>
            /// As in vwDetalleLiquidacionRow, the quantity and every amount in this row are
            /// decimal; only the code, description and unit name are text.
            /// </summary>
            public decimal Cantidad { get => Leer<decimal>(); set => Escribir(value); }
            public string NombreUnidadMedida { get => Leer<string>(); set => Escribir(value); }
            public decimal Precio { get => Leer<decimal>(); set => Escribir(value); }
            public decimal Descuento { get => Leer<decimal>(); set => Escribir(value); }
            public decimal SubTotal { get => Leer<decimal>(); set => Escribir(value); }
            public decimal Total { get => Leer<decimal>(); set => Escribir(value); }
        }

        // Maestro de productos: rptMaestroProductos.
        public class vwMaestroProductoDataTable : TablaReporte<vwMaestroProductoRow>
        {
            public vwMaestroProductoDataTable() : base("vwMaestroProducto") { }
            public vwMaestroProductoRow NewvwMaestroProductoRow() => Nueva();
            public void AddvwMaestroProductoRow(vwMaestroProductoRow row) => Rows.Add(row);
        }

        public class vwMaestroProductoRow : FilaReporte
        {
            internal vwMaestroProductoRow(DataRowBuilder builder) : base(builder) { }
            /// <summary>
            /// The long property makes this an Int64 column, so the boxed long the setter stores
            /// unboxes cleanly in Leer&lt;long&gt;. An unset id throws like any other column.
            /// </summary>
            public long IdProducto { get => Leer<long>(); set => Escribir(value); }
            public string Codigo { get => Leer<string>(); set => Escribir(value); }
            public string CodigoAuxiliar { get => Leer<string>(); set => Escribir(value); }
            public string Nombre { get => Leer<string>(); set => Escribir(value); }
            public string Descripcion { get => Leer<string>(); set => Escribir(value); }
            public string NombreUnidadMedida { get => Leer<string>(); set => Escribir(value); }
            public string NombreImpuesto { get => Leer<string>(); set => Escribir(value); }
            public decimal Precio { get => Leer<decimal>(); set => Escribir(value); }
            /// <summary>"SI" o "NO".</summary>
            public string PrecioManual { get => Leer<string>(); set => Escribir(value); }
            public string CodigoEstablecimiento { get => Leer<string>(); set => Escribir(value); }
        }

        // Maestro de personas: rptMaestroPersonas.
        public class vwMaestroPersonaDataTable : TablaReporte<vwMaestroPersonaRow>
        {
            public vwMaestroPersonaDataTable() : base("vwMaestroPersona") { }
            public vwMaestroPersonaRow NewvwMaestroPersonaRow() => Nueva();
            public void AddvwMaestroPersonaRow(vwMaestroPersonaRow row) => Rows.Add(row);
        }

        public class vwMaestroPersonaRow : FilaReporte
        {
            internal vwMaestroPersonaRow(DataRowBuilder builder) : base(builder) { }
            /// <summary>
            /// Like IdProducto, this id is an Int64 column and has to be set before its getter is
            /// used.
            /// </summary>
            public long IdPersona { get => Leer<long>(); set => Escribir(value); }
            public string NombreTipoPersona { get => Leer<string>(); set => Escribir(value); }
            public string NombreTipoIdentificacion { get => Leer<string>(); set => Escribir(value); }
            public string Ruc { get => Leer<string>(); set => Escribir(value); }
            public string RazonSocial { get => Leer<string>(); set => Escribir(value); }
            public string NombreComercial { get => Leer<string>(); set => Escribir(value); }
            public string Direccion { get => Leer<string>(); set => Escribir(value); }
            public string Telefono { get => Leer<string>(); set => Escribir(value); }
            public string Correo { get => Leer<string>(); set => Escribir(value); }
            /// <summary>"SI" o "NO".</summary>
            public string EsCliente { get => Leer<string>(); set => Escribir(value); }
            /// <summary>"SI" o "NO".</summary>
            public string EsProveedor { get => Leer<string>(); set => Escribir(value); }
        }

        // Maestro de transportistas: rptMaestroTransportista.
        public class vwMaestroTransportistaDataTable : TablaReporte<vwMaestroTransportistaRow>
        {
            /// <summary>
            /// This is the last of the eight tables DsReporte adds in its constructor. A new table
            /// class also needs its own property and a Tables.Add call there to become part of the
            /// DataSet.
            /// </summary>
            public vwMaestroTransportistaDataTable() : base("vwMaestroTransportista") { }
            public vwMaestroTransportistaRow NewvwMaestroTransportistaRow() => Nueva();
            public void AddvwMaestroTransportistaRow(vwMaestroTransportistaRow row) => Rows.Add(row);
        }

        public class vwMaestroTransportistaRow : FilaReporte
        {
            internal vwMaestroTransportistaRow(DataRowBuilder builder) : base(builder) { }
            /// <summary>
            /// This is the only numeric column of this table; every other column is text.
            /// </summary>
            public long IdTransportista { get => Leer<long>(); set => Escribir(value); }
            public string Identificacion { get => Leer<string>(); set => Escribir(value); }
            public string NombreTipoIdentificacion { get => Leer<string>(); set => Escribir(value); }
            public string RazonSocial { get => Leer<string>(); set => Escribir(value); }
            public string Correo { get => Leer<string>(); set => Escribir(value); }
            public string Telefono { get => Leer<string>(); set => Escribir(value); }
            public string Matricula { get => Leer<string>(); set => Escribir(value); }
        }
    }
}

// Los adaptadores de tabla que Visual Studio genera junto al DataSet: OrdenFacturacionController solo importa el espacio de nombres.
namespace ZalviDex.DsReporteTableAdapters { }
