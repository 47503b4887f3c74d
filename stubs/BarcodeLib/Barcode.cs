// Reemplaza BarcodeLib (no está en NuGet aquí): Barcode.Encode(TYPE.CODE128, texto, colores, ancho, alto) e
// IncludeLabel, lo que llama el programa para el código de barras de la clave de acceso. La codificación la hace ZXing.Net.
using System.Drawing;
using ZXing;
using ZXing.Common;
using ZXing.Rendering;

namespace BarcodeLib
{
    public enum TYPE
    {
        CODE128
    }

    public class Barcode
    {
        /// <summary>Si se escribe el texto codificado debajo de las barras.</summary>
        public bool IncludeLabel { get; set; }

        /// <summary>Una imagen de ancho x alto píxeles con el código de barras del texto (el texto debajo si IncludeLabel).
        /// El programa solo pide CODE128, el único tipo que hay.</summary>
        public Image Encode(TYPE tipo, string texto, Color colorBarras, Color colorFondo, int ancho, int alto)
        {
            var escritor = new BarcodeWriter
            {
                Format = BarcodeFormat.CODE_128,
                Options = new EncodingOptions { Width = ancho, Height = alto, Margin = 10, PureBarcode = !IncludeLabel },
                Renderer = new BitmapRenderer { Foreground = colorBarras, Background = colorFondo }
            };
            Bitmap dibujo = escritor.Write(texto);
            if (dibujo.Width == ancho && dibujo.Height == alto)
                return dibujo;
            // ZXing no reduce por debajo del ancho que necesita el código: se ajusta al tamaño pedido.
            var ajustado = new Bitmap(ancho, alto);
            using (var lienzo = Graphics.FromImage(ajustado))
            {
                lienzo.Clear(colorFondo);
                lienzo.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                lienzo.DrawImage(dibujo, 0, 0, ancho, alto);
            }
            dibujo.Dispose();
            return ajustado;
        }
    }
}
